/*
 * Stores, per tag, which optional derived signals are generated, plus an alias, calibration and
 * decimal places, in the SQLite table TagSignals. It reads them back joined with Tags,
 * Connections, Drivers and, when that table exists, AlarmSettings. Every public method opens its
 * own connection through Open, which also creates or migrates the table, so no call order is
 * required. Tags are addressed by an item id made of driver type code, connection instance name
 * and tag name joined by dots, matched case-insensitively among active tags only. Saving an alias
 * fails when one of its names collides with another tag's alias or item id.
 */
using DormeLor.Config;
using DormeLor.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DormeLor.Data;

/// <summary>
/// Signály tagů: tabulka TagSignals drží, které volitelné signály se k tagu vytvářejí,
/// jejich alias a kalibraci (škálování).
/// </summary>
public static class SignalStore
{
    /// <summary>
    /// Builds the dotted item id in SQL. Type code "drv", instance "line1" and tag "temp" give
    /// "drv.line1.temp". A NULL part becomes empty, so a missing type code gives ".line1.temp".
    /// </summary>
    private const string ItemExpr =
        "COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'')";

    // ---------- open (idempotentní vytvoření tabulky) ----------

    private static SQLiteConnection Open(ConfigDatabase db)
    {
        // The caller owns the returned connection and disposes it. Ensure runs on every open, so
        // each public entry point can assume TagSignals exists with all current columns.
        var conn = new SQLiteConnection(db.ConnectionString);
        conn.Open();
        Ensure(conn);
        return conn;
    }

    private static void Ensure(SQLiteConnection conn)
    {
        // CREATE TABLE IF NOT EXISTS makes this a no-op on an existing table. Columns added later
        // are handled by the checks below.
        using (var cmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS TagSignals (
                    id     INTEGER PRIMARY KEY,          -- = Tags.id
                    alias  TEXT,                         -- jiný název signálu (prázdné = bez aliasu)
                    raw    INTEGER DEFAULT 0,            -- <tag>_raw
                    calib  INTEGER DEFAULT 0,            -- <tag>_scl, <tag>_ofs
                    mon    INTEGER DEFAULT 0,            -- _en, _con
                    warn   INTEGER DEFAULT 0,            -- výstrahy: _H, _L, _wrnH, _wrnL
                    alarm  INTEGER DEFAULT 0,            -- alarmy:   _HH, _LL, _almHH, _almLL
                    dly    INTEGER DEFAULT 0,            -- zpoždění jako tagy: _wrnDly, _almDly
                    cal_scale  REAL DEFAULT 1,           -- kalibrace: _val = _raw * cal_scale + cal_offset
                    cal_offset REAL DEFAULT 0,           -- (škálování v driveru zůstává – jeho výsledek je _raw)
                    decimals   INTEGER DEFAULT 2         -- des. místa _raw/_val/mezí/_ofs; _scl o jedno víc
                )", conn)) cmd.ExecuteNonQuery();

        // Column names are read once, before any ALTER runs, so each missing column is added
        // exactly once per open.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var c = new SQLiteCommand("PRAGMA table_info(TagSignals)", conn))
        using (var r = c.ExecuteReader()) while (r.Read()) cols.Add(Str(r["name"]));
        // Columns added by ALTER receive their DEFAULT in existing rows, so old rows get decimals
        // 2 and dly 0.
        if (!cols.Contains("decimals"))
            using (var c = new SQLiteCommand("ALTER TABLE TagSignals ADD COLUMN decimals INTEGER DEFAULT 2", conn))
                c.ExecuteNonQuery();
        // warn se u starších tabulek doplní dle původního alarm
        if (!cols.Contains("warn"))
            using (var c = new SQLiteCommand("ALTER TABLE TagSignals ADD COLUMN warn INTEGER DEFAULT 0; UPDATE TagSignals SET warn = alarm;", conn))
                c.ExecuteNonQuery();
        // mon se u starších tabulek doplní dle původního alarm
        if (!cols.Contains("mon"))
            using (var c = new SQLiteCommand("ALTER TABLE TagSignals ADD COLUMN mon INTEGER DEFAULT 0; UPDATE TagSignals SET mon = alarm;", conn))
                c.ExecuteNonQuery();
        // Unlike warn and mon, dly is not derived from alarm and stays 0 on existing rows.
        if (!cols.Contains("dly"))
            using (var c = new SQLiteCommand("ALTER TABLE TagSignals ADD COLUMN dly INTEGER DEFAULT 0", conn))
                c.ExecuteNonQuery();
    }

    // ---------- čtení ----------

    /// <summary>Signály aktivních tagů, které mají zapnutý aspoň jeden signál nebo alias
    /// (AnyAlarm = souhrn zapnutého monitoringu/výstrah/alarmů/zpoždění); je-li k tagu
    /// záznam v AlarmSettings, vyplní i alarmová nastavení.</summary>
    public static List<Row> GetTagSignals(this ConfigDatabase db)
    {
        var list = new List<Row>();
        using var conn = Open(db);
        // The alarm columns and the LEFT JOIN are spliced into the query only when AlarmSettings
        // exists, so the read still works on databases without it.
        bool hasAlarms = TableExists(conn, "AlarmSettings");
        string sql = @"SELECT t.id, " + ItemExpr + @" AS item, d.type_code, t.data_type, s.alias, s.raw, s.calib, s.mon, s.warn, s.alarm, s.dly,
                                     s.cal_scale, s.cal_offset, s.decimals" +
                     (hasAlarms ? @", a.id AS aid, a.is_enable, a.alert_low, a.alert_high, a.alarm_low, a.alarm_high, a.alert_delay, a.alarm_delay" : "") + @"
                              FROM TagSignals s
                              JOIN Tags t ON t.id = s.id
                              JOIN Connections c ON c.id = t.connection_id
                              JOIN Drivers d ON d.id = c.driver_id" +
                     (hasAlarms ? " LEFT JOIN AlarmSettings a ON a.id = t.id" : "") + @"
                              WHERE t.active = 1";
        using var cmd = new SQLiteCommand(sql, conn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Missing or NULL values fall back to the table defaults: scale 1, offset 0, decimals
            // 2. Decimals is clamped, so a stored 9 is read as 6.
            var row = new Row
            {
                TagId = Convert.ToInt32(r["id"]),
                ItemId = Str(r["item"]),
                TypeCode = Str(r["type_code"]),
                DataType = Str(r["data_type"]),
                Alias = Str(r["alias"]).Trim(),
                Raw = Bool(r["raw"]),
                Calib = Bool(r["calib"]),
                Mon = Bool(r["mon"]),
                Warn = Bool(r["warn"]),
                Alarm = Bool(r["alarm"]),
                Dly = Bool(r["dly"]),
                Scale = Dbl(r["cal_scale"], 1.0),
                Offset = Dbl(r["cal_offset"], 0.0),
                Decimals = ClampDec((int)Dbl(r["decimals"], 2.0))
            };
            // aid is NULL when the LEFT JOIN found no AlarmSettings row. AlarmRow then stays false
            // and the alarm fields keep their zero defaults.
            if (hasAlarms && r["aid"] != DBNull.Value)
            {
                row.AlarmRow = true;
                row.AlarmEnabled = Bool(r["is_enable"]);
                row.AlertLow = Dbl(r["alert_low"]);
                row.AlertHigh = Dbl(r["alert_high"]);
                row.AlarmLow = Dbl(r["alarm_low"]);
                row.AlarmHigh = Dbl(r["alarm_high"]);
                row.AlertDelay = (int)Dbl(r["alert_delay"]);
                row.AlarmDelay = (int)Dbl(r["alarm_delay"]);
            }
            // Rows whose flags are all off and whose alias is blank are skipped here rather than
            // in SQL. This includes a row whose stored alias is only whitespace, because the alias
            // was trimmed above.
            if (row.Raw || row.Calib || row.AnyAlarm || row.Alias.Length > 0)
                list.Add(row);
        }
        return list;
    }

    // ---------- úpravy z Managementu (alarmy, kalibrace, signály, aliasy) ----------

    /// <summary>Zapnuté alarmy aktivních tagů, které nemají zapnutý signál mon, warn ani alarm.</summary>
    public static List<string> EnabledAlarmsWithoutSignals(this ConfigDatabase db)
    {
        var list = new List<string>();
        using var conn = Open(db);
        // Without an AlarmSettings table there can be no enabled alarms, so the result is empty.
        if (!TableExists(conn, "AlarmSettings")) return list;
        // The LEFT JOIN with COALESCE counts a tag that has no TagSignals row at all as having
        // mon, warn and alarm off.
        const string sql = @"SELECT " + ItemExpr + @" AS item
                        FROM AlarmSettings a
                        JOIN Tags t ON t.id = a.id
                        JOIN Connections c ON c.id = t.connection_id
                        JOIN Drivers d ON d.id = c.driver_id
                        LEFT JOIN TagSignals s ON s.id = a.id
                        WHERE a.is_enable = 1 AND t.active = 1
                          AND COALESCE(s.mon,0) = 0 AND COALESCE(s.warn,0) = 0 AND COALESCE(s.alarm,0) = 0";
        using var cmd = new SQLiteCommand(sql, conn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Str(r["item"]));
        return list;
    }

    /// <summary>
    /// Limits decimal places to 0–6: -3 becomes 0, 9 becomes 6 and 4 stays 4.
    /// </summary>
    public static int ClampDec(int d) => d < 0 ? 0 : d > 6 ? 6 : d;

    /// <summary>Uloží nastavení signálů tagu (insert nebo update; bez aliasu a signálů záznam smaže).
    /// Vrací null při úspěchu, jinak důvod zamítnutí (tag nenalezen, kolize aliasu).</summary>
    public static string SaveTagSignals(this ConfigDatabase db, string itemId, string alias, bool raw, bool calib,
                                        bool mon, bool warn, bool alarm, bool dly, int decimals, out int tagId)
    {
        // The alias is trimmed before the collision checks and the save, so " A " is stored and
        // compared as "A".
        decimals = ClampDec(decimals);
        alias = (alias ?? "").Trim();
        using var conn = Open(db);
        tagId = FindTag(conn, itemId);
        // tagId is -1 here, which tells the caller that nothing was written.
        if (tagId < 0) return "Tag nenalezen.";

        if (alias.Length > 0)
        {
            // Comparison is case-insensitive, so names differing only in letter case collide.
            var mine = new HashSet<string>(Sig.AliasNames(alias), StringComparer.OrdinalIgnoreCase);
            // First check: no name derived from this alias may equal a name derived from another
            // active tag's alias. This tag's own current alias is excluded.
            foreach (var other in OtherAliases(conn, tagId))
            {
                foreach (string o in Sig.AliasNames(other))
                    if (mine.Contains(o)) return "Alias „" + alias + "“ se kryje s aliasem „" + other + "“ jiného tagu.";
            }
            // Second check: no derived name may equal the item id of a different active tag. A
            // name equal to this tag's own item id is allowed.
            foreach (string n in mine)
            {
                int other = FindTag(conn, n);
                if (other >= 0 && other != tagId) return "Alias „" + alias + "“ se kryje s názvem existujícího tagu „" + n + "“.";
            }
        }

        // A tag with no alias and every flag off keeps no TagSignals row, so saving that state
        // deletes the row instead of storing an all-zero one.
        bool empty = alias.Length == 0 && !raw && !calib && !mon && !warn && !alarm && !dly;
        // The upsert never touches cal_scale or cal_offset. An update keeps the existing
        // calibration, and a new row starts at scale 1 and offset 0.
        string sql = empty
            ? "DELETE FROM TagSignals WHERE id = @id"
            : @"INSERT INTO TagSignals (id, alias, raw, calib, mon, warn, alarm, dly, decimals) VALUES (@id, @a, @r, @c, @m, @w, @al, @dl, @d)
                        ON CONFLICT(id) DO UPDATE SET alias=@a, raw=@r, calib=@c, mon=@m, warn=@w, alarm=@al, dly=@dl, decimals=@d";
        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", tagId);
        // An empty alias is stored as NULL, which OtherAliases and GetTagSignals both treat as no
        // alias.
        cmd.Parameters.AddWithValue("@a", alias.Length > 0 ? (object)alias : DBNull.Value);
        cmd.Parameters.AddWithValue("@r", raw ? 1 : 0);
        cmd.Parameters.AddWithValue("@c", calib ? 1 : 0);
        cmd.Parameters.AddWithValue("@m", mon ? 1 : 0);
        cmd.Parameters.AddWithValue("@w", warn ? 1 : 0);
        cmd.Parameters.AddWithValue("@al", alarm ? 1 : 0);
        cmd.Parameters.AddWithValue("@dl", dly ? 1 : 0);
        cmd.Parameters.AddWithValue("@d", decimals);
        cmd.ExecuteNonQuery();
        return null;
    }

    /// <summary>
    /// Only updates an existing TagSignals row. If the tag has none, for example because
    /// SaveTagSignals deleted it, nothing is written.
    /// </summary>
    public static void SetTagCalibration(this ConfigDatabase db, int tagId, double scale, double offset)
    {
        using var conn = Open(db);
        using var cmd = new SQLiteCommand("UPDATE TagSignals SET cal_scale = @s, cal_offset = @o WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@s", scale);
        cmd.Parameters.AddWithValue("@o", offset);
        cmd.Parameters.AddWithValue("@id", tagId);
        cmd.ExecuteNonQuery();
    }

    public static void SetAlarmField(this ConfigDatabase db, int tagId, string column, double value)
    {
        // Only these seven names can reach the column name concatenated into the UPDATE below. Any
        // other value throws before a connection is opened.
        if (column != "alert_low" && column != "alert_high" && column != "alarm_low" && column != "alarm_high"
            && column != "is_enable" && column != "alert_delay" && column != "alarm_delay")
            throw new ArgumentException("Neznámý sloupec " + column);
        bool isDelay = column == "alert_delay" || column == "alarm_delay"; // celé ms
        using var conn = Open(db);
        // Creates an all-zero, disabled AlarmSettings row when the tag has none, so the UPDATE
        // always has a row to change. An existing row is left as is.
        using (var seed = new SQLiteCommand(@"INSERT OR IGNORE INTO AlarmSettings
                        (id, is_enable, alert_low, alert_high, alert_delay, alarm_low, alarm_high, alarm_delay, sms, mail)
                        VALUES (@id, 0, 0, 0, 0, 0, 0, 0, 0, 0)", conn))
        {
            seed.Parameters.AddWithValue("@id", tagId);
            seed.ExecuteNonQuery();
        }
        using var cmd = new SQLiteCommand("UPDATE AlarmSettings SET " + column + " = @v WHERE id = @id", conn);
        // is_enable is stored as 1 for any non-zero value and 0 otherwise. Delays are rounded to
        // whole milliseconds, so 1500.4 becomes 1500. Limits are stored unchanged.
        cmd.Parameters.AddWithValue("@v", column == "is_enable" ? (object)(value != 0 ? 1 : 0)
             : (isDelay ? (object)(int)Math.Round(value) : value));
        cmd.Parameters.AddWithValue("@id", tagId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Auditní záznam přes GmpStore.InsertAudit; když se to nepodaří,
    /// vloží se záznam přímo do tabulky AuditTrail.</summary>
    public static void AddAuditSafe(this ConfigDatabase db, string eventType, string entityKey,
        string message, string oldValue, string newValue, string client)
    {
        using var conn = Open(db);
        // The direct insert below runs only when InsertAudit returns false. It records a
        // successful Tag event with no user and no details.
        if (GmpStore.InsertAudit(db, conn, null, eventType, "Tag", entityKey, message, oldValue, newValue, client, true, null)) return;
        using var cmd = new SQLiteCommand(@"INSERT INTO AuditTrail
                    (user_id, event_type, entity_type, entity_key, message, old_value, new_value, client_ip, success, details_json)
                    VALUES (NULL, @e, 'Tag', @k, @m, @o, @n, @c, 1, NULL)", conn);
        cmd.Parameters.AddWithValue("@e", eventType);
        // Null strings become DBNull, so they are stored as SQL NULL.
        cmd.Parameters.AddWithValue("@k", (object)entityKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@m", (object)message ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@o", (object)oldValue ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@n", (object)newValue ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@c", (object)client ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ---------- pomocné ----------

    /// <summary>Alias kolize: nový itemId se kryje s existujícím aliasem jiného tagu.</summary>
    public static string AliasConflict(SQLiteConnection conn, string itemId, int excludeTagId)
    {
        // Returns null, meaning no conflict, for an empty item id or when TagSignals does not
        // exist. Otherwise it returns a message naming the first colliding alias.
        if (string.IsNullOrEmpty(itemId) || !TableExists(conn, "TagSignals")) return null;
        foreach (var other in OtherAliases(conn, excludeTagId))
        {
            foreach (string o in Sig.AliasNames(other))
                if (string.Equals(o, itemId, StringComparison.OrdinalIgnoreCase))
                    return "Název „" + itemId + "“ už používá alias „" + other + "“ jiného tagu.";
        }
        return null;
    }

    /// <summary>
    /// Opens its own connection. Open creates TagSignals, so the table check in the other overload
    /// always passes on this path.
    /// </summary>
    public static string AliasConflict(this ConfigDatabase db, string itemId, int excludeTagId = -1)
    {
        using var conn = Open(db);
        return AliasConflict(conn, itemId, excludeTagId);
    }

    /// <summary>Id tagu podle itemId, nebo -1, když neexistuje.</summary>
    public static int TagIdOf(this ConfigDatabase db, string itemId)
    {
        // Returns -1 for an unknown or inactive tag, as FindTag does.
        using var conn = Open(db);
        return FindTag(conn, itemId);
    }

    public static KeyValuePair<int, string>? GetAlarmHistoryById(this ConfigDatabase db, long historyId)
    {
        using var conn = Open(db);
        if (!TableExists(conn, "AlarmHistory")) return null;
        // LEFT JOINs keep the history row even when its tag, connection or driver row no longer
        // exists. The item parts then come out empty through ItemExpr.
        const string sql =
            "SELECT h.tag_id, " + ItemExpr + @" FROM AlarmHistory h LEFT JOIN Tags t ON t.id = h.tag_id
                   LEFT JOIN Connections c ON c.id = t.connection_id LEFT JOIN Drivers d ON d.id = c.driver_id WHERE h.id = @h";
        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@h", historyId);
        using var r = cmd.ExecuteReader();
        // Null is returned both when the AlarmHistory table is missing and when no row has this
        // id.
        if (!r.Read()) return null;
        return new KeyValuePair<int, string>(Convert.ToInt32(r[0]), r[1] == DBNull.Value ? "" : r[1].ToString());
    }

    private static List<string> OtherAliases(SQLiteConnection conn, int excludeTagId)
    {
        var list = new List<string>();
        // Only active tags with a non-empty alias count. The given tag id is excluded, so a tag
        // never collides with its own alias.
        using var cmd = new SQLiteCommand(
            "SELECT s.alias FROM TagSignals s JOIN Tags t ON t.id = s.id WHERE t.active = 1 AND s.id != @id AND COALESCE(s.alias,'') != ''", conn);
        cmd.Parameters.AddWithValue("@id", excludeTagId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Str(r[0]));
        return list;
    }

    private static int FindTag(SQLiteConnection conn, string itemId)
    {
        // COLLATE NOCASE makes the item id match case-insensitive. LIMIT 1 returns the first
        // active match if several tags share the same id.
        const string sql = @"SELECT t.id FROM Tags t JOIN Connections c ON c.id = t.connection_id
                             JOIN Drivers d ON d.id = c.driver_id
                             WHERE " + ItemExpr + @" = @k COLLATE NOCASE AND t.active = 1 LIMIT 1";
        using var cmd = new SQLiteCommand(sql, conn);
        // A null item id is searched as an empty string.
        cmd.Parameters.AddWithValue("@k", itemId ?? "");
        object o = cmd.ExecuteScalar();
        return o != null && o != DBNull.Value ? Convert.ToInt32(o) : -1;
    }

    private static bool TableExists(SQLiteConnection conn, string table)
    {
        using var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n", conn);
        cmd.Parameters.AddWithValue("@n", table);
        // COUNT(*) always returns one row, so the scalar is never null here.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// These helpers turn NULL or DBNull into "", false or the given default. Bool treats any
    /// non-zero integer as true.
    /// </summary>
    private static string Str(object o) => o == null || o == DBNull.Value ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
    private static bool Bool(object o) => o != null && o != DBNull.Value && Convert.ToInt64(o, CultureInfo.InvariantCulture) != 0;
    private static double Dbl(object o, double def = 0)
    {
        if (o == null || o == DBNull.Value) return def;
        // A value that cannot be converted also yields the default instead of throwing, so a bad
        // cell does not abort GetTagSignals.
        try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return def; }
    }

    /// <summary>
    /// One TagSignals entry of an active tag as returned by GetTagSignals, with its item id and,
    /// when AlarmRow is true, its AlarmSettings values.
    /// </summary>
    public sealed class Row
    {
        public int TagId;
        public string ItemId;
        public string TypeCode;
        public string DataType;
        public string Alias = "";
        public bool Raw;
        public bool Calib;
        public bool Mon;      // _en, _con
        public bool Warn;     // _H, _L, _wrnH, _wrnL
        public bool Alarm;    // _HH, _LL, _almHH, _almLL
        public bool Dly;      // _wrnDly, _almDly
        /// <summary>
        /// Scale 1 and Decimals 2 match the table defaults, so an unfilled Row behaves like a fresh
        /// database row.
        /// </summary>
        public double Scale = 1.0;
        public double Offset;
        public int Decimals = 2;
        // alarmová nastavení, jsou-li navázaná:
        public bool AlarmRow;
        /// <summary>
        /// The fields from here to AlarmDelay are filled only when AlarmRow is true. Otherwise they
        /// keep zero or false.
        /// </summary>
        public bool AlarmEnabled;
        public double AlertLow, AlertHigh, AlarmLow, AlarmHigh;
        public int AlertDelay, AlarmDelay;
        /// <summary>
        /// True when any of mon, warn, alarm or dly is on. GetTagSignals uses it together with Raw,
        /// Calib and the alias to decide which rows to return.
        /// </summary>
        public bool AnyAlarm => Mon || Warn || Alarm || Dly;
    }
}
