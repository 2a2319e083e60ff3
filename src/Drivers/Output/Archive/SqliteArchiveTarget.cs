/*
 * Archive target backed by a local SQLite file. It never tunnels and creates the table during
 * Test. Timestamps are stored as fixed-width UTC text, so string comparison in indexes and in
 * Purge follows time order. Maintenance methods on the shared connection report the free space
 * inside the file and delete the oldest rows by id, then checkpoint the WAL.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;

using DormeLor.Data.Sqlite;
using DormeLor.Platform;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// SQLite cíl. Klíčový rozdíl proti ostatním: ts ukládáme jako TEXT ve formátu
    /// "yyyy-MM-dd HH:mm:ss.fff" v UTC, protože to je jediný časový tvar, se kterým SQLite řetězcové
    /// porovnání řadí správně (pro ostatní DB je DATETIME/TIMESTAMP typicky nativní).
    /// </summary>
    public sealed class SqliteArchiveTarget : RelationalArchiveTarget
    {
        public const string TsFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly string _path;
        public string FilePath => _path;

        public SqliteArchiveTarget(ArchiveTargetConfig cfg) : base(cfg)
        {
            // The path is resolved once at construction; a file that appears later in the other
            // location does not change it.
            _path = ResolvePath(cfg.FilePath);
        }

        /// <summary>
        /// Prázdná cesta znamená <c>archive.db</c>. Absolutní cesta se použije beze změny, relativní
        /// se vztahuje k datovému adresáři <see cref="AppPaths.DataDir"/>.
        /// <para>Pokud tam soubor není, ale existuje starší soubor vedle binárek
        /// (<c>&lt;BaseDirectory&gt;\archive.db</c>), použije se ten.</para></summary>
        public static string ResolvePath(string configured)
        {
            var raw = string.IsNullOrWhiteSpace(configured) ? "archive.db" : configured.Trim();
            if (Path.IsPathRooted(raw)) return raw;

            var dataPath = Path.Combine(AppPaths.DataDir, raw);
            var legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, raw);

            // Example: with "archive.db", if the data directory has no such file but one exists
            // beside the binaries, that older file is used; if neither exists, the data path is
            // used, and a new file will be created there.
            return !File.Exists(dataPath) && File.Exists(legacyPath) ? legacyPath : dataPath;
        }

        public override string Kind => "sqlite";
        public override string Description => $"SQLite {_path}";

        protected override bool SupportsTunnel => false;
        protected override bool CreateTableOnTest => true;

        protected override DbConnection CreateConnection()
        {
            var dir = Path.GetDirectoryName(_path);
            // A missing parent directory is created because opening a SQLite file creates the file
            // but not its folder.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // WAL journal mode keeps a separate log file beside the database; DeleteOldest
            // checkpoints it after deleting.
            return new SQLiteConnection($"Data Source={_path};Version=3;Journal Mode=WAL;Synchronous=Normal;");
        }

        protected override string CreateTableSql() => $@"
                CREATE TABLE IF NOT EXISTS {TableName} (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    tag_id      INTEGER NOT NULL,
                    opc_item_id TEXT    NOT NULL,
                    ts          TEXT    NOT NULL,
                    value_num   REAL,
                    value_text  TEXT,
                    quality     INTEGER
                );
                CREATE INDEX IF NOT EXISTS idx_{TableName}_item_ts ON {TableName}(opc_item_id, ts DESC);
                CREATE INDEX IF NOT EXISTS idx_{TableName}_ts ON {TableName}(ts DESC)";

        /// <summary>
        /// Called for both inserted samples and Purge's cutoff, so stored values and comparison
        /// values share one format.
        /// </summary>
        protected override object TimestampParam(DateTime utc) =>
            utc.ToString(TsFormat, CultureInfo.InvariantCulture);

        // ---------- údržba velikosti souboru ----------

        /// <summary>Volný prostor uvnitř DB (freelist_count × page_size).</summary>
        public long FreeBytesInside()
        {
            var conn = OpenConnection();
            var freelist = Scalar(conn, "PRAGMA freelist_count");
            var pageSize = Scalar(conn, "PRAGMA page_size");
            // Example: 250 free pages × 4096-byte pages = 1,024,000 bytes reusable without growing
            // the file.
            return freelist * pageSize;
        }

        /// <summary>Smaže nejstarší fraction * COUNT(*) (min. 1000) řádků podle id.</summary>
        public int DeleteOldest(double fraction)
        {
            var conn = OpenConnection();
            var total = Scalar(conn, $"SELECT COUNT(*) FROM {TableName}");
            // An empty table returns 0 before any delete.
            if (total <= 0) return 0;
            // Example: 50,000 rows with fraction 0.1 deletes 5,000 rows; 3,000 rows with 0.1 would
            // give 300, which is raised to 1,000. A fraction of 1 or more removes every row.
            var n = Math.Max(1000L, (long)(total * fraction));
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {TableName} WHERE id IN (SELECT id FROM {TableName} ORDER BY id LIMIT @n)";
            var p = cmd.CreateParameter();
            p.ParameterName = "@n";
            p.Value = n;
            cmd.Parameters.Add(p);
            var deleted = cmd.ExecuteNonQuery();
            // Freed pages stay inside the database for reuse. The TRUNCATE checkpoint copies the
            // log back into the database and resets the WAL file to zero length.
            using (var ck = conn.CreateCommand()) { ck.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)"; ck.ExecuteNonQuery(); }
            return deleted;
        }

        private static long Scalar(DbConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            var o = cmd.ExecuteScalar();
            // A null or DBNull result counts as zero.
            return o is null || o == DBNull.Value ? 0L : Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }
    }
}
