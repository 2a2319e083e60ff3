/*
 * Persists gateway connections (the Http, HttpServer and Mqtt driver types), their tags and
 * TagBridges rules in the SQLite configuration database, as extension methods on ConfigDatabase.
 * Each public method opens its own connection through Open and disposes it before returning, so no
 * state is shared between calls apart from the static Types list and the ConnSelect query text.
 * EnsureGatewaySchema adds the driver rows, the extra Tags and Connections columns and the
 * TagBridges table, but it only logs its failures, which is why readers and writers check which
 * Tags columns exist. Tag item IDs are built as type.connection.tag in loading, saving and
 * deleting alike. Tags are deleted by setting active = 0, and saving revives an inactive tag that
 * has the same name, while bridges are really deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using DormeLor.Config;
using DormeLor.Data.Sqlite;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Processing;

namespace DormeLor.Data
{
    /// <summary>Core úložiště pro brány (Http server, MQTT…) a TagBridge — tabulky se vytvoří automaticky.</summary>
    public static class GatewayStore
    {
        /// <summary>
        /// Canonical spellings of the gateway driver type codes. Their order is also the order in
        /// which GetGatewayTags searches for a connection.
        /// </summary>
        public static readonly string[] Types = { "Http", "HttpServer", "Mqtt" };

        /// <summary>
        /// The column order here is fixed because LoadGatewayConnections reads by index 0 to 8. The
        /// COALESCE calls replace NULL so that GetString and GetValue always get a value: host '',
        /// port 0, poll 1000 ms, timeout 5000 ms, config '' and active 1. Callers append their own
        /// WHERE and ORDER BY.
        /// </summary>
        const string ConnSelect = @"
            SELECT c.id, d.type_code, c.instance_name, COALESCE(c.host,''), COALESCE(c.port,0),
                   COALESCE(c.poll_interval,1000), COALESCE(c.timeout_ms,5000), COALESCE(c.config_json,''),
                   COALESCE(c.active,1)
            FROM Connections c JOIN Drivers d ON d.id = c.driver_id";

        /// <summary>
        /// Case-insensitive membership test, so "mqtt" and "MQTT" both match "Mqtt".
        /// </summary>
        public static bool IsGatewayType(string t) { foreach (string x in Types) if (string.Equals(x, t, StringComparison.OrdinalIgnoreCase)) return true; return false; }
        /// <summary>
        /// Returns the stored spelling from Types, for example "httpserver" gives "HttpServer". It
        /// returns null for any type that is not a gateway.
        /// </summary>
        public static string CanonicalType(string t) { foreach (string x in Types) if (string.Equals(x, t, StringComparison.OrdinalIgnoreCase)) return x; return null; }

        /// <summary>
        /// Returns an already opened connection, and the caller must dispose it.
        /// </summary>
        static SQLiteConnection Open(ConfigDatabase db) { SQLiteConnection c = new SQLiteConnection(db.ConnectionString); c.Open(); return c; }

        static System.Collections.Generic.HashSet<string> Columns(SQLiteConnection conn, string table)
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand c = new SQLiteCommand("PRAGMA table_info(" + table + ")", conn))
                using (var r = c.ExecuteReader()) while (r.Read()) set.Add(r["name"]?.ToString() ?? "");
            return set;
        }

        static void Exec(SQLiteConnection conn, string sql)
        {
            using (SQLiteCommand c = new SQLiteCommand(sql, conn)) c.ExecuteNonQuery();
        }

        /// <summary>Zajistí nové typy driverů, sloupce Tags a tabulku TagBridges (idempotentní).</summary>
        public static void EnsureGatewaySchema(this ConfigDatabase db)
        {
            // Every exception is only logged. Callers therefore carry on with whatever schema
            // already exists, and the column checks in the readers and writers account for that.
            try
            {
                using (SQLiteConnection conn = Open(db))
                {
                    // INSERT OR IGNORE skips any row that a constraint rejects instead of failing
                    // the whole statement.
                    Exec(conn, @"INSERT OR IGNORE INTO Drivers (type_code, display_name, description, version, active) VALUES
                        ('Http',       'HTTP klient',       'Dotazování zařízení a REST API (GET/POST)', '2.0.0', 1),
                        ('HttpServer', 'HTTP server',       'Příjem dat, která zařízení samo posílá (push)', '1.0.0', 1),
                        ('Mqtt',       'MQTT klient',       'Odběr a publikace přes MQTT broker',        '1.0.0', 1);");
                    // Renames the old Http label only while it is still unchanged, so a label the
                    // user has edited is left as it is.
                    Exec(conn, "UPDATE Drivers SET display_name = 'HTTP klient' WHERE type_code = 'Http' AND display_name = 'HTTP REST API'");
                    // SQLite's ALTER TABLE ADD COLUMN fails when the column already exists.
                    // Checking the current columns first is what lets this method run again
                    // safely.
                    var tagCols = Columns(conn, "Tags");
                    if (!tagCols.Contains("tag_config")) Exec(conn, "ALTER TABLE Tags ADD COLUMN tag_config TEXT");
                    if (!tagCols.Contains("url")) Exec(conn, "ALTER TABLE Tags ADD COLUMN url TEXT");
                    if (!tagCols.Contains("json_path")) Exec(conn, "ALTER TABLE Tags ADD COLUMN json_path TEXT");
                    if (!Columns(conn, "Connections").Contains("config_json")) Exec(conn, "ALTER TABLE Connections ADD COLUMN config_json TEXT");
                    // The column defaults here are the same values that LoadBridges uses in its
                    // COALESCE calls.
                    Exec(conn, @"CREATE TABLE IF NOT EXISTS TagBridges (
                        id           INTEGER PRIMARY KEY AUTOINCREMENT,
                        name         TEXT,
                        source_item  TEXT NOT NULL,
                        target_item  TEXT NOT NULL,
                        scale        REAL DEFAULT 1.0,
                        offset       REAL DEFAULT 0.0,
                        deadband     REAL DEFAULT 0.0,
                        mode         TEXT DEFAULT 'change',
                        interval_ms  INTEGER DEFAULT 1000,
                        active       INTEGER DEFAULT 1,
                        description  TEXT,
                        created_at   TEXT DEFAULT (datetime('now')),
                        updated_at   TEXT DEFAULT (datetime('now')))");
                }
            }
            catch (Exception e) { MyOpcDaServer.Log("[ConfigDB] EnsureGatewaySchema: " + e.Message); }
        }

        /// <summary>Připojení dané gateway + jejich Tagy (typ kanonicky, např. "Http").</summary>
        public static List<GatewayConnection> LoadGatewayConnections(this ConfigDatabase db, string type, bool activeOnly, out Dictionary<int, bool> activeMap)
        {
            // Loads the connections of one driver type together with their active tags. activeMap
            // records each loaded connection's active flag, which only matters when activeOnly is
            // false.
            List<GatewayConnection> list = new List<GatewayConnection>();
            activeMap = new Dictionary<int, bool>();
            using (SQLiteConnection conn = Open(db))
            {
                // The type is bound as a parameter and matched with NOCASE. Only the fixed active
                // filter is concatenated into the SQL.
                using (SQLiteCommand cmd = new SQLiteCommand(ConnSelect + " WHERE d.type_code = @t COLLATE NOCASE" + (activeOnly ? " AND c.active = 1" : "") + " ORDER BY c.id", conn))
                {
                    cmd.Parameters.AddWithValue("@t", type);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            GatewayConnection c = new GatewayConnection
                            {
                                Id = rd.GetInt32(0), Type = rd.GetString(1), Name = rd.GetString(2),
                                Host = rd.GetString(3), Port = Convert.ToInt32(rd.GetValue(4)),
                                PollIntervalMs = Convert.ToInt32(rd.GetValue(5)), TimeoutMs = Convert.ToInt32(rd.GetValue(6)),
                                Config = GatewayJson.Object(rd.GetString(7))
                            };
                            // Only Http connections get their endpoint filled in by
                            // HttpClientDriver.
                            if (string.Equals(c.Type, "Http", StringComparison.OrdinalIgnoreCase))
                                HttpClientDriver.FillEndpoint(c);
                            // A connection counts as active only when the stored value is exactly
                            // 1, so any other number is treated as inactive.
                            activeMap[c.Id] = Convert.ToInt32(rd.GetValue(8)) == 1;
                            list.Add(c);
                        }
                }
                // The column is checked once per call. Older Tags tables that lack it get '' as
                // their tag config.
                bool hasCfg = Columns(conn, "Tags").Contains("tag_config");
                // Tags are loaded after the connection reader has been disposed, with one query
                // per connection on the same open connection.
                foreach (GatewayConnection c in list) c.Tags = LoadTags(conn, c, hasCfg);
            }
            return list;
        }

        /// <summary>
        /// Overload that loads active connections only and throws away the active map.
        /// </summary>
        public static List<GatewayConnection> LoadGatewayConnections(this ConfigDatabase db, string type)
        {
            Dictionary<int, bool> activeMap;
            return LoadGatewayConnections(db, type, true, out activeMap);
        }

        /// <summary>
        /// Reads only the active tags of one connection, in id order. The json_path column goes
        /// into Path and the url column into Topic. Missing values default to Float32, scale 1,
        /// offset 0 and RO.
        /// </summary>
        static List<GatewayTag> LoadTags(SQLiteConnection conn, GatewayConnection c, bool hasCfg)
        {
            List<GatewayTag> list = new List<GatewayTag>();
            using (SQLiteCommand cmd = new SQLiteCommand(@"
                SELECT id, COALESCE(tag_name,''), COALESCE(json_path,''), COALESCE(url,''), COALESCE(data_type,'Float32'),
                       COALESCE(scale,1.0), COALESCE(offset,0.0), COALESCE(access_rights,'RO'), " + (hasCfg ? "COALESCE(tag_config,'')" : "''") + @"
                FROM Tags WHERE connection_id = @c AND active = 1 ORDER BY id", conn))
            {
                cmd.Parameters.AddWithValue("@c", c.Id);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        GatewayTag t = new GatewayTag
                        {
                            Id = rd.GetInt32(0), ConnectionId = c.Id, Name = rd.GetString(1),
                            Path = rd.GetString(2), Topic = rd.GetString(3),
                            Type = ValueConverter.ParseType(rd.GetString(4)),
                            Scale = Convert.ToDouble(rd.GetValue(5), CultureInfo.InvariantCulture),
                            Offset = Convert.ToDouble(rd.GetValue(6), CultureInfo.InvariantCulture),
                            Writable = IsWritable(rd.GetValue(7))
                        };
                        // A stored scale of 0 is treated as 1, the same as a NULL scale.
                        if (t.Scale == 0) t.Scale = 1;
                        // For example, type "Mqtt", connection "Boiler" and tag "Temp" give
                        // "Mqtt.Boiler.Temp". The type part is the type_code as stored in Drivers.
                        t.ItemId = c.Type + "." + c.Name + "." + t.Name;
                        // Receives '' when the tag_config column is missing or NULL.
                        t.ApplyConfigJson(rd.GetString(8));
                        list.Add(t);
                    }
            }
            return list;
        }

        /// <summary>
        /// The value is trimmed and upper-cased before the test, so " rw " counts as writable.
        /// "RO", NULL and any unknown value do not.
        /// </summary>
        static bool IsWritable(object v)
        {
            string s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim().ToUpperInvariant();
            return s == "RW" || s == "WO" || s == "3";
        }

        /// <summary>
        /// Returns 0 when no driver has that type code, and SaveGatewayConnection treats 0 as
        /// "missing".
        /// </summary>
        static int DriverId(SQLiteConnection conn, string type)
        {
            using (SQLiteCommand c = new SQLiteCommand("SELECT id FROM Drivers WHERE type_code = @t COLLATE NOCASE LIMIT 1", conn))
            {
                c.Parameters.AddWithValue("@t", type);
                object o = c.ExecuteScalar();
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Returns the connection id on success. It returns -1 with a message in error when the
        /// driver type is unknown, the name is taken, or the row to update does not exist.
        /// </summary>
        public static int SaveGatewayConnection(this ConfigDatabase db, string type, int id, string name, string host, int port,
            int pollMs, int timeoutMs, bool active, string configJson, out string error)
        {
            error = null;
            using (SQLiteConnection conn = Open(db))
            {
                int drv = DriverId(conn, type);
                if (drv == 0) { error = "Typ driveru " + type + " v databázi chybí."; return -1; }
                // Names must be unique across all connections of every type, ignoring case. The
                // row being saved is excluded through its own id.
                using (SQLiteCommand chk = new SQLiteCommand("SELECT COUNT(*) FROM Connections WHERE instance_name = @n COLLATE NOCASE AND id != @id", conn))
                {
                    chk.Parameters.AddWithValue("@n", name);
                    chk.Parameters.AddWithValue("@id", id);
                    if (Convert.ToInt32(chk.ExecuteScalar()) > 0) { error = "Připojení s názvem „" + name + "“ už existuje."; return -1; }
                }
                // The UPDATE also matches driver_id, so a connection cannot be changed through a
                // different driver type. Zero affected rows is reported as "not found".
                if (id > 0)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(@"
                        UPDATE Connections SET instance_name=@n, host=@h, port=@p, poll_interval=@pi, timeout_ms=@to,
                               active=@a, config_json=@cfg, updated_at=datetime('now')
                        WHERE id=@id AND driver_id=@d", conn))
                    {
                        cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@h", host ?? ""); cmd.Parameters.AddWithValue("@p", port);
                        cmd.Parameters.AddWithValue("@pi", pollMs); cmd.Parameters.AddWithValue("@to", timeoutMs);
                        cmd.Parameters.AddWithValue("@a", active ? 1 : 0); cmd.Parameters.AddWithValue("@cfg", configJson ?? "");
                        cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@d", drv);
                        if (cmd.ExecuteNonQuery() == 0) { error = "Připojení nenalezeno."; return -1; }
                    }
                    return id;
                }
                // New connections start with retry_count 3, simulation off and status 'stopped'.
                // last_insert_rowid runs in the same batch on the same connection, so it returns
                // the id of this insert.
                using (SQLiteCommand cmd = new SQLiteCommand(@"
                    INSERT INTO Connections (driver_id, instance_name, host, port, poll_interval, timeout_ms, retry_count,
                                             config_json, active, simulation_mode, status)
                    VALUES (@d, @n, @h, @p, @pi, @to, 3, @cfg, @a, 0, 'stopped');
                    SELECT last_insert_rowid();", conn))
                {
                    cmd.Parameters.AddWithValue("@d", drv); cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@h", host ?? "");
                    cmd.Parameters.AddWithValue("@p", port); cmd.Parameters.AddWithValue("@pi", pollMs); cmd.Parameters.AddWithValue("@to", timeoutMs);
                    cmd.Parameters.AddWithValue("@cfg", configJson ?? ""); cmd.Parameters.AddWithValue("@a", active ? 1 : 0);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>Config JSON + typ pro danou gateway.</summary>
        public static string GetConnectionConfigJson(this ConfigDatabase db, int id, out string type)
        {
            // Returns null, and leaves type null, when the id does not exist. A NULL config comes
            // back as ''.
            type = null;
            using (SQLiteConnection conn = Open(db))
            using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT d.type_code, COALESCE(c.config_json,'') FROM Connections c
                                                JOIN Drivers d ON d.id = c.driver_id WHERE c.id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return null;
                    type = rd.GetString(0);
                    return rd.GetString(1);
                }
            }
        }

        /// <summary>
        /// Looks up the owning connection, rejects a duplicate active tag name and any alias
        /// conflict, then updates or inserts using only the columns the Tags table actually has.
        /// Returns the tag id, or -1 with error set.
        /// </summary>
        public static int SaveGatewayTag(this ConfigDatabase db, GatewayTag t, string description, out string error)
        {
            error = null;
            using (SQLiteConnection conn = Open(db))
            {
                var cols = Columns(conn, "Tags");
                string type, cname;
                using (SQLiteCommand o = new SQLiteCommand("SELECT d.type_code, c.instance_name FROM Connections c\n                                                    JOIN Drivers d ON d.id = c.driver_id WHERE c.id = @c", conn))
                {
                    o.Parameters.AddWithValue("@c", t.ConnectionId);
                    using (var rd = o.ExecuteReader())
                    {
                        if (!rd.Read()) { error = "Připojení nenalezeno."; return -1; }
                        type = rd.GetString(0); cname = rd.GetString(1);
                    }
                }
                // Looks for another tag with the same name in the same connection, ignoring case.
                // Sorting by active DESC makes an active duplicate win over inactive ones.
                using (SQLiteCommand chk = new SQLiteCommand(@"SELECT id FROM Tags WHERE connection_id=@c AND tag_name=@n COLLATE NOCASE AND id != @id
                                                    ORDER BY active DESC LIMIT 1", conn))
                {
                    chk.Parameters.AddWithValue("@c", t.ConnectionId); chk.Parameters.AddWithValue("@n", t.Name); chk.Parameters.AddWithValue("@id", t.Id);
                    object oid = chk.ExecuteScalar();
                    if (oid != null && oid != DBNull.Value)
                    {
                        int exId = Convert.ToInt32(oid);
                        using (SQLiteCommand act = new SQLiteCommand("SELECT active FROM Tags WHERE id=@id", conn))
                        {
                            act.Parameters.AddWithValue("@id", exId);
                            // An active duplicate blocks the save.
                            if (Convert.ToInt32(act.ExecuteScalar()) == 1) { error = "Tag „" + t.Name + "“ v tomto připojení už existuje."; return -1; }
                        }
                        // An inactive duplicate is reused when saving a new tag. The save becomes
                        // an UPDATE of that row, and because active is 1 in the column map the row
                        // is reactivated.
                        if (t.Id <= 0) t.Id = exId;
                    }
                }
                // Checks the future item ID against the aliases, passing -1 for a tag that is not
                // saved yet. A non-null result is the error message.
                string aliasClash = SignalStore.AliasConflict(conn, type + "." + cname + "." + t.Name, t.Id > 0 ? t.Id : -1);
                if (aliasClash != null) { error = aliasClash; return -1; }

                // Sloupce se mění podle toho, co existuje (i na starém schématu s legacy tags/opc_item_id).
                var f = new Dictionary<string, object>
                {
                    { "tag_name", t.Name }, { "json_path", t.Path ?? "" }, { "url", t.Topic ?? "" },
                    { "data_type", ValueConverter.TypeName(t.Type) }, { "scale", t.Scale }, { "offset", t.Offset },
                    { "access_rights", t.Writable ? "RW" : "RO" }, { "active", 1 }
                };
                // Stored as NULL when ConfigJson returns null.
                if (cols.Contains("tag_config")) f["tag_config"] = t.ConfigJson() ?? (object)DBNull.Value;
                // The description is written only when one is given, so passing null keeps the
                // existing description on update.
                if (description != null && cols.Contains("description")) f["description"] = description;
                // Legacy schemas also receive the item ID in opc_item_id.
                if (cols.Contains("opc_item_id")) f["opc_item_id"] = type + "." + cname + "." + t.Name;
                // A UTC timestamp in the same text format that SQLite's datetime('now') produces.
                if (cols.Contains("updated_at")) f["updated_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                string sql;
                // The update also matches connection_id, so a tag cannot be moved to another
                // connection. F turns the keys into "tag_name=@tag_name, json_path=@json_path, …".
                if (t.Id > 0)
                    sql = "UPDATE Tags SET " + string.Join(", ", F(f)) + " WHERE id=@id AND connection_id=@connection_id";
                else
                    sql = "INSERT INTO Tags (connection_id, " + string.Join(", ", f.Keys) + ") VALUES (@connection_id, " +
                          string.Join(", ", f.Keys.Select(k => "@" + k)) + "); SELECT last_insert_rowid();";
                // Column names and parameter names both come from the keys of f, so the SQL and
                // the parameters always line up.
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    foreach (var kv in f) cmd.Parameters.AddWithValue("@" + kv.Key, kv.Value ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@connection_id", t.ConnectionId);
                    if (t.Id > 0)
                    {
                        cmd.Parameters.AddWithValue("@id", t.Id);
                        if (cmd.ExecuteNonQuery() == 0) { error = "Tag nenalezen."; return -1; }
                    }
                    else t.Id = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // Rebuilt after the save because the tag name may have changed.
                t.ItemId = type + "." + cname + "." + t.Name;
                return t.Id;
            }

            // Local iterator that produces the "column=@column" pairs for the UPDATE.
            IEnumerable<string> F(Dictionary<string, object> col)
            {
                foreach (var k in col.Keys) yield return k + "=@" + k;
            }
        }

        /// <summary>
        /// Loads every connection, inactive ones included, of each gateway type in Types order
        /// until the id is found. Each type's connections and their tags are loaded in full. If no
        /// match is found, owner stays null and the list is empty.
        /// </summary>
        public static List<GatewayTag> GetGatewayTags(this ConfigDatabase db, int connectionId, out GatewayConnection owner)
        {
            owner = null;
            foreach (string t in Types)
            {
                Dictionary<int, bool> am;
                var list = LoadGatewayConnections(db, t, false, out am);
                var c = list.FirstOrDefault(x => x.Id == connectionId);
                if (c != null) { owner = c; return c.Tags; }
            }
            return new List<GatewayTag>();
        }

        /// <summary>
        /// Soft delete. It returns null on success and an error text otherwise. The item ID is
        /// built in SQL in the same type.connection.tag form. Inactive tags are not found, so a
        /// second delete of the same tag reports "not found".
        /// </summary>
        public static string DeleteGatewayTag(this ConfigDatabase db, int tagId, out string itemId)
        {
            itemId = null;
            using (SQLiteConnection conn = Open(db))
            {
                using (SQLiteCommand o = new SQLiteCommand(@"SELECT d.type_code || '.' || c.instance_name || '.' || t.tag_name
                        FROM Tags t JOIN Connections c ON c.id = t.connection_id JOIN Drivers d ON d.id = c.driver_id
                        WHERE t.id = @id AND t.active = 1", conn))
                {
                    o.Parameters.AddWithValue("@id", tagId);
                    object r = o.ExecuteScalar();
                    if (r == null || r == DBNull.Value) return "Tag nenalezen.";
                    itemId = r.ToString();
                }
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE Tags SET active = 0 WHERE id = @id", conn))
                { cmd.Parameters.AddWithValue("@id", tagId); cmd.ExecuteNonQuery(); }
                return null;
            }
        }

        /// <summary>
        /// Counts active tags across all connections, whether or not they belong to a gateway type.
        /// </summary>
        public static int CountActiveTags(this ConfigDatabase db)
        {
            using (SQLiteConnection conn = Open(db))
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM Tags WHERE active = 1", conn))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        // ---------------- TagBridges ----------------

        public static List<BridgeRule> LoadBridges(this ConfigDatabase db, bool activeOnly)
        {
            // The COALESCE defaults match the column defaults in the TagBridges table.
            List<BridgeRule> list = new List<BridgeRule>();
            using (SQLiteConnection conn = Open(db))
            using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT id, COALESCE(name,''), source_item, target_item, COALESCE(scale,1), COALESCE(offset,0),
                       COALESCE(deadband,0), COALESCE(mode,'change'), COALESCE(interval_ms,1000), COALESCE(active,1), COALESCE(description,'')
                FROM TagBridges" + (activeOnly ? " WHERE active = 1" : "") + " ORDER BY id", conn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    list.Add(new BridgeRule
                    {
                        Id = rd.GetInt32(0), Name = rd.GetString(1), Source = rd.GetString(2), Target = rd.GetString(3),
                        Scale = Convert.ToDouble(rd.GetValue(4), CultureInfo.InvariantCulture),
                        Offset = Convert.ToDouble(rd.GetValue(5), CultureInfo.InvariantCulture),
                        Deadband = Convert.ToDouble(rd.GetValue(6), CultureInfo.InvariantCulture),
                        Mode = rd.GetString(7), IntervalMs = Convert.ToInt32(rd.GetValue(8)),
                        Active = Convert.ToInt32(rd.GetValue(9)) == 1, Description = rd.GetString(10)
                    });
            return list;
        }

        /// <summary>
        /// Returns the bridge id, or -1 when an update matched no row. On insert the new id is also
        /// written back to b.Id.
        /// </summary>
        public static int SaveBridge(this ConfigDatabase db, BridgeRule b)
        {
            using (SQLiteConnection conn = Open(db))
            using (SQLiteCommand cmd = new SQLiteCommand(b.Id > 0 ?
                @"UPDATE TagBridges SET name=@n, source_item=@s, target_item=@t, scale=@sc, offset=@o, deadband=@db, mode=@m,
                        interval_ms=@i, active=@a, description=@d, updated_at=datetime('now') WHERE id=@id" :
                @"INSERT INTO TagBridges (name, source_item, target_item, scale, offset, deadband, mode, interval_ms, active, description)
                        VALUES (@n, @s, @t, @sc, @o, @db, @m, @i, @a, @d); SELECT last_insert_rowid();", conn))
            {
                cmd.Parameters.AddWithValue("@n", b.Name ?? ""); cmd.Parameters.AddWithValue("@s", b.Source); cmd.Parameters.AddWithValue("@t", b.Target);
                cmd.Parameters.AddWithValue("@sc", b.Scale); cmd.Parameters.AddWithValue("@o", b.Offset); cmd.Parameters.AddWithValue("@db", b.Deadband);
                // Any mode other than exactly "interval" (compared with case) is stored as
                // "change".
                cmd.Parameters.AddWithValue("@m", b.Mode == "interval" ? "interval" : "change");
                cmd.Parameters.AddWithValue("@i", b.IntervalMs); cmd.Parameters.AddWithValue("@a", b.Active ? 1 : 0); cmd.Parameters.AddWithValue("@d", b.Description ?? "");
                if (b.Id > 0) { cmd.Parameters.AddWithValue("@id", b.Id); return cmd.ExecuteNonQuery() > 0 ? b.Id : -1; }
                return b.Id = Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Removes the row permanently and returns true only if a row was deleted.
        /// </summary>
        public static bool DeleteBridge(this ConfigDatabase db, int id)
        {
            using (SQLiteConnection conn = Open(db))
            using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM TagBridges WHERE id = @id", conn))
            { cmd.Parameters.AddWithValue("@id", id); return cmd.ExecuteNonQuery() > 0; }
        }
    }
}
