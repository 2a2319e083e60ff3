/*
 * Reads and writes the visualization settings through the database's system settings, and keeps
 * three tables in the configuration SQLite database: VisuTags for selected variables, VisuBlocks
 * for named blocks, and VisuBlockTags for the ordered variables of each block. Each table method
 * opens its own connection through Open, which creates any missing tables first, so callers need
 * no setup call. A variable is named by the text key type_code.instance.tag that ItemExpr builds,
 * and it resolves case-insensitively to a Tags row id among active tags only. Saving blocks also
 * adds their variables to VisuTags, and switching a variable off in SetVisuTag removes it from
 * every block.
 */
using System;
using System.Globalization;
using DormeLor.Config;
using DormeLor.Data.Sqlite;
using Microsoft.Data.Sqlite;

namespace DormeLor.Data;

/// <summary>
/// Vizualizace: nastavení aktivity, portu a intervalu v systémových nastaveních, tabulka
/// <c>VisuTags</c> (vybrané proměnné pro panel vizualizace) a bloky vizualizace —
/// každý blok má název a uspořádaný seznam proměnných.
/// </summary>
public static class VisuStore
{
    /// <summary>
    /// Used whenever visu.port is missing, cannot be parsed, or lies outside 1..65535.
    /// </summary>
    public const int DefaultPort = 8446;
    public const int DefaultIntervalMs = 1000;
    /// <summary>
    /// These bounds are applied by ClampInterval, both when the interval is loaded and when it is
    /// saved.
    /// </summary>
    public const int MinIntervalMs = 200;
    public const int MaxIntervalMs = 60000;

    // Klíč proměnné ve formátu konfigurace a exportu: `<type_code>.<instance>.<tag>`.
    private const string ItemExpr =
        "COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'')";

    /// <summary>Bloků visu se zapisuje nejvýš tolik.</summary>
    public const int MaxBlocks = 200;
    /// <summary>
    /// A longer name is cut to this length in SaveVisuBlocks rather than rejected.
    /// </summary>
    public const int MaxBlockName = 80;

    /// <summary>
    /// Blok vizualizace — název a uspořádané proměnné (klíče `driver.instance.tag`).
    /// </summary>
    public sealed class Block
    {
        /// <summary>
        /// An Id of zero or less marks a new block. SaveVisuBlocks writes the assigned row id back
        /// into this field.
        /// </summary>
        public long Id;
        public string Name;
        /// <summary>
        /// Keys in display order. When saving, duplicates and keys with no active tag are dropped.
        /// </summary>
        public System.Collections.Generic.List<string> Tags =
            new System.Collections.Generic.List<string>();
    }

    public sealed class Settings
    {
        public bool Enabled;
        public int Port = DefaultPort;
        /// <summary>Interval obnovy položek visu, ms.</summary>
        public int IntervalMs = DefaultIntervalMs;
    }

    /// <summary>Nastavení vizualizace ze systémových nastavení.</summary>
    public static Settings LoadSettings(this ConfigDatabase db)
    {
        var s = new Settings();
        // Only "1" or "true" in any case turns visualization on. A missing setting falls back to
        // "false", and any other value such as "yes" leaves it off.
        string en = (db.GetSystemSetting("visu.enabled", "false") ?? "false").Trim();
        s.Enabled = en == "1" || string.Equals(en, "true", StringComparison.OrdinalIgnoreCase);
        // The port keeps its default unless the value parses and lies in 1..65535, so "70000"
        // leaves 8446.
        if (int.TryParse(db.GetSystemSetting("visu.port", null), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out int p) && p > 0 && p < 65536)
            s.Port = p;
        // A parsed value is clamped: "50" becomes 200 and "120000" becomes 60000. A non-numeric
        // value keeps 1000.
        if (int.TryParse(db.GetSystemSetting("visu.intervalMs", null), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out int iv))
            s.IntervalMs = ClampInterval(iv);
        return s;
    }

    /// <summary>Interval obnovy ve sjednoceném rozsahu 200 ms … 60 s.</summary>
    public static int ClampInterval(int ms) => Math.Max(MinIntervalMs, Math.Min(MaxIntervalMs, ms));

    /// <summary>
    /// The interval is clamped before it is written. The port is written as given, and LoadSettings
    /// falls back to the default if the stored value is out of range.
    /// </summary>
    public static void SaveSettings(this ConfigDatabase db, Settings s)
    {
        db.SetSystemSetting("visu.enabled", s.Enabled ? "true" : "false", "visu");
        db.SetSystemSetting("visu.port", s.Port.ToString(CultureInfo.InvariantCulture), "visu");
        db.SetSystemSetting("visu.intervalMs", ClampInterval(s.IntervalMs)
            .ToString(CultureInfo.InvariantCulture), "visu");
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. All three CREATE TABLE IF NOT
    /// EXISTS statements run on every call. VisuTags holds only ids of Tags rows.
    /// </summary>
    private static SQLiteConnection Open(ConfigDatabase db)
    {
        var conn = new SQLiteConnection(db.ConnectionString);
        conn.Open();
        using (var cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS VisuTags (id INTEGER PRIMARY KEY)", conn))
            cmd.ExecuteNonQuery();
        using (var cmd = new SQLiteCommand(
            @"CREATE TABLE IF NOT EXISTS VisuBlocks (
                    id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, sort INTEGER NOT NULL DEFAULT 0)", conn))
            cmd.ExecuteNonQuery();
        using (var cmd = new SQLiteCommand(
            @"CREATE TABLE IF NOT EXISTS VisuBlockTags (
                    block_id INTEGER NOT NULL, tag_id INTEGER NOT NULL, sort INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (block_id, tag_id))", conn))
            cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>Bloky vizualizace v pořadí <c>sort</c>; proměnné v uloženém pořadí.</summary>
    public static System.Collections.Generic.List<Block> GetVisuBlocks(this ConfigDatabase db)
    {
        var list = new System.Collections.Generic.List<Block>();
        // Blocks are indexed by id so the second query can attach tags, while list keeps the sort
        // order.
        var byId = new System.Collections.Generic.Dictionary<long, Block>();
        using (var conn = Open(db))
        {
            using (var cmd = new SQLiteCommand("SELECT id, name FROM VisuBlocks ORDER BY sort, id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var b = new Block { Id = Convert.ToInt64(r.GetValue(0)),
                        Name = r.IsDBNull(1) ? "" : r.GetValue(1).ToString() };
                    list.Add(b);
                    byId[b.Id] = b;
                }
            // The inner joins and active = 1 hide tags that are inactive or whose connection or
            // driver row is missing. tag_name breaks ties in sort. Rows for block ids not returned
            // by the first query are skipped.
            using (var cmd = new SQLiteCommand(
                @"SELECT bt.block_id, " + ItemExpr + @"
                  FROM VisuBlockTags bt
                  JOIN Tags t ON t.id = bt.tag_id
                  JOIN Connections c ON c.id = t.connection_id
                  JOIN Drivers d ON d.id = c.driver_id
                  WHERE t.active = 1
                  ORDER BY bt.block_id, bt.sort, t.tag_name", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (byId.TryGetValue(Convert.ToInt64(r.GetValue(0)), out var b))
                        b.Tags.Add(r.GetValue(1)?.ToString() ?? "");
        }
        return list;
    }

    /// <summary>Uloží bloky (včetně pořadí bloků i tagů); chyba vrátí text, jinak <c>null</c>.</summary>
    public static string SaveVisuBlocks(this ConfigDatabase db, System.Collections.Generic.List<Block> blocks)
    {
        // Validation failures return a message, and null means success.
        if (blocks == null) return "Chybí seznam bloků.";
        if (blocks.Count > MaxBlocks) return "Nejvýš " + MaxBlocks + " bloků.";
        // All writes share one transaction. Any early return disposes it without Commit, so none
        // of this call's changes persist.
        using (var conn = Open(db))
        using (var tx = conn.BeginTransaction())
        {
            var keep = new System.Collections.Generic.HashSet<long>();
            int sort = 0;
            foreach (var b in blocks)
            {
                string name = (b.Name ?? "").Trim();
                // One unnamed block aborts the whole save, including blocks already processed in
                // this loop.
                if (name.Length == 0) return "Blok musí mít název.";
                if (name.Length > MaxBlockName) name = name.Substring(0, MaxBlockName);
                long id = b.Id;
                bool updated = false;
                // Update is tried for a positive id. If no row matched, for example because the
                // block was deleted meanwhile, it falls through to an insert and the block gets a
                // new id.
                if (id > 0)
                    using (var cmd = new SQLiteCommand(
                        "UPDATE VisuBlocks SET name = @n, sort = @s WHERE id = @id", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@n", name);
                        cmd.Parameters.AddWithValue("@s", sort);
                        cmd.Parameters.AddWithValue("@id", id);
                        updated = cmd.ExecuteNonQuery() > 0;
                    }
                if (!updated)
                {
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO VisuBlocks (name, sort) VALUES (@n, @s)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@n", name);
                        cmd.Parameters.AddWithValue("@s", sort);
                        cmd.ExecuteNonQuery();
                    }
                    // Run on the same connection right after the insert, this yields the id just
                    // assigned.
                    using (var cmd = new SQLiteCommand("SELECT last_insert_rowid()", conn, tx))
                        id = Convert.ToInt64(cmd.ExecuteScalar());
                }
                b.Id = id;
                keep.Add(id);
                // sort is the block's list position, so the third block gets sort 2.
                sort++;
                // Tagy bloku: vždy celý seznam znovu (pořadí uložené parametrem sort).
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM VisuBlockTags WHERE block_id = @b", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@b", id);
                    cmd.ExecuteNonQuery();
                }
                // ts counts only inserted rows, so skipped keys leave no gaps. seen keeps a
                // repeated tag from violating the (block_id, tag_id) primary key.
                int ts = 0;
                var seen = new System.Collections.Generic.HashSet<int>();
                foreach (var key in b.Tags ?? new System.Collections.Generic.List<string>())
                {
                    int tid = TagRowId(conn, tx, key);
                    // A result of 0 means the key matched no active tag.
                    if (tid <= 0 || !seen.Add(tid)) continue;
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO VisuBlockTags (block_id, tag_id, sort) VALUES (@b, @t, @s)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@b", id);
                        cmd.Parameters.AddWithValue("@t", tid);
                        cmd.Parameters.AddWithValue("@s", ts++);
                        cmd.ExecuteNonQuery();
                    }
                    // Proměnná z bloku se zároveň zapíše mezi vizualizované.
                    using (var cmd = new SQLiteCommand(
                        "INSERT OR IGNORE INTO VisuTags (id) VALUES (@t)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@t", tid);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // Smazané bloky: z tabulek pryč dle `keep` (a tagy těch bloků taky).
            var existing = new System.Collections.Generic.List<long>();
            // Ids are collected before deleting, so the reader is closed before the tables are
            // modified. Blocks inserted above are already in keep.
            using (var cmd = new SQLiteCommand("SELECT id FROM VisuBlocks", conn, tx))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    existing.Add(Convert.ToInt64(r.GetValue(0)));
            foreach (long bid in existing)
                if (!keep.Contains(bid))
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM VisuBlockTags WHERE block_id = @b", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@b", bid);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand("DELETE FROM VisuBlocks WHERE id = @b", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@b", bid);
                        cmd.ExecuteNonQuery();
                    }
                }
            // Commit happens only here, after every block and every deletion has succeeded.
            tx.Commit();
        }
        return null;
    }

    /// <summary>
    /// Returns the id of the first active tag whose key matches itemId ignoring ASCII case, or 0 if
    /// none matches. It runs inside the caller's transaction.
    /// </summary>
    private static int TagRowId(SQLiteConnection conn, SqliteTransaction tx, string itemId)
    {
        using (var cmd = new SQLiteCommand(
            @"SELECT t.id FROM Tags t
              JOIN Connections c ON c.id = t.connection_id JOIN Drivers d ON d.id = c.driver_id
              WHERE " + ItemExpr + @" = @k COLLATE NOCASE AND t.active = 1 LIMIT 1", conn, tx))
        {
            cmd.Parameters.AddWithValue("@k", itemId ?? "");
            object v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
        }
    }

    /// <summary>Proměnné k vizualizaci (adresa `driver.instance.tag`, jen aktivní).</summary>
    public static System.Collections.Generic.List<string> GetVisuTags(this ConfigDatabase db)
    {
        var list = new System.Collections.Generic.List<string>();
        // Only VisuTags rows whose tag is active and fully joined are listed. Rows for inactive
        // tags stay in the table but are not returned.
        using (var conn = Open(db))
        using (var cmd = new SQLiteCommand(
            @"SELECT " + ItemExpr + @"
              FROM VisuTags v
              JOIN Tags t ON t.id = v.id
              JOIN Connections c ON c.id = t.connection_id
              JOIN Drivers d ON d.id = c.driver_id
              WHERE t.active = 1
              ORDER BY d.type_code, c.instance_name, t.tag_name", conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add(r[0]?.ToString() ?? "");
        return list;
    }

    /// <summary>Zapne/vypne vizualizaci proměnné. <c>false</c>, když proměnná neexistuje.</summary>
    public static bool SetVisuTag(this ConfigDatabase db, string itemId, bool on)
    {
        // No transaction is used here, so each statement commits on its own.
        using (var conn = Open(db))
        {
            int id;
            using (var cmd = new SQLiteCommand(@"SELECT t.id FROM Tags t JOIN Connections c ON c.id = t.connection_id
                JOIN Drivers d ON d.id = c.driver_id
                WHERE " + ItemExpr + @" = @k COLLATE NOCASE AND t.active = 1 LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@k", itemId ?? "");
                object v = cmd.ExecuteScalar();
                // Returns false without changing anything when no active tag matches the key.
                if (v == null || v == DBNull.Value) return false;
                id = Convert.ToInt32(v);
            }
            // INSERT OR IGNORE makes switching on an already selected variable a no-op.
            using (var cmd = new SQLiteCommand(on
                ? "INSERT OR IGNORE INTO VisuTags (id) VALUES (@id)"
                : "DELETE FROM VisuTags WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            // Při vypnutí se proměnná odstraní i ze všech bloků, aby v VisuBlockTags neosiřela.
            if (!on)
                using (var cmd = new SQLiteCommand("DELETE FROM VisuBlockTags WHERE tag_id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            return true;
        }
    }
}
