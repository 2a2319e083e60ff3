/*
 * Keeps per-tag alarm and archive settings, the alarm event history and its comments in SQLite, as
 * extension methods on ConfigDatabase. Every public method opens its own connection from
 * db.ConnectionString and first creates or migrates the settings, history or comment table it
 * uses, so callers need no setup order. Grid rows are dictionaries keyed by the full item id
 * typeCode.instance.tagName. Saves map that id to Tags.id through FindTagRowIdByOpcItemId, and
 * Tags.id is also the key of AlarmSettings and ArchiveSettings. History times are UTC text in one
 * sortable format, filtered and purged by text comparison, while the private helpers coerce loose
 * UI values for the SQL.
 */
#nullable disable
using DormeLor.Config;
using DormeLor.Config.TimeSync;

namespace DormeLor.Data
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Data.Sqlite;
    using DormeLor.Data.Sqlite;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Alarm settings — per-tag alarm configuration for the Alarm page.
    /// </summary>
    public static partial class ConfigDatabaseExtensions
    {
        /// <summary>
        /// GetAlarmHistory uses this when the caller passes a limit of 0 or below, so an
        /// unspecified limit still returns a bounded page.
        /// </summary>
        public const int AlarmHistoryDefaultLimit = 500;
        /// <summary>
        /// Ceiling for GetAlarmHistory: a larger request, for example 50000, is lowered to this
        /// value before it reaches the LIMIT clause.
        /// </summary>
        public const int AlarmHistoryMaxLimit = 20000;

        // ── Table creation ────────────────────────────────────────────

        private static void EnsureAlarmSettingsTableOn(SQLiteConnection conn)
        {
            // The id column holds Tags.id, so each tag has at most one settings row, and
            // GetAlarmSettings joins on it. Threshold, delay and mode columns default to 0 for
            // rows inserted without them, and the three mode columns share the 0 to 3 encoding
            // that AlarmNotifyMode produces.
            using (var cmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS AlarmSettings (
                    id           INTEGER PRIMARY KEY,
                    is_enable    INTEGER DEFAULT 0,
                    description  TEXT,
                    alert_low    REAL DEFAULT 0,
                    alert_high   REAL DEFAULT 0,
                    alert_delay  INTEGER DEFAULT 0,
                    alarm_low    REAL DEFAULT 0,
                    alarm_high   REAL DEFAULT 0,
                    alarm_delay  INTEGER DEFAULT 0,
                    sms          INTEGER DEFAULT 0,   -- režim notifikace: 0=bez, 1=alert, 2=alarm, 3=alert+alarm
                    mail         INTEGER DEFAULT 0,   -- režim notifikace: 0=bez, 1=alert, 2=alarm, 3=alert+alarm
                    recipients   TEXT,                -- id kontaktů (notify.contacts) oddělená čárkou; prázdné = všem
                    push         INTEGER DEFAULT 0    -- push do iOS aplikace: 0=bez, 1=alert, 2=alarm, 3=alert+alarm
                )", conn))
                cmd.ExecuteNonQuery();

            // Migrace u existující tabulky: přidej sloupce recipients a push (idempotentní)
            var cols = GetTableColumns(conn, "AlarmSettings");
            // The column set is read once, before either ALTER, so both checks see the schema as
            // it was on entry. A table just made by the CREATE above already has both columns, and
            // neither ALTER runs.
            if (!cols.Contains("recipients"))
            {
                // Rows that existed before this column get NULL here, which GetAlarmSettings reads
                // back as an empty recipients string and SaveAlarmSettings keeps through its
                // COALESCE until a value is sent.
                using (var cmd = new SQLiteCommand("ALTER TABLE AlarmSettings ADD COLUMN recipients TEXT", conn))
                    cmd.ExecuteNonQuery();
            }
            if (!cols.Contains("push"))
            {
                // Because of DEFAULT 0, rows that existed before the column read push mode 0
                // rather than NULL.
                using (var cmd = new SQLiteCommand("ALTER TABLE AlarmSettings ADD COLUMN push INTEGER DEFAULT 0", conn))
                    cmd.ExecuteNonQuery();
            }
        }

        // Host-friendly entry point
        public static void EnsureAlarmSettingsTable(this ConfigDatabase db)
        {
            // The connection is disposed when the method returns; the private On variant exists so
            // the other methods can run the same DDL on a connection they already hold.
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmSettingsTableOn(conn);
        }

        // ── SELECT alarms for the Alarm grid ──────────────────────────

        public static List<Dictionary<string, object>> GetAlarmSettings(this ConfigDatabase db)
        {
            // One dictionary per active tag whose connection and driver rows exist, including tags
            // with no AlarmSettings row; for those the LEFT JOIN leaves every alarm column NULL
            // and the defaults below apply.
            var list = new List<Dictionary<string, object>>();
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmSettingsTableOn(conn);   // legacy DB may lack the table

            // OPC item identity = Drivers.type_code . Connections.instance_name . Tags.tag_name,
            // derived per row from the connection+driver; AlarmSettings.id = Tags.id.
            using var cmd = new SQLiteCommand(@"
                    SELECT
                        t.id AS tag_id,
                        COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id,
                        t.description AS tag_desc,
                        a.is_enable, a.description AS alarm_desc,
                        a.alert_low, a.alert_high, a.alert_delay,
                        a.alarm_low, a.alarm_high, a.alarm_delay,
                        a.sms, a.mail, a.recipients, a.push
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    LEFT JOIN AlarmSettings a ON a.id = t.id
                    WHERE t.active = 1
                    ORDER BY d.type_code, t.tag_name", conn);
            // Rows arrive sorted by driver type code and then tag name, the order the grid shows.
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The alarm's own description wins over the tag's, then an empty string. A NULL
                // alarm description on a tag described as Boiler falls back to Boiler, but an
                // alarm description stored as an empty string stays empty and hides the tag text.
                string desc = r["alarm_desc"] != DBNull.Value
                    ? r["alarm_desc"]?.ToString()
                    : r["tag_desc"] != DBNull.Value ? r["tag_desc"]?.ToString() : "";
                // Limits stay null when unset, so the grid can tell a missing limit from a limit
                // of 0; delays and modes read 0 and isEnable reads false when the column is NULL,
                // and isEnable is true for any non-zero stored value.
                list.Add(new Dictionary<string, object>
                {
                    ["tagId"]      = r["tag_id"] != DBNull.Value ? Convert.ToInt32(r["tag_id"]) : 0,
                    ["opcItemId"]  = r["opc_item_id"]?.ToString() ?? "",
                    ["description"]= desc ?? "",
                    ["isEnable"]   = r["is_enable"] != DBNull.Value && Convert.ToInt64(r["is_enable"]) != 0,
                    ["alertLow"]   = r["alert_low"]  != DBNull.Value ? Convert.ToDouble(r["alert_low"])  : null,
                    ["alertHigh"]  = r["alert_high"] != DBNull.Value ? Convert.ToDouble(r["alert_high"]) : null,
                    ["alertDelay"] = r["alert_delay"]!= DBNull.Value ? Convert.ToInt32(r["alert_delay"]) : 0,
                    ["alarmLow"]   = r["alarm_low"]  != DBNull.Value ? Convert.ToDouble(r["alarm_low"])  : null,
                    ["alarmHigh"]  = r["alarm_high"] != DBNull.Value ? Convert.ToDouble(r["alarm_high"]) : null,
                    ["alarmDelay"] = r["alarm_delay"]!= DBNull.Value ? Convert.ToInt32(r["alarm_delay"]) : 0,
                    ["mail"]       = r["mail"]       != DBNull.Value ? Convert.ToInt32(r["mail"]) : 0,
                    ["sms"]        = r["sms"]        != DBNull.Value ? Convert.ToInt32(r["sms"]) : 0,
                    ["push"]       = r["push"]       != DBNull.Value ? Convert.ToInt32(r["push"]) : 0,
                    ["recipients"] = r["recipients"] == DBNull.Value ? "" : r["recipients"]?.ToString() ?? ""
                });
            }
            return list;
        }

        // ── Bulk save from the UI grid ───────────────────────────────

        public static int SaveAlarmSettings(this ConfigDatabase db, List<object> items)
        {
            // A null list saves nothing. The result counts items that updated or created a row;
            // non-dictionary items, blank ids, unknown or inactive tags and disabled items with
            // nothing to store are skipped without an error.
            if (items == null) return 0;
            int savedCount = 0;
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmSettingsTableOn(conn);   // legacy DB may lack the table
            // All rows are written in one transaction committed after the loop; an exception on
            // any item disposes it uncommitted, so none of the batch is stored.
            using var transaction = conn.BeginTransaction();
            foreach (var itemObj in items)
            {
                // Items are loosely typed UI objects; only Dictionary<string, object> entries are
                // read, every other shape is ignored.
                if (!(itemObj is Dictionary<string, object> item)) continue;

                string itemId = AlarmStr(item, "opcItemId");
                if (string.IsNullOrWhiteSpace(itemId)) continue;

                // The item id is matched without regard to ASCII case and only against active
                // tags, so ids of deactivated tags fall into the skip below.
                int rowId = FindTagRowIdByOpcItemId(conn, itemId);
                if (rowId < 0) continue;  // tag no longer exists

                // AlarmBool accepts a boxed true or the text true or 1; anything else, a missing
                // key included, takes this disabled path, which never writes is_enable 1.
                bool isEnable = AlarmBool(item, "isEnable");
                if (!isEnable)
                {
                    // Existing row: update settings but keep isEnable=0
                    using (var cmd = new SQLiteCommand(@"
                            UPDATE AlarmSettings SET
                                is_enable=0, description=@desc,
                                alert_low=@all, alert_high=@alh, alert_delay=@ald,
                                alarm_low=@aml, alarm_high=@amh, alarm_delay=@amd,
                                sms=@sms, mail=@mail, recipients=COALESCE(@rcp, recipients), push=COALESCE(@push, push)
                            WHERE id=@id", conn, transaction))
                    {
                        // The UPDATE writes every column except push and recipients
                        // unconditionally, so a limit missing from the item overwrites a stored
                        // limit with NULL.
                        cmd.Parameters.AddWithValue("@id",   rowId);
                        // Push is DBNull when its key is missing or null and recipients only when
                        // its key is missing; the COALESCE in the SQL then keeps the stored value.
                        // An empty recipients string is not NULL and does replace it.
                        cmd.Parameters.AddWithValue("@push", AlarmPushMode(item));
                        cmd.Parameters.AddWithValue("@rcp",  AlarmRecipients(item));
                        cmd.Parameters.AddWithValue("@desc", (object)AlarmStr(item, "description") ?? DBNull.Value);
                        // A limit that is absent or does not parse is stored as NULL, which
                        // GetAlarmSettings returns as null; delays go through AlarmInt and become
                        // 0 in that case.
                        cmd.Parameters.AddWithValue("@all",  AlarmDbl(item, "alertLow")  ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@alh",  AlarmDbl(item, "alertHigh") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ald",  AlarmInt(item, "alertDelay"));
                        cmd.Parameters.AddWithValue("@aml",  AlarmDbl(item, "alarmLow")  ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@amh",  AlarmDbl(item, "alarmHigh") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@amd",  AlarmInt(item, "alarmDelay"));
                        cmd.Parameters.AddWithValue("@sms",  AlarmNotifyMode(item, "sms"));
                        cmd.Parameters.AddWithValue("@mail", AlarmNotifyMode(item, "mail"));
                        // A positive count means the tag already had a row, now updated and still
                        // disabled, so the upsert is skipped. Zero means no row exists, and the
                        // code below decides whether a new disabled row is worth creating.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            savedCount++;
                            continue;
                        }
                    }

                    // No row yet: create a disabled one only when it holds thresholds,
                    // notification modes, push mode or recipients.
                    bool hasSettings = AlarmDbl(item, "alertLow").GetValueOrDefault() != 0
                        || AlarmDbl(item, "alertHigh").GetValueOrDefault() != 0
                        || AlarmDbl(item, "alarmLow").GetValueOrDefault() != 0
                        || AlarmDbl(item, "alarmHigh").GetValueOrDefault() != 0
                        || AlarmInt(item, "alertDelay") != 0 || AlarmInt(item, "alarmDelay") != 0
                        || Convert.ToInt32(AlarmNotifyMode(item, "sms")) != 0
                        || Convert.ToInt32(AlarmNotifyMode(item, "mail")) != 0
                        || (AlarmPushMode(item) is int pushMode && pushMode != 0)
                        || !string.IsNullOrEmpty(AlarmRecipients(item) as string);
                    // Zero, null and an empty recipients string all count as no setting. For
                    // example, an item with only alertHigh 80 creates a disabled row, while an
                    // item whose limits, delays and modes are all 0 and that has no recipients key
                    // creates nothing.
                    if (!hasSettings) continue;
                }

                // Upsert (is_enable=1, or a new disabled row that holds settings)
                using (var cmd = new SQLiteCommand(@"
                            INSERT INTO AlarmSettings
                                (id, is_enable, description, alert_low, alert_high, alert_delay,
                                 alarm_low, alarm_high, alarm_delay, sms, mail, recipients, push)
                            VALUES
                                (@id, @en, @desc, @all, @alh, @ald, @aml, @amh, @amd, @sms, @mail, @rcp, COALESCE(@push, 0))
                            ON CONFLICT(id) DO UPDATE SET
                                is_enable=@en, description=@desc,
                                alert_low=@all, alert_high=@alh, alert_delay=@ald,
                                alarm_low=@aml, alarm_high=@amh, alarm_delay=@amd,
                                sms=@sms, mail=@mail, recipients=COALESCE(@rcp, recipients), push=COALESCE(@push, push)", conn, transaction))
                {
                    // Reached for enabled items and for new disabled items that hold settings; @en
                    // says which. On insert a missing push becomes 0 and a missing recipients
                    // value NULL, and on conflict the COALESCEs keep stored push and recipients
                    // the same way the UPDATE above does.
                    cmd.Parameters.AddWithValue("@id",   rowId);
                    cmd.Parameters.AddWithValue("@push", AlarmPushMode(item));
                    cmd.Parameters.AddWithValue("@rcp",  AlarmRecipients(item));
                    cmd.Parameters.AddWithValue("@en",   isEnable ? 1 : 0);
                    cmd.Parameters.AddWithValue("@desc", (object)AlarmStr(item, "description") ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@all",  AlarmDbl(item, "alertLow")  ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@alh",  AlarmDbl(item, "alertHigh") ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ald",  AlarmInt(item, "alertDelay"));
                    cmd.Parameters.AddWithValue("@aml",  AlarmDbl(item, "alarmLow")  ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@amh",  AlarmDbl(item, "alarmHigh") ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@amd",  AlarmInt(item, "alarmDelay"));
                    cmd.Parameters.AddWithValue("@sms",  AlarmNotifyMode(item, "sms"));
                    cmd.Parameters.AddWithValue("@mail", AlarmNotifyMode(item, "mail"));
                    cmd.ExecuteNonQuery();
                    savedCount++;
                }
            }
            // Nothing from the loop is visible to other connections until this commit, and the
            // returned count covers the whole committed batch.
            transaction.Commit();
            return savedCount;
        }

        /// <summary>
        /// Toggle is_enable for one alarm row without overwriting existing settings.
        /// Returns false when the tag is unknown.
        /// </summary>
        public static bool SetAlarmEnabled(this ConfigDatabase db, string opcItemId, bool enable)
        {
            // Returns false for a blank id or a tag that is not active; otherwise it returns true
            // once the statement has run, whether or not a row changed.
            if (string.IsNullOrWhiteSpace(opcItemId)) return false;
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmSettingsTableOn(conn);

            int rowId = FindTagRowIdByOpcItemId(conn, opcItemId);
            if (rowId < 0) return false;

            // Enabling inserts a row with every threshold, delay and mode at 0 when none exists,
            // or flips only is_enable on an existing row so its limits survive. Disabling is a
            // plain UPDATE, so a tag with no row still has none afterwards and the call still
            // returns true.
            using var cmd = new SQLiteCommand(enable
                ? @"INSERT INTO AlarmSettings
                            (id, is_enable, alert_low, alert_high, alert_delay,
                             alarm_low, alarm_high, alarm_delay, sms, mail)
                        VALUES (@id, 1, 0, 0, 0, 0, 0, 0, 0, 0)
                        ON CONFLICT(id) DO UPDATE SET is_enable=1"
                : "UPDATE AlarmSettings SET is_enable=0 WHERE id=@id", conn);
            cmd.Parameters.AddWithValue("@id", rowId);
            cmd.ExecuteNonQuery();
            return true;
        }

        // ── Alarm history (SQLite-only) ──────────────────────────────

        private static void EnsureAlarmHistoryTableOn(SQLiteConnection conn)
        {
            // One command creates the table and its three indexes, and the IF NOT EXISTS clauses
            // let every history method call this first. The triggered_at default, SQLite
            // datetime('now'), is UTC text in the same yyyy-MM-dd HH:mm:ss shape AlarmTs and
            // InsertAlarmHistory produce, so text order equals time order across all rows.
            using (var cmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS AlarmHistory (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    tag_id         INTEGER NOT NULL,
                    alarm_type     TEXT NOT NULL,
                    alarm_state    TEXT NOT NULL,
                    value          REAL,
                    quality        INTEGER,
                    message        TEXT,
                    triggered_at   TEXT DEFAULT (datetime('now')),
                    acknowledged_at TEXT,
                    acknowledged_by INTEGER,
                    cleared_at     TEXT
                );
                CREATE INDEX IF NOT EXISTS idx_alarms_tag ON AlarmHistory(tag_id);
                CREATE INDEX IF NOT EXISTS idx_alarms_state ON AlarmHistory(alarm_state, triggered_at DESC);
                CREATE INDEX IF NOT EXISTS idx_alarms_time ON AlarmHistory(triggered_at DESC);", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens its own connection and creates the history table and its indexes when they are
        /// missing.
        /// </summary>
        public static void EnsureAlarmHistoryTable(this ConfigDatabase db)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
        }

        // Alarm (state-change) history rows, newest first. opcItemId filters by substring
        // of the driver-prefixed full item id; times are UTC.
        public static List<Dictionary<string, object>> GetAlarmHistory(
            this ConfigDatabase db, string opcItemId, DateTime? fromUtc, DateTime? toUtc,
            string level, int limit)
        {
            // After these two lines the limit lies between 1 and 20000: 0 or -5 becomes 500, and
            // 25000 becomes 20000.
            if (limit <= 0) limit = AlarmHistoryDefaultLimit;
            if (limit > AlarmHistoryMaxLimit) limit = AlarmHistoryMaxLimit;

            // Each filter adds its condition only when its argument is present, and the conditions
            // are joined with AND; with no filters every row qualifies, up to the limit.
            var conds = new List<string>();
            // The full id is rebuilt in SQL and compared with LIKE, and the bound value is wrapped
            // in % on both sides. PLC1 therefore matches every tag of a connection named PLC1, and
            // any id containing that text. LIKE ignores ASCII case, and % or _ typed by the user
            // act as wildcards.
            if (!string.IsNullOrWhiteSpace(opcItemId))
                conds.Add("COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') LIKE @item");
            // Both bounds are inclusive and compared as text, which orders correctly because
            // stored times and bound values share the yyyy-MM-dd HH:mm:ss format.
            if (fromUtc.HasValue) conds.Add("h.triggered_at >= @from");
            if (toUtc.HasValue) conds.Add("h.triggered_at <= @to");
            // Level is trimmed and lower-cased, so Alarm and ALARM both filter; a value other than
            // alarm or alert adds no condition instead of returning nothing.
            if (!string.IsNullOrWhiteSpace(level))
            {
                string lv = level.Trim().ToLowerInvariant();
                if (lv == "alarm") conds.Add("h.alarm_type LIKE 'ALARM%'");
                else if (lv == "alert") conds.Add("h.alarm_type LIKE 'ALERT%'");
            }
            // Full OpcItemId of the tag derived through Connections/Drivers;
            // empty when the tag is gone.
            string sql = $@"
                SELECT h.id, h.tag_id, h.alarm_type, h.alarm_state, h.value, h.message, h.triggered_at,
                       h.quality, COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id, h.acknowledged_at,
                       (SELECT username FROM Users WHERE id = h.acknowledged_by) AS ack_user,
                       (SELECT COUNT(*) FROM AlarmComments k WHERE k.history_id = h.id) AS comments
                FROM AlarmHistory h
                LEFT JOIN Tags t        ON t.id = h.tag_id
                LEFT JOIN Connections c ON t.connection_id = c.id
                LEFT JOIN Drivers d     ON c.driver_id = d.id
                {(conds.Count > 0 ? "WHERE " + string.Join(" AND ", conds) : "")}
                ORDER BY h.triggered_at DESC, h.id DESC
                LIMIT @lim";

            // The LEFT JOINs keep history rows whose tag, connection or driver is gone. The
            // correlated subqueries add the acknowledging user's name, NULL when nobody
            // acknowledged, and the number of comments per row.
            var list = new List<Dictionary<string, object>>();
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);   // legacy DB may lack the table
            // AlarmComments must exist before the query, because the comment-count subquery names
            // that table even when no comment was ever written.
            EnsureAlarmCommentsTableOn(conn);  // ack-comment discussion (history ack window)
            using var cmd = new SQLiteCommand(sql, conn);
            // Each parameter is bound under the same condition that put its placeholder into the
            // SQL, so every placeholder has a value and none is left over.
            if (!string.IsNullOrWhiteSpace(opcItemId))
                cmd.Parameters.AddWithValue("@item", "%" + opcItemId.Trim() + "%");
            // Both range bounds go through AlarmTs, which converts to UTC before formatting.
            if (fromUtc.HasValue) cmd.Parameters.AddWithValue("@from", AlarmTs(fromUtc.Value));
            if (toUtc.HasValue) cmd.Parameters.AddWithValue("@to", AlarmTs(toUtc.Value));
            cmd.Parameters.AddWithValue("@lim", limit);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string at = r["alarm_type"]?.ToString() ?? "";
                string state = r["alarm_state"]?.ToString() ?? "";
                // For a tag that no longer exists the rebuilt id is .., which trims to nothing and
                // is returned as an empty opcItemId. Such rows also never match an item filter.
                string item = r["opc_item_id"]?.ToString() ?? "";
                // Level comes from the type prefix: ALARM gives 2, ALERT gives 1, anything else 0,
                // and the test is case-sensitive. timeUnverified tests bit 256 of quality, the
                // value InsertAlarmHistory writes on an unverified clock; quality 257 would flag
                // too.
                list.Add(new Dictionary<string, object>
                {
                    ["id"]          = r["id"] != DBNull.Value ? Convert.ToInt64(r["id"]) : 0L,
                    ["tagId"]       = r["tag_id"] != DBNull.Value ? Convert.ToInt32(r["tag_id"]) : 0,
                    ["opcItemId"]   = item.Trim('.').Length == 0 ? "" : item,
                    ["type"]        = at,
                    ["state"]       = state,
                    ["level"]       = at.StartsWith("ALARM") ? 2 : (at.StartsWith("ALERT") ? 1 : 0),
                    ["value"]       = r["value"] != DBNull.Value ? (object)Convert.ToDouble(r["value"]) : null,
                    ["message"]     = r["message"] != DBNull.Value ? r["message"]?.ToString() : "",
                    ["triggeredAt"] = r["triggered_at"]?.ToString() ?? "",
                    ["acknowledgedAt"] = r["acknowledged_at"] != DBNull.Value ? r["acknowledged_at"]?.ToString() ?? "" : "",
                    ["acknowledgedBy"] = r["ack_user"] != DBNull.Value ? r["ack_user"]?.ToString() ?? "" : "",
                    ["comments"]    = r["comments"] != DBNull.Value ? Convert.ToInt32(r["comments"]) : 0,
                    ["timeUnverified"] = r["quality"] != DBNull.Value && (Convert.ToInt32(r["quality"]) & 256) != 0
                });
            }
            return list;
        }

        // Storage stats for the event/alarm database.
        public static Dictionary<string, object> GetAlarmHistoryStats(this ConfigDatabase db)
        {
            // These defaults are returned as they are only if the reader yields no row; an
            // aggregate over an empty table still yields one row with count 0 and NULL times,
            // which map to 0 and empty strings below.
            var dict = new Dictionary<string, object> { ["rows"] = 0L, ["oldest"] = "", ["newest"] = "" };
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
            // Oldest and newest are the smallest and largest triggered_at text, which are the
            // earliest and latest moments because every stored time has the same fixed-width
            // format.
            using var cmd = new SQLiteCommand("SELECT COUNT(*) AS n, MIN(triggered_at) AS oldest, MAX(triggered_at) AS newest FROM AlarmHistory", conn);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                dict["rows"] = r["n"] != DBNull.Value ? Convert.ToInt64(r["n"]) : 0L;
                dict["oldest"] = r["oldest"] == DBNull.Value ? "" : r["oldest"]?.ToString() ?? "";
                dict["newest"] = r["newest"] == DBNull.Value ? "" : r["newest"]?.ToString() ?? "";
            }
            return dict;
        }

        // Delete alarm rows older than `olderThanDays`; 0 = delete all. Returns rows removed.
        public static int PurgeAlarmHistory(this ConfigDatabase db, int olderThanDays)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
            // Any value of 0 or below deletes every row. For 30 the bound modifier is -30 days, so
            // rows triggered before datetime('now', '-30 days'), which is UTC, are removed. The
            // method returns the number of deleted rows.
            string sql = olderThanDays > 0
                ? "DELETE FROM AlarmHistory WHERE triggered_at < datetime('now', @age)"
                : "DELETE FROM AlarmHistory";
            using var cmd = new SQLiteCommand(sql, conn);
            if (olderThanDays > 0)
                cmd.Parameters.AddWithValue("@age", string.Format(CultureInfo.InvariantCulture, "-{0} days", olderThanDays));
            return cmd.ExecuteNonQuery();
        }

        // UTC timestamp formatted for SQLite datetime() comparisons.
        private static string AlarmTs(DateTime utc)
        {
            // Callers should pass values with Kind Utc: ToUniversalTime treats Local and
            // Unspecified values as local time and shifts them by the local offset, while Utc
            // values pass unchanged.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Single alarm/alert state-change event. alarmState is e.g. "SET" or "CLEAR";
        // value is the tag value at the moment of the transition.
        public static void InsertAlarmHistory(this ConfigDatabase db, int tagId,
            string alarmType, string alarmState, double value, string message)
        {
            // Each event opens its own connection and ensures the table, so it can be the first
            // call to touch the history store. The row gets its time from ServerClock rather than
            // the column default.
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
            using var cmd = new SQLiteCommand(@"
                    INSERT INTO AlarmHistory (tag_id, alarm_type, alarm_state, value, message, triggered_at, quality)
                    VALUES (@tag, @type, @state, @val, @msg, @ts, @q)", conn);
            // Time provenance: flag the event when this node runs on an unverified clock.
            cmd.Parameters.AddWithValue("@q", ServerClock.TimeUnverified ? (object)256 : DBNull.Value);
            // Explicit UTC server timestamp in a sortable format for the range queries.
            cmd.Parameters.AddWithValue("@ts",
                ServerClock.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@tag", tagId);
            // A null type or state is stored as an empty string to satisfy the NOT NULL columns,
            // while a null message stays NULL.
            cmd.Parameters.AddWithValue("@type", alarmType ?? "");
            cmd.Parameters.AddWithValue("@state", alarmState ?? "");
            cmd.Parameters.AddWithValue("@val", value);
            cmd.Parameters.AddWithValue("@msg", (object)message ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Comments point at a history row through history_id, which stays NULL for free notes on a
        /// tag. The second index serves newest-first listing per tag, since ids grow with
        /// insertion.
        /// </summary>
        private static void EnsureAlarmCommentsTableOn(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS AlarmComments (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    history_id  INTEGER,
                    tag_id      INTEGER NOT NULL,
                    created_at  TEXT NOT NULL,
                    user_id     INTEGER,
                    username    TEXT,
                    text        TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_alarm_comments_hist ON AlarmComments(history_id);
                CREATE INDEX IF NOT EXISTS idx_alarm_comments_tag ON AlarmComments(tag_id, id DESC);", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Id of the last SET/CHANGE history event for a tag ("what am I acking / about
        /// what can I comment"); CLEAR has no ack.
        /// </summary>
        public static long LastAlarmEventId(this ConfigDatabase db, int tagId)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
            // The newest event is chosen by highest id rather than triggered_at, so of two events
            // with the same timestamp the later insert wins.
            using var cmd = new SQLiteCommand(
                "SELECT id FROM AlarmHistory WHERE tag_id = @t AND alarm_state IN ('SET','CHANGE') ORDER BY id DESC LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@t", tagId);
            var v = cmd.ExecuteScalar();
            // Returns 0 when the tag has no SET or CHANGE event; AUTOINCREMENT ids start at 1, so
            // 0 never names a real row.
            return v == null || v == DBNull.Value ? 0L : Convert.ToInt64(v);
        }

        /// <summary>
        /// Acknowledge the tag's latest alarm: stamp acknowledged_at/by on its most recent
        /// SET (or CHANGE) event when not yet acknowledged.
        /// </summary>
        public static void AckAlarmHistory(this ConfigDatabase db, int tagId, int userId)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmHistoryTableOn(conn);
            // Only the tag's latest SET or CHANGE row is considered. If it is already acknowledged
            // nothing changes and older unacknowledged events stay as they are; a tag with no such
            // event makes the subquery NULL and the update touches no row.
            using var cmd = new SQLiteCommand(@"UPDATE AlarmHistory SET acknowledged_at = @ts, acknowledged_by = @u
                    WHERE id = (SELECT id FROM AlarmHistory WHERE tag_id = @t AND alarm_state IN ('SET','CHANGE') ORDER BY id DESC LIMIT 1)
                      AND acknowledged_at IS NULL", conn);
            // The acknowledgement time uses the same UTC text format as triggered_at.
            cmd.Parameters.AddWithValue("@ts", ServerClock.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@t", tagId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Add an ack-time note (per alarm when historyId > 0; otherwise a free note
        /// for the tag). Returns the new comment id.
        /// </summary>
        public static long AddAlarmComment(this ConfigDatabase db, long historyId, int tagId,
            int userId, string username, string text)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmCommentsTableOn(conn);
            // The trailing SELECT last_insert_rowid() in the same command supplies the scalar,
            // which is the id of the comment just inserted on this connection.
            using var cmd = new SQLiteCommand(@"INSERT INTO AlarmComments (history_id, tag_id, created_at, user_id, username, text)
                    VALUES (@h, @t, @ts, @u, @n, @x); SELECT last_insert_rowid();", conn);
            // A historyId of 0 or below is stored as NULL, making the comment a tag-level note;
            // GetAlarmComments with historyId 0 lists it together with the tag's other comments.
            cmd.Parameters.AddWithValue("@h", historyId > 0 ? (object)historyId : DBNull.Value);
            cmd.Parameters.AddWithValue("@t", tagId);
            cmd.Parameters.AddWithValue("@ts", ServerClock.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@u", userId);
            // A null username is stored as an empty string.
            cmd.Parameters.AddWithValue("@n", username ?? "");
            cmd.Parameters.AddWithValue("@x", text);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Comments for one alarm (historyId > 0) or for the tag (historyId = 0),
        /// newest first.
        /// </summary>
        public static List<Dictionary<string, object>> GetAlarmComments(this ConfigDatabase db,
            long historyId, int tagId, int limit)
        {
            // Limits outside 1 to 1000 fall back to 200, so 0 and 5000 both give 200.
            if (limit <= 0 || limit > 1000) limit = 200;
            var list = new List<Dictionary<string, object>>();
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureAlarmCommentsTableOn(conn);
            // historyId above 0 selects the thread of one alarm event; otherwise every comment of
            // the tag is listed, including those attached to particular events. Only the chosen
            // placeholder appears in the SQL, although both values are bound.
            string where = historyId > 0 ? "history_id = @h" : "tag_id = @t";
            using var cmd = new SQLiteCommand(
                "SELECT id, history_id, tag_id, created_at, username, text FROM AlarmComments WHERE " + where +
                " ORDER BY id DESC LIMIT @lim", conn);
            cmd.Parameters.AddWithValue("@h", historyId);
            cmd.Parameters.AddWithValue("@t", tagId);
            cmd.Parameters.AddWithValue("@lim", limit);
            using var r = cmd.ExecuteReader();
            // id and tag_id are read without NULL checks because they are the primary key and a
            // NOT NULL column; history_id maps NULL to 0 for tag-level notes.
            while (r.Read())
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = Convert.ToInt64(r["id"]),
                    ["historyId"] = r["history_id"] != DBNull.Value ? Convert.ToInt64(r["history_id"]) : 0L,
                    ["tagId"] = Convert.ToInt32(r["tag_id"]),
                    ["createdAt"] = r["created_at"]?.ToString() ?? "",
                    ["user"] = r["username"]?.ToString() ?? "",
                    ["text"] = r["text"]?.ToString() ?? ""
                });
            return list;
        }

        // ── helpers ─────────────────────────────────────────────────────
        private static string AlarmStr(Dictionary<string, object> d, string key)
        {
            // A missing key and a null value both give null, which callers bind as DBNull; any
            // other value goes through ToString, so the number 12 becomes the text 12.
            if (!d.ContainsKey(key) || d[key] == null) return null;
            return d[key].ToString();
        }

        private static double? AlarmDbl(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return null;
            // Boxed double, float, long and int are widened directly; every other type is rendered
            // with ToString and parsed.
            var v = d[key];
            if (v is double dv) return dv;
            if (v is float fv) return fv;
            if (v is long lv) return lv;
            if (v is int iv) return iv;
            // CultureInfo.InvariantCulture — user locale may use comma as decimal separator
            if (double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
            // Text that does not parse gives null: 12.5 parses, while 12,5 fails because
            // NumberStyles.Float allows no group separator.
            return null;
        }

        private static int AlarmInt(Dictionary<string, object> d, string key)
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4; a missing or
            // unparsable value becomes 0.
            var v = AlarmDbl(d, key);
            return v == null ? 0 : (int)Math.Round(v.Value);
        }

        private static bool AlarmBool(Dictionary<string, object> d, string key)
        {
            // True only for a boxed true or for text that trims and lower-cases to true or 1; TRUE
            // with spaces counts, while yes or 2 do not.
            if (!d.ContainsKey(key) || d[key] == null) return false;
            var v = d[key];
            if (v is bool b) return b;
            var s = v.ToString().Trim().ToLowerInvariant();
            return s == "true" || s == "1";
        }

        /// <summary>
        /// recipients: array/string z JS → jednotné ID čárkou oddělený string, nebo DBNull (klíč chybí).
        /// </summary>
        private static object AlarmRecipients(Dictionary<string, object> d)
        {
            // Returning DBNull for a missing key is what lets the COALESCE in the SQL keep stored
            // recipients; a key present with a null value gives an empty string instead, which
            // clears them.
            if (d == null || !d.ContainsKey("recipients")) return DBNull.Value;
            var value = d["recipients"];
            // A JSON list is joined after dropping null and blank entries and trimming the rest,
            // so a list holding space-3, null, an empty string and 7 becomes 3,7. Any other value,
            // such as a ready 3,7 string, is only trimmed.
            if (value is System.Collections.Generic.List<object> list)
                return string.Join(",", list.Where(o => o != null && !string.IsNullOrWhiteSpace(o.ToString())).Select(o => o.ToString().Trim()));
            var s = value?.ToString() ?? "";
            return s.Trim();
        }

        /// <summary>
        /// sms/mail: 0 = bez, 1 = alert, 2 = alarm, 3 = alert+alarm.
        /// Tolerantní k hodnotám z UI: true → 3, false → 0, čísla se clampují na 0..3.
        /// </summary>
        private static int AlarmNotifyMode(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return 0;
            var v = d[key];
            if (v is bool b) return b ? 3 : 0;
            // Non-bool values go through AlarmInt before clamping, so the text 2 gives 2, 1.5
            // rounds to 2 and an unparsable string gives 0.
            int m = AlarmInt(d, key);
            if (m < 0) return 0;
            if (m > 3) return 3;
            return m;
        }

        /// <summary>
        /// push mode (0/1/2/3); DBNull = klic chybi (zachovat existujici hodnotu na UPDATE).
        /// </summary>
        private static object AlarmPushMode(Dictionary<string, object> d)
        {
            // Unlike AlarmNotifyMode, a null value here counts as missing and yields DBNull;
            // otherwise the result is a mode from 0 to 3.
            if (d == null || !d.ContainsKey("push") || d["push"] == null) return DBNull.Value;
            return AlarmNotifyMode(d, "push");
        }

        /// <summary>
        /// One row per tag keyed by Tags.id. The foreign key with ON DELETE CASCADE removes the
        /// settings when the tag row itself is deleted, provided foreign-key enforcement is
        /// switched on for the SQLite connection.
        /// </summary>
        private static void EnsureArchiveSettingsTableOn(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS ArchiveSettings (
                    id           INTEGER PRIMARY KEY,
                    is_enable    INTEGER DEFAULT 0,
                    description  TEXT,
                    interval_sec INTEGER DEFAULT 0,   -- 0 = použít globální archive.intervalSec
                    deadband     REAL DEFAULT 0,      -- pásmo necitlivosti pro režim pri zmene
                    mode         INTEGER DEFAULT 0,   -- 0=periodicky, 1=pri zmene, 2=oboji
                    FOREIGN KEY (id) REFERENCES Tags(id) ON DELETE CASCADE
                )", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens its own connection and creates ArchiveSettings when it is missing.
        /// </summary>
        public static void EnsureArchiveSettingsTable(this ConfigDatabase db)
        {
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureArchiveSettingsTableOn(conn);
        }

        /// <summary>
        /// Per-tag konfigurace archivace (sběru) pro všechny aktivní tagy.
        /// </summary>
        public static List<Dictionary<string, object>> GetArchiveSettings(this ConfigDatabase db)
        {
            // Returns every active tag whose connection and driver exist, with or without a
            // settings row; a missing row reads as disabled, interval 0, deadband 0.0 and mode 0.
            var list = new List<Dictionary<string, object>>();
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureArchiveSettingsTableOn(conn);

            using var cmd = new SQLiteCommand(@"
                    SELECT
                        t.id AS tag_id,
                        COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id,
                        t.description AS tag_desc,
                        a.is_enable, a.description AS arch_desc,
                        a.interval_sec, a.deadband, a.mode
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    LEFT JOIN ArchiveSettings a ON a.id = t.id
                    WHERE t.active = 1
                    ORDER BY d.type_code, t.tag_name", conn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The description falls back to the tag description exactly as in
                // GetAlarmSettings.
                string desc = r["arch_desc"] != DBNull.Value
                    ? r["arch_desc"]?.ToString()
                    : r["tag_desc"] != DBNull.Value ? r["tag_desc"]?.ToString() : "";
                list.Add(new Dictionary<string, object>
                {
                    ["tagId"]       = r["tag_id"] != DBNull.Value ? Convert.ToInt32(r["tag_id"]) : 0,
                    ["opcItemId"]   = r["opc_item_id"]?.ToString() ?? "",
                    ["description"] = desc ?? "",
                    ["isEnable"]    = r["is_enable"]    != DBNull.Value && Convert.ToInt64(r["is_enable"]) != 0,
                    ["intervalSec"] = r["interval_sec"] != DBNull.Value ? Convert.ToInt32(r["interval_sec"]) : 0,
                    ["deadband"]    = r["deadband"]     != DBNull.Value ? Convert.ToDouble(r["deadband"]) : (object)0.0,
                    ["mode"]        = r["mode"]         != DBNull.Value ? Convert.ToInt32(r["mode"]) : 0
                });
            }
            return list;
        }

        /// <summary>
        /// Hromadné uložení archivace per tag; zároveň udržuje příznak Tags.archive_enabled.
        /// </summary>
        public static int SaveArchiveSettings(this ConfigDatabase db, List<object> items)
        {
            // Enabled items are always counted, disabled items only when a settings row existed to
            // update. Invalid items are skipped by the same rules as in SaveAlarmSettings.
            if (items == null) return 0;
            int savedCount = 0;
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureArchiveSettingsTableOn(conn);
            // Settings rows and the Tags.archive_enabled flag are written in one transaction, so
            // for each item both change together or, on an exception, not at all.
            using var transaction = conn.BeginTransaction();
            foreach (var itemObj in items)
            {
                if (!(itemObj is Dictionary<string, object> item)) continue;
                string itemId = AlarmStr(item, "opcItemId");
                if (string.IsNullOrWhiteSpace(itemId)) continue;
                int rowId = FindTagRowIdByOpcItemId(conn, itemId);
                if (rowId < 0) continue;

                bool isEnable = AlarmBool(item, "isEnable");
                // Negative intervals become 0 and the deadband is made positive, so -0.5 is stored
                // as 0.5; AlarmInt rounds a fractional interval first.
                int intervalSec = Math.Max(0, AlarmInt(item, "intervalSec"));
                double deadband = Math.Abs(AlarmDbl(item, "deadband") ?? 0);
                int mode = ArchiveMode(item, "mode");

                // A disabled item only updates an existing row and never creates one, but the
                // tag's archive flag is cleared either way.
                if (!isEnable)
                {
                    using (var cmd = new SQLiteCommand(@"
                                UPDATE ArchiveSettings SET
                                    is_enable=0, description=@desc,
                                    interval_sec=@iv, deadband=@db, mode=@md
                                WHERE id=@id", conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id",   rowId);
                        cmd.Parameters.AddWithValue("@desc", (object)AlarmStr(item, "description") ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@iv",   intervalSec);
                        cmd.Parameters.AddWithValue("@db",   deadband);
                        cmd.Parameters.AddWithValue("@md",   mode);
                        if (cmd.ExecuteNonQuery() > 0) savedCount++;
                    }
                    SetTagArchiveFlag(conn, transaction, rowId, false);
                }
                else
                {
                    // Enabled items are upserted with is_enable 1, so the first enable creates the
                    // row, and the tag's archive flag is then set.
                    using (var cmd = new SQLiteCommand(@"
                            INSERT INTO ArchiveSettings (id, is_enable, description, interval_sec, deadband, mode)
                            VALUES (@id, 1, @desc, @iv, @db, @md)
                            ON CONFLICT(id) DO UPDATE SET
                                is_enable=1, description=@desc,
                                interval_sec=@iv, deadband=@db, mode=@md", conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id",   rowId);
                        cmd.Parameters.AddWithValue("@desc", (object)AlarmStr(item, "description") ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@iv",   intervalSec);
                        cmd.Parameters.AddWithValue("@db",   deadband);
                        cmd.Parameters.AddWithValue("@md",   mode);
                        cmd.ExecuteNonQuery();
                        savedCount++;
                    }
                    SetTagArchiveFlag(conn, transaction, rowId, true);
                }
            }
            transaction.Commit();
            return savedCount;
        }

        /// <summary>
        /// Rychlé zapnutí/vypnutí archivace pro jeden tag bez přepisu intervalu/deadbandu
        /// (analog SetAlarmEnabled).
        /// </summary>
        public static bool SetArchiveEnabled(this ConfigDatabase db, string opcItemId, bool enable)
        {
            if (string.IsNullOrWhiteSpace(opcItemId)) return false;
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            EnsureArchiveSettingsTableOn(conn);

            int rowId = FindTagRowIdByOpcItemId(conn, opcItemId);
            if (rowId < 0) return false;

            // Enabling creates a row with interval, deadband and mode at 0 or flips only is_enable
            // on an existing one; disabling touches an existing row only. Tags.archive_enabled is
            // updated in both cases.
            using (var cmd = new SQLiteCommand(enable
                ? @"INSERT INTO ArchiveSettings (id, is_enable, interval_sec, deadband, mode)
                        VALUES (@id, 1, 0, 0, 0)
                        ON CONFLICT(id) DO UPDATE SET is_enable=1"
                : "UPDATE ArchiveSettings SET is_enable=0 WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", rowId);
                cmd.ExecuteNonQuery();
            }
            // Passing null runs the flag update outside any transaction, since this method opens
            // none.
            SetTagArchiveFlag(conn, null, rowId, enable);
            return true;
        }

        /// <summary>
        /// Writes 1 or 0 into Tags.archive_enabled for one tag id; tx is null when the caller holds
        /// no transaction.
        /// </summary>
        private static void SetTagArchiveFlag(SQLiteConnection conn,
            Microsoft.Data.Sqlite.SqliteTransaction tx, int tagId, bool enable)
        {
            using var cmd = new SQLiteCommand(
                "UPDATE Tags SET archive_enabled=@v WHERE id=@id", conn, tx);
            cmd.Parameters.AddWithValue("@v", enable ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", tagId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Accepts 0, 1 or 2 after AlarmInt rounding; anything else, such as 3 or -1, and a missing
        /// key give 0.
        /// </summary>
        private static int ArchiveMode(Dictionary<string, object> d, string key)
        {
            int m = AlarmInt(d, key);
            return (m >= 0 && m <= 2) ? m : 0;
        }
    }
}
