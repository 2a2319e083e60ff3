/*
 * Loads and saves the archive pipeline settings, plus one target entry per supported backend kind,
 * as flat string keys in the system settings of ConfigDatabase. It also builds archive target
 * objects from those entries. Load walks Kinds in a fixed order and reads keys of the form
 * archive.<kind>.<field> and archive.<kind>.ssh.<field>. It clamps numbers into ranges and falls
 * back to defaults when text is missing or unparsable. Save writes the same keys back with
 * invariant-culture numbers. Kinds, DefaultPortFor and the CreateTarget switch all use the same
 * lowercase kind names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DormeLor.Config;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Единый конфиг архивации: общие параметры пайплайна + цели (SQLite | MS SQL | MySQL | PostgreSQL | InfluxDB),
    /// каждая отдельно вкл/выкл. Хранится в системных настройках ConfigDatabase.
    /// </summary>
    public sealed class ArchiveConfig
    {
        /// <summary>
        /// Fallback table name used by Load and Save, and by ArchiveHistoryReader when it rejects a
        /// configured name.
        /// </summary>
        public const string DefaultTable       = "ArchiveData";
        public const string DefaultMeasurement = "industry";
        public const string DefaultSqliteFile  = "archive.db";
        public const string DefaultInfluxUrl   = "";
        /// <summary>
        /// Load clamps the stored interval to MinIntervalSec..86400, so a stored "0" becomes 1 and
        /// a missing key becomes 10.
        /// </summary>
        public const int    DefaultIntervalSec = 10;
        public const int    MinIntervalSec     = 1;
        /// <summary>
        /// Load clamps this to 1..10000.
        /// </summary>
        public const int    DefaultBatchSize   = 500;
        /// <summary>
        /// Load clamps this to 1..3600.
        /// </summary>
        public const int    DefaultFlushSec    = 5;
        /// <summary>
        /// Load clamps this to 1000..5000000; for example a stored "500" is read as 1000.
        /// </summary>
        public const int    DefaultQueueLimit  = 200000;

        /// <summary>
        /// Master switch; Load treats only "true" in any case or "1" as on.
        /// </summary>
        public bool   Enabled      { get; set; }
        /// <summary>Период записи (с).</summary>
        public int    IntervalSec  { get; set; } = DefaultIntervalSec;
        public int    BatchSize    { get; set; } = DefaultBatchSize;
        public int    FlushSec     { get; set; } = DefaultFlushSec;
        public int    QueueLimit   { get; set; } = DefaultQueueLimit;
        /// <summary>Ротация: хранить N дней (0 = неограниченно).</summary>
        public int    RetentionDays { get; set; } = 0;

        /// <summary>
        /// Load fills one entry per Kinds item, in that order. Save skips null entries and blank
        /// kinds; two entries of the same kind write to the same keys, and the later one is written
        /// last.
        /// </summary>
        public List<ArchiveTargetConfig> Targets { get; set; } = new();

        /// <summary>
        /// Load creates targets only for these names; Save would still write a target whose Kind is
        /// not listed, but Load would never read it back.
        /// </summary>
        public static readonly string[] Kinds = { "sqlite", "mssql", "mysql", "postgres", "influx" };

        /// <summary>
        /// Returns the first target whose Kind matches ignoring case, or null when none matches.
        /// </summary>
        public ArchiveTargetConfig? GetTarget(string kind)
        {
            foreach (var t in Targets)
                if (string.Equals(t.Kind, kind, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>
        /// A null kind is treated as empty; sqlite, influx and unknown kinds get 0. Load uses this
        /// when a target has no stored port.
        /// </summary>
        public static int DefaultPortFor(string kind) => (kind ?? "").ToLowerInvariant() switch
        {
            "mssql"    => 1433,
            "mysql"    => 3306,
            "postgres" => 5432,
            _          => 0
        };

        // ---- settings store ----

        public static ArchiveConfig Load(ConfigDatabase? db)
        {
            // With no database the result keeps the property defaults and an empty Targets list,
            // so GetTarget returns null for every kind.
            var c = new ArchiveConfig();
            if (db is null) return c;
            c.Enabled      = Bool(db.GetSystemSetting("archive.enabled", "false"));
            // A null default means a missing key reaches Int as null and yields
            // DefaultIntervalSec.
            c.IntervalSec  = Int(db.GetSystemSetting("archive.intervalSec", null),  DefaultIntervalSec, MinIntervalSec, 86400);
            c.BatchSize    = Int(db.GetSystemSetting("archive.batchSize",   null),  DefaultBatchSize, 1, 10000);
            c.FlushSec     = Int(db.GetSystemSetting("archive.flushSec",    null),  DefaultFlushSec, 1, 3600);
            c.QueueLimit   = Int(db.GetSystemSetting("archive.queueLimit",  null),  DefaultQueueLimit, 1000, 5000000);
            // Default 0 (unlimited) with an upper bound of 36500 days.
            c.RetentionDays = Int(db.GetSystemSetting("archive.retentionDays", null), 0, 0, 36500);

            foreach (var kind in Kinds)
            {
                // For example "archive.mysql.", so the port key is "archive.mysql.port"; if it is
                // missing the port is 3306, and a stored "70000" becomes 65535.
                var p = "archive." + kind + ".";
                var t = new ArchiveTargetConfig
                {
                    Kind = kind,
                    Enabled          = Bool(db.GetSystemSetting(p + "enabled", "false")),
                    Host             = db.GetSystemSetting(p + "host", "") ?? "",
                    Port             = Int(db.GetSystemSetting(p + "port", null), DefaultPortFor(kind), 0, 65535),
                    Database         = db.GetSystemSetting(p + "database", "") ?? "",
                    User             = db.GetSystemSetting(p + "user", "") ?? "",
                    Password         = db.GetSystemSetting(p + "password", "") ?? "",
                    Table            = db.GetSystemSetting(p + "table", ArchiveConfig.DefaultTable) ?? ArchiveConfig.DefaultTable,
                    ConnectionString = db.GetSystemSetting(p + "connectionString", "") ?? "",
                    FilePath         = db.GetSystemSetting(p + "filePath", kind == "sqlite" ? ArchiveConfig.DefaultSqliteFile : "")  ?? "",
                    Url              = db.GetSystemSetting(p + "url",    kind == "influx" ? ArchiveConfig.DefaultInfluxUrl : "") ?? "",
                    Org              = db.GetSystemSetting(p + "org", "") ?? "",
                    Bucket           = db.GetSystemSetting(p + "bucket", "") ?? "",
                    Token            = db.GetSystemSetting(p + "token", "") ?? "",
                    Measurement      = db.GetSystemSetting(p + "measurement", ArchiveConfig.DefaultMeasurement) ?? ArchiveConfig.DefaultMeasurement,
                    Ssh              = LoadSsh(db, p)
                };
                // Each target is rebuilt from the store, so targets are fresh objects on every
                // Load.
                c.Targets.Add(t);
            }
            return c;
        }

        /// <summary>
        /// Writes every pipeline key and every field of every target, including empty strings, so a
        /// later Load finds explicit values rather than defaults.
        /// </summary>
        public void Save(ConfigDatabase? db)
        {
            // A null database makes Save a no-op.
            if (db is null) return;
            // Numbers are written in invariant form so that Int, which parses with
            // InvariantCulture, reads them back unchanged.
            var inv = CultureInfo.InvariantCulture;
            const string m = "Archive";
            db.SetSystemSetting("archive.enabled",      Enabled ? "true" : "false", m);
            db.SetSystemSetting("archive.intervalSec",  IntervalSec.ToString(inv), m);
            db.SetSystemSetting("archive.batchSize",    BatchSize.ToString(inv), m);
            db.SetSystemSetting("archive.flushSec",     FlushSec.ToString(inv), m);
            db.SetSystemSetting("archive.queueLimit",   QueueLimit.ToString(inv), m);
            db.SetSystemSetting("archive.retentionDays", RetentionDays.ToString(inv), m);
            foreach (var t in Targets)
            {
                // Null entries and blank kinds are skipped because they have no key prefix.
                if (t is null || string.IsNullOrWhiteSpace(t.Kind)) continue;
                // The kind is lowercased so the keys match the lowercase names Load reads from
                // Kinds.
                var p = "archive." + t.Kind.ToLowerInvariant() + ".";
                db.SetSystemSetting(p + "enabled",          t.Enabled ? "true" : "false", m);
                db.SetSystemSetting(p + "host",             t.Host ?? "", m);
                db.SetSystemSetting(p + "port",             t.Port.ToString(inv), m);
                db.SetSystemSetting(p + "database",         t.Database ?? "", m);
                db.SetSystemSetting(p + "user",             t.User ?? "", m);
                db.SetSystemSetting(p + "password",         t.Password ?? "", m);
                // A blank table is stored as DefaultTable, keeping the stored value usable as an
                // SQL table name.
                db.SetSystemSetting(p + "table",            string.IsNullOrWhiteSpace(t.Table) ? ArchiveConfig.DefaultTable : t.Table, m);
                db.SetSystemSetting(p + "connectionString", t.ConnectionString ?? "", m);
                db.SetSystemSetting(p + "filePath",         t.FilePath ?? "", m);
                db.SetSystemSetting(p + "url",              t.Url ?? "", m);
                db.SetSystemSetting(p + "org",              t.Org ?? "", m);
                db.SetSystemSetting(p + "bucket",           t.Bucket ?? "", m);
                db.SetSystemSetting(p + "token",            t.Token ?? "", m);
                db.SetSystemSetting(p + "measurement",      string.IsNullOrWhiteSpace(t.Measurement) ? ArchiveConfig.DefaultMeasurement : t.Measurement, m);
                // Ssh may be null here; SaveSsh then stores default tunnel values.
                SaveSsh(db, p, t.Ssh);
            }
        }

        /// <summary>
        /// Reads the tunnel settings under "&lt;prefix&gt;ssh.". The port falls back to
        /// SshTunnelConfig.DefaultPort and is clamped to 1..65535, and the auth mode falls back to
        /// "password".
        /// </summary>
        private static SshTunnelConfig LoadSsh(ConfigDatabase db, string prefix) => new()
        {
            Enabled            = Bool(db.GetSystemSetting(prefix + "ssh.enabled", "false")),
            Host               = db.GetSystemSetting(prefix + "ssh.host", "") ?? "",
            Port               = Int(db.GetSystemSetting(prefix + "ssh.port", null), SshTunnelConfig.DefaultPort, 1, 65535),
            User               = db.GetSystemSetting(prefix + "ssh.user", "") ?? "",
            Auth               = db.GetSystemSetting(prefix + "ssh.auth", "password") ?? "password",
            Password           = db.GetSystemSetting(prefix + "ssh.password", "") ?? "",
            KeyFile            = db.GetSystemSetting(prefix + "ssh.keyFile", "") ?? "",
            KeyData            = db.GetSystemSetting(prefix + "ssh.keyData", "") ?? "",
            KeyPassphrase      = db.GetSystemSetting(prefix + "ssh.keyPassphrase", "") ?? "",
            HostKeyFingerprint = db.GetSystemSetting(prefix + "ssh.hostKey", "") ?? ""
        };

        private static void SaveSsh(ConfigDatabase db, string prefix, SshTunnelConfig? s)
        {
            var p = prefix + "ssh.";
            // A missing tunnel config is written as a default one, so all ssh keys still exist
            // after Save.
            s ??= new SshTunnelConfig();
            var inv = CultureInfo.InvariantCulture;
            const string m = "Archive";
            db.SetSystemSetting(p + "enabled",       s.Enabled ? "true" : "false", m);
            db.SetSystemSetting(p + "host",          s.Host ?? "", m);
            // A non-positive port is stored as DefaultPort rather than 0, which Load would
            // otherwise clamp to 1.
            db.SetSystemSetting(p + "port",          (s.Port > 0 ? s.Port : SshTunnelConfig.DefaultPort).ToString(inv), m);
            db.SetSystemSetting(p + "user",          s.User ?? "", m);
            // The auth key is derived from UsesKey, so only "key" or "password" is ever stored,
            // whatever text Auth holds.
            db.SetSystemSetting(p + "auth",          s.UsesKey ? "key" : "password", m);
            db.SetSystemSetting(p + "password",      s.Password ?? "", m);
            db.SetSystemSetting(p + "keyFile",       s.KeyFile ?? "", m);
            db.SetSystemSetting(p + "keyData",       s.KeyData ?? "", m);
            db.SetSystemSetting(p + "keyPassphrase", s.KeyPassphrase ?? "", m);
            db.SetSystemSetting(p + "hostKey",       s.HostKeyFingerprint ?? "", m);
        }

        // ---- фабрика целей ----

        /// <summary>Создать цель по конфигу; нет конфига или неизвестный kind => null.</summary>
        public static IArchiveTarget? CreateTarget(ArchiveTargetConfig t) => t is null ? null : ((t.Kind ?? "").ToLowerInvariant()) switch
        {
            "sqlite"   => new SqliteArchiveTarget(t),
            "mssql"    => new SqlServerArchiveTarget(t),
            "mysql"    => new MySqlArchiveTarget(t),
            "postgres" => new PostgresArchiveTarget(t),
            "influx"   => new InfluxArchiveTarget(t),
            _          => null
        };

        /// <summary>
        /// Trims before comparing: "TRUE" and " 1 " are true, while "yes", "0", empty and null are
        /// false.
        /// </summary>
        private static bool Bool(string? s)
        {
            var t = (s ?? "").Trim();
            return string.Equals(t, "true", StringComparison.OrdinalIgnoreCase) || t == "1";
        }
        /// <summary>
        /// Returns def for null, blank or non-integer text, and otherwise clamps. For example,
        /// Int("abc", 10, 1, 86400) gives 10, Int("0", 10, 1, 86400) gives 1, and Int(" 20 ", 10,
        /// 1, 86400) gives 20.
        /// </summary>
        private static int Int(string? s, int def, int min, int max)
        {
            if (string.IsNullOrWhiteSpace(s) || !int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return def;
            return v < min ? min : (v > max ? max : v);
        }
    }
}
