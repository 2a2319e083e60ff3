/*
 * Creates and migrates a SQLite configuration database and reads and writes its drivers,
 * connections, tags, roles, users and system settings. The class stores only the file path. Every
 * public method opens its own short-lived connection through OpenConnection and closes it before
 * returning, so no connection state is shared between calls. Open must run before the other
 * methods, because it creates the tables and columns they query, seeds the default rows and then
 * runs the extra schema steps in a fixed order. Row values are converted through the small Db, Str
 * and Int helpers, so NULL columns become null strings or caller-chosen integer defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Data.Sqlite;

namespace DormeLor.Config
{
    /// <summary>
    /// Konfigurační databáze (SQLite soubor config.db): drivery, připojení, tagy, uživatelé, role,
    /// systémová nastavení a audit trail. Drží jen cestu – každá operace si otevře vlastní spojení
    /// (jako úložiště v DormeLor.Data), takže instancí nad jedním souborem může být víc.
    /// </summary>
    public partial class ConfigDatabase : IDisposable
    {
        /// <summary>
        /// Only records the path; no file or connection is touched until Open or another method
        /// runs.
        /// </summary>
        public ConfigDatabase(string dbPath)
        {
            DbPath = dbPath;
        }

        public string DbPath { get; }

        /// <summary>Connection string ve tvaru System.Data.SQLite, který překládá SqliteCompat.</summary>
        public string ConnectionString => "Data Source=" + DbPath + ";Version=3;Journal Mode=WAL;Busy Timeout=5000;";

        /// <summary>
        /// Each call returns a new, already opened connection that the caller must dispose, which
        /// is why every use sits in a using block; the WAL journal and five-second busy timeout
        /// come from ConnectionString.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs SQL without parameters, so it is only used for fixed schema and seed statements
        /// built from constants in this class.
        /// </summary>
        private static void Exec(SQLiteConnection conn, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        private static HashSet<string> Columns(SQLiteConnection conn, string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) set.Add(r["name"]?.ToString() ?? "");
            return set;
        }

        /// <summary>
        /// Maps null to DBNull.Value, the form a command parameter needs to store SQL NULL.
        /// </summary>
        private static object Db(object v) => v ?? DBNull.Value;
        /// <summary>
        /// Invariant culture keeps numbers culture-neutral, e.g. a REAL 1.5 becomes "1.5" rather
        /// than "1,5"; NULL and DBNull give null so callers can apply their own ?? fallback.
        /// </summary>
        private static string Str(object v) => v == null || v == DBNull.Value ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// NULL returns the caller's default, e.g. a NULL poll_interval read with Int(v, 1000)
        /// yields 1000 instead of 0.
        /// </summary>
        private static int Int(object v, int def = 0) => v == null || v == DBNull.Value ? def : Convert.ToInt32(v);

        // Základní tabulky, které nikdo jiný nezakládá. Chybějící sloupce (mimo PRIMARY KEY) se do
        // starší databáze doplní přes ALTER TABLE ADD COLUMN.
        private static readonly (string Table, string[] Cols)[] BaseTables =
        {
            ("Drivers", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "type_code TEXT NOT NULL UNIQUE COLLATE NOCASE",
                "display_name TEXT", "description TEXT", "version TEXT", "active INTEGER NOT NULL DEFAULT 0",
                "created_at TEXT DEFAULT (datetime('now'))", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("Connections", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "driver_id INTEGER REFERENCES Drivers(id)", "instance_name TEXT",
                "host TEXT", "port INTEGER", "slave_id INTEGER DEFAULT 1", "poll_interval INTEGER DEFAULT 1000",
                "timeout_ms INTEGER DEFAULT 5000", "retry_count INTEGER DEFAULT 3", "active INTEGER DEFAULT 1",
                "simulation_mode INTEGER DEFAULT 0", "connection_string TEXT", "config_json TEXT",
                "status TEXT DEFAULT 'stopped'", "error_message TEXT", "last_connection TEXT",
                "created_at TEXT DEFAULT (datetime('now'))", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("Tags", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "connection_id INTEGER REFERENCES Connections(id)", "tag_name TEXT",
                "description TEXT", "data_type TEXT", "register_type TEXT", "address INTEGER DEFAULT 0", "db_number INTEGER",
                "scale REAL DEFAULT 1", "offset REAL DEFAULT 0", "poll_interval INTEGER", "access_rights TEXT DEFAULT 'RO'",
                "is_simulated INTEGER DEFAULT 0", "initial_value TEXT", "type_specific TEXT", "byte_order TEXT",
                "word_order TEXT", "register_count INTEGER", "string_length INTEGER", "url TEXT", "http_method TEXT",
                "json_path TEXT", "tag_config TEXT", "units TEXT", "bool_text TEXT", "archive_enabled INTEGER DEFAULT 0",
                "active INTEGER DEFAULT 1", "created_at TEXT DEFAULT (datetime('now'))", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("Roles", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "role_name TEXT NOT NULL UNIQUE COLLATE NOCASE", "description TEXT",
                "permissions TEXT", "builtin INTEGER NOT NULL DEFAULT 0", "all_blocks INTEGER NOT NULL DEFAULT 1", "blocks TEXT",
                "created_at TEXT DEFAULT (datetime('now'))", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("Users", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "username TEXT NOT NULL UNIQUE COLLATE NOCASE", "full_name TEXT",
                "email TEXT", "password_hash TEXT", "api_key TEXT UNIQUE", "role_id INTEGER REFERENCES Roles(id)",
                "active INTEGER NOT NULL DEFAULT 1", "locked INTEGER NOT NULL DEFAULT 0",
                "must_change_password INTEGER NOT NULL DEFAULT 0", "manage_server INTEGER NOT NULL DEFAULT 0",
                "idle_logout INTEGER NOT NULL DEFAULT 0", "idle_minutes INTEGER NOT NULL DEFAULT 15", "last_login TEXT",
                "deleted_at TEXT", "created_at TEXT DEFAULT (datetime('now'))", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("SystemSettings", new[] {
                "setting_key TEXT PRIMARY KEY", "setting_value TEXT", "category TEXT", "updated_at TEXT DEFAULT (datetime('now'))" }),
            ("AuditTrail", new[] {
                "id INTEGER PRIMARY KEY AUTOINCREMENT", "timestamp TEXT DEFAULT (datetime('now'))", "user_id INTEGER",
                "event_type TEXT", "entity_type TEXT", "entity_key TEXT", "message TEXT", "old_value TEXT", "new_value TEXT",
                "client_ip TEXT", "success INTEGER DEFAULT 1", "details_json TEXT" }),
        };

        /// <summary>
        /// Založí složku a tabulky, doplní výchozí drivery, vestavěné role a prvního správce, pak
        /// spustí migrace úložišť (GMP, brány, alarmy, archiv). Každý krok je idempotentní.
        /// </summary>
        public void Open()
        {
            // GetFullPath turns a bare "config.db" into a path under the current directory, so a
            // directory is always found; the emptiness check covers a path with no parent
            // directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(DbPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using (var conn = OpenConnection())
            {
                foreach (var (table, cols) in BaseTables)
                {
                    // IF NOT EXISTS leaves an older table untouched, so its missing columns are
                    // added by the loop below rather than by this statement.
                    Exec(conn, "CREATE TABLE IF NOT EXISTS " + table + " (" + string.Join(", ", cols) + ")");
                    var have = Columns(conn, table);
                    foreach (string col in cols)
                    {
                        // The column name is the first word of its definition, e.g. "scale REAL
                        // DEFAULT 1" gives "scale".
                        string name = col.Split(' ')[0];
                        if (have.Contains(name) || col.Contains("PRIMARY KEY")) continue;
                        // ALTER TABLE nepřijme UNIQUE, nekonstantní DEFAULT ani NOT NULL bez DEFAULT
                        string spec = col.Replace(" UNIQUE", "").Replace(" DEFAULT (datetime('now'))", "");
                        // Traced examples: "type_code TEXT NOT NULL UNIQUE COLLATE NOCASE" loses
                        // UNIQUE, has no DEFAULT, and so becomes "type_code TEXT COLLATE NOCASE";
                        // "active INTEGER NOT NULL DEFAULT 0" keeps NOT NULL because its default
                        // is constant; "created_at TEXT DEFAULT (datetime('now'))" becomes
                        // "created_at TEXT".
                        if (!spec.Contains("DEFAULT")) spec = spec.Replace(" NOT NULL", "");
                        // Existing rows receive the column's constant default, or NULL where the
                        // default or constraint was stripped above.
                        Exec(conn, "ALTER TABLE " + table + " ADD COLUMN " + spec);
                    }
                }
                // IF NOT EXISTS makes both index statements safe to repeat on every Open.
                Exec(conn, "CREATE INDEX IF NOT EXISTS idx_audit_timestamp ON AuditTrail(timestamp)");
                Exec(conn, "CREATE INDEX IF NOT EXISTS idx_tags_connection ON Tags(connection_id)");

                // OPC UA server běží jen s aktivním řádkem OpcUa; OPC DA (32-bit COM) je výchozí vypnuté.
                Exec(conn, @"INSERT OR IGNORE INTO Drivers (type_code, display_name, description, version, active) VALUES
                    ('OpcUa',        'OPC UA server',  'Publikace tagů přes OPC UA',          '1.0.0', 1),
                    ('ModbusTcp',    'Modbus TCP/RTU', 'Čtení a zápis registrů Modbus',       '1.0.0', 1),
                    ('Siemens',      'Siemens S7',     'Čtení a zápis PLC Siemens S7 (ISO-on-TCP)', '1.0.0', 1),
                    ('OpcDaWrapper', 'OPC DA server',  'Klasické OPC DA přes COM (jen 32-bit)', '1.0.0', 0)");

                // INSERT OR IGNORE relies on the UNIQUE role_name, so an existing built-in role
                // keeps its stored description and permissions; only missing roles are added, with
                // NULL permissions and an empty description when none is defined.
                foreach (string role in RolePermissions.All)
                    using (var cmd = new SQLiteCommand(@"INSERT OR IGNORE INTO Roles (role_name, description, permissions, builtin, all_blocks)
                        VALUES (@n, @d, NULL, 1, 1)", conn))
                    {
                        cmd.Parameters.AddWithValue("@n", role);
                        cmd.Parameters.AddWithValue("@d", RolePermissions.Descriptions.TryGetValue(role, out var d) ? d : "");
                        cmd.ExecuteNonQuery();
                    }

                // The admin account is seeded only when Users has no rows at all, so a table
                // holding only rows with deleted_at set still skips seeding. The role id comes
                // from a subquery by name and is NULL if that role row is absent.
                // must_change_password is 1, and each seeding generates a new API key.
                using (var cnt = new SQLiteCommand("SELECT COUNT(*) FROM Users", conn))
                    if (Convert.ToInt32(cnt.ExecuteScalar()) == 0)
                        using (var cmd = new SQLiteCommand(@"INSERT OR IGNORE INTO Users
                            (username, full_name, email, password_hash, api_key, role_id, active, locked, must_change_password, manage_server)
                            VALUES ('admin', 'Správce', '', @h, @k, (SELECT id FROM Roles WHERE role_name = @r), 1, 0, 1, 1)", conn))
                        {
                            cmd.Parameters.AddWithValue("@h", HashPassword(DefaultPassword));
                            cmd.Parameters.AddWithValue("@k", NewApiKey());
                            cmd.Parameters.AddWithValue("@r", RolePermissions.Administrator);
                            cmd.ExecuteNonQuery();
                        }
            }

            // Pořadí je dané: GMP mění AuditTrail a Users, brány potřebují UNIQUE(Drivers.type_code).
            this.EnsureGmpSchema();
            // These schema steps run after the base connection is closed, and each uses
            // connections of its own.
            this.EnsureGatewaySchema();
            this.EnsureAlarmSettingsTable();
            this.EnsureAlarmHistoryTable();
            this.EnsureArchiveSettingsTable();
            // Runs last, so it reads the Roles table only after the base seeding and all schema
            // steps have finished.
            ReloadRoleDefs();
        }

        /// <summary>
        /// Nedrží žádné spojení; jen uvolní spojení v poolu. Instance zůstává použitelná, takže
        /// opakované volání ani pozdější přístup driverů nevadí.
        /// </summary>
        public void Dispose()
        {
            // Builds a connection only to name the pool to clear and never opens it; any exception
            // is swallowed, so Dispose never throws and can be called repeatedly.
            try
            {
                using (var conn = new SQLiteConnection(ConnectionString))
                    Microsoft.Data.Sqlite.SqliteConnection.ClearPool(conn);
            }
            catch { /* nic k uvolnění */ }
        }

        // ── Systémová nastavení ─────────────────────────────────────

        /// <summary>Hodnota nastavení; <paramref name="defaultValue"/>, když klíč chybí nebo je NULL.</summary>
        public string GetSystemSetting(string key, string defaultValue = null)
            => Str(Scalar("SELECT setting_value FROM SystemSettings WHERE setting_key = @k LIMIT 1", ("@k", key))) ?? defaultValue;

        /// <summary>
        /// Upsert on setting_key: a new key stores all three values, while an existing key changes
        /// only its value and timestamp, so calling ("Lang","en","UI") and then
        /// ("Lang","cs","General") leaves category "UI".
        /// </summary>
        public void SetSystemSetting(string key, string value, string category)
            => Execute(@"INSERT INTO SystemSettings (setting_key, setting_value, category, updated_at)
                    VALUES (@k, @v, @c, datetime('now'))
                    ON CONFLICT(setting_key) DO UPDATE SET setting_value = excluded.setting_value, updated_at = datetime('now')",
                ("@k", key), ("@v", value), ("@c", category));

        // ── Drivery, připojení, tagy ────────────────────────────────

        private const string ItemIdExpr = "COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'')";

        /// <summary>
        /// A missing driver row makes the scalar null, Int turns it into 0, and the result is
        /// false; NOCASE lets "modbustcp" match "ModbusTcp".
        /// </summary>
        public bool IsDriverActive(string typeCode)
            => Int(Scalar("SELECT active FROM Drivers WHERE type_code = @t COLLATE NOCASE LIMIT 1", ("@t", typeCode ?? ""))) == 1;

        /// <summary>Zapne/vypne typ driveru; projeví se po restartu služby.</summary>
        public void SetDriverActive(string typeCode, bool active)
            => Execute("UPDATE Drivers SET active = @a, updated_at = datetime('now') WHERE type_code = @t COLLATE NOCASE",
                ("@a", active ? 1 : 0), ("@t", typeCode ?? ""));

        /// <summary>
        /// Jedna konfigurace na aktivní připojení aktivního driveru – jen licencovaná spojení/typy.
        /// </summary>
        public List<DriverConfig> LoadLicensedDrivers()
        {
            // The inner join drops connections whose driver row is missing, and both the driver
            // and the connection must be active. A driver type with no licence feature (null) is
            // always included, while one with a feature is skipped when the current licence does
            // not allow it.
            var list = new List<DriverConfig>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(@"SELECT c.id, d.type_code, c.instance_name, c.host, c.port, c.poll_interval,
                       c.connection_string, c.config_json, c.slave_id, c.timeout_ms, c.retry_count, c.simulation_mode
                FROM Connections c JOIN Drivers d ON d.id = c.driver_id
                WHERE d.active = 1 AND c.active = 1 ORDER BY c.id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string type = Str(r[1]);
                    string feature = LicenseFeatures.ForDriverType(type);
                    if (feature != null && !LicenseService.Current.IsFeatureAllowed(feature)) continue;
                    list.Add(new DriverConfig
                    {
                        Id = Int(r[0]), Type = type, Name = Str(r[2]) ?? "", Host = Str(r[3]) ?? "", Port = Int(r[4]),
                        PollInterval = Int(r[5], 1000), ConnectionString = Str(r[6]) ?? "", ConfigJson = Str(r[7]) ?? "",
                        SlaveId = (byte)Int(r[8], 1), TimeoutMs = Int(r[9], 5000), RetryCount = Int(r[10], 3),
                        SimulationMode = Int(r[11]) == 1
                    });
                }
            // Tags are loaded only after the reader and its connection are closed, using one
            // further query per returned connection.
            foreach (var cfg in list) cfg.Tags = this.GetTagsByConnection(cfg.Id);
            return list;
        }

        /// <summary>Všechny drivery (i neaktivní) s počtem připojení a aktivních tagů.</summary>
        public List<DriverStats> GetAllDriversWithStats()
        {
            // The correlated subqueries count per driver, so a driver with no connections still
            // appears with 0 and 0; ConnectionCount includes inactive connections, while TagCount
            // counts only active tags.
            var list = new List<DriverStats>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(@"SELECT d.id, d.type_code, d.display_name, d.active,
                       (SELECT COUNT(*) FROM Connections c WHERE c.driver_id = d.id),
                       (SELECT COUNT(*) FROM Tags t JOIN Connections c ON c.id = t.connection_id WHERE c.driver_id = d.id AND t.active = 1)
                FROM Drivers d ORDER BY d.id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new DriverStats
                    {
                        Id = Int(r[0]), TypeCode = Str(r[1]), DisplayName = Str(r[2]), Active = Int(r[3]) == 1,
                        ConnectionCount = Int(r[4]), TagCount = Int(r[5])
                    });
            return list;
        }

        /// <summary>Aktivní připojení všech driverů (stavové tagy Connections.* v adresním prostoru).</summary>
        public List<ConnectionInfo> GetAllConnections()
        {
            // Only the connection's own active flag is checked, so connections of a disabled
            // driver type are still listed.
            var list = new List<ConnectionInfo>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(@"SELECT c.id, c.instance_name, c.host, c.port, c.poll_interval, c.active, d.type_code, d.display_name
                FROM Connections c JOIN Drivers d ON d.id = c.driver_id WHERE c.active = 1 ORDER BY c.id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new ConnectionInfo
                    {
                        Id = Int(r[0]), InstanceName = Str(r[1]) ?? "", Host = Str(r[2]) ?? "", Port = Int(r[3]),
                        PollIntervalMs = Int(r[4], 1000), Active = Int(r[5]) == 1, DriverTypeCode = Str(r[6]), DriverDisplayName = Str(r[7])
                    });
            return list;
        }

        /// <summary>Aktivní tagy s úplným item ID a vlastnostmi pro adresní prostor.</summary>
        public List<TagInfo> GetAllTagsWithDetails()
        {
            // The LEFT JOIN keeps tags whose driver row is missing, and ItemIdExpr then yields
            // ".PLC1.Temp" instead of "ModbusTcp.PLC1.Temp". The poll interval falls back from the
            // tag to its connection and then to 0.
            var list = new List<TagInfo>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(@"SELECT t.id, " + ItemIdExpr + @", t.tag_name, t.description, t.units, t.bool_text,
                       t.data_type, t.access_rights, t.initial_value, t.is_simulated, t.active, d.type_code, t.archive_enabled,
                       COALESCE(t.poll_interval, c.poll_interval, 0)
                FROM Tags t JOIN Connections c ON c.id = t.connection_id LEFT JOIN Drivers d ON d.id = c.driver_id
                WHERE t.active = 1 ORDER BY t.id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // Trimming and upper-casing make " rw" count as RW; RW and WO map to 3, and
                    // anything else, including NULL or "RO", maps to 1.
                    string rights = (Str(r[7]) ?? "").Trim().ToUpperInvariant();
                    list.Add(new TagInfo
                    {
                        Id = Int(r[0]), OpcItemId = Str(r[1]), TagName = Str(r[2]), Description = Str(r[3]), Units = Str(r[4]),
                        BoolText = Str(r[5]), DataType = Str(r[6]), AccessRights = rights == "RW" || rights == "WO" ? 3 : 1,
                        InitialValue = Str(r[8]), IsSimulated = Int(r[9]), Active = Int(r[10]), DriverName = Str(r[11]),
                        ArchiveEnabled = Int(r[12]), PollIntervalMs = Int(r[13])
                    });
                }
            return list;
        }

        /// <summary>
        /// Delegates to CountActiveTags, keeping this public name for its callers.
        /// </summary>
        public int GetActiveTagCount() => this.CountActiveTags();

        /// <summary>„typ.instance“ připojení (item ID tagu bez jména tagu), nebo null.</summary>
        public string ConnectionItemPrefix(int connectionId)
            => Str(Scalar(@"SELECT COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'')
                FROM Connections c LEFT JOIN Drivers d ON d.id = c.driver_id WHERE c.id = @id", ("@id", connectionId)));

        /// <summary>Zapíše jednotku tagu; vrací předchozí hodnotu ("" místo NULL), null = tag nenalezen.</summary>
        public string SetTagUnits(string itemId, string units) => SetTagText(itemId, "units", units);

        /// <summary>Zapíše texty ON/OFF („On|Off“); vrací předchozí hodnotu, null = tag nenalezen.</summary>
        public string SetTagBoolText(string itemId, string boolText) => SetTagText(itemId, "bool_text", boolText);

        /// <summary>
        /// The column name is concatenated into the SQL, so only the fixed names "units" and
        /// "bool_text" are passed in. A negative id from TagIdOf means the tag was not found and
        /// returns null. The read and the update run as separate statements, and a null value is
        /// stored as "".
        /// </summary>
        private string SetTagText(string itemId, string column, string value)
        {
            int id = this.TagIdOf(itemId);
            if (id < 0) return null;
            string old = Str(Scalar("SELECT " + column + " FROM Tags WHERE id = @id", ("@id", id))) ?? "";
            Execute("UPDATE Tags SET " + column + " = @v WHERE id = @id", ("@v", value ?? ""), ("@id", id));
            return old;
        }
    }
}
