using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DormeLor.Data.Sqlite;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Системные теги состояния SQLite-архива и вспомогательные проверки: размер БД, место на томе,
    /// время последней записи, число строк.
    /// </summary>
    public static class ArchiveStatusTags
    {
        public const string Running = "Server.ArchiveSqliteRunning";
        public const string Status  = "Server.ArchiveSqliteStatus";
        public const string Records = "Server.ArchiveSqliteRecords";
        public const string LastRecord = "Server.ArchiveSqliteLastRecord";
        public const string LastAgeSec = "Server.ArchiveSqliteLastRecordAgeSec";
        public const string Queue   = "Server.ArchiveSqliteQueue";
        public const string SizeMB  = "Server.ArchiveSqliteSizeMB";
        public const string DiskFreeMB  = "Server.ArchiveDiskFreeMB";
        public const string DiskFreePct = "Server.ArchiveDiskFreePct";

        /// <summary>Суммарный размер архивной БД (байт): файл + WAL-файл.</summary>
        public static long DbSizeBytes(string path)
        {
            long n = 0;
            try { if (File.Exists(path)) n += new FileInfo(path).Length; } catch { }
            try
            {
                // In WAL mode, recent writes sit in the "-wal" file beside the database, so the
                // main file alone understates the size. A part that cannot be read adds 0.
                var wal = path + "-wal";
                if (File.Exists(wal)) n += new FileInfo(wal).Length;
            }
            catch { }
            return n;
        }

        /// <summary>Свободное/полное место на томе, где лежит БД. false — том или его размер не определены.</summary>
        public static bool DiskSpace(string path, out long freeBytes, out long totalBytes)
        {
            freeBytes = 0; totalBytes = 0;
            try
            {
                var full = Path.GetFullPath(path);
                // Сравнение пути с корнями томов: без учёта регистра на Windows, с учётом — на остальных ОС.
                var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                DriveInfo? drive = null;
                int best = -1;
                foreach (var d in DriveInfo.GetDrives())
                {
                    string root;
                    try { if (!d.IsReady) continue; root = d.RootDirectory.FullName; }
                    catch { continue; }   // том пропал между перечислением и чтением — пропускаем, не роняем опрос
                    // выбирается самый длинный корень, под которым путь лежит на границе папки
                    if (IsUnder(full, root, cmp) && root.Length > best) { drive = d; best = root.Length; }
                }
                if (drive is null) return false;
                freeBytes  = drive.AvailableFreeSpace;
                totalBytes = drive.TotalSize;
                // A zero total is reported as unknown, so free/total is never used with a zero
                // total.
                return totalBytes > 0;
            }
            catch { return false; }
        }

        /// <summary>full лежит под root лишь на границе папки: "C:\data\0" под "C:" — да, под "C:\da" — нет.</summary>
        private static bool IsUnder(string full, string root, StringComparison cmp)
        {
            if (!full.StartsWith(root, cmp)) return false;
            if (full.Length == root.Length) return true;   // равно корню
            char last = root[root.Length - 1];
            if (last == '/' || last == '\\') return true;   // корень уже со слэшем ("/", "C:\")
            char sep = full[root.Length];
            return sep == '/' || sep == '\\';               // корень без слэша ("C:", "/home"): дальше разделитель
        }

        /// <summary>
        /// Время последней записи в архиве: MAX(ts) из таблицы, разобранный как UTC.
        /// Нет файла/таблицы/записей или нераспознанный формат => null.
        /// </summary>
        public static DateTime? LastRecordUtc(string path, string table)
        {
            if (!File.Exists(path)) return null;
            using var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;");
            conn.Open();
            // Checked first so that a file without the table yields null or 0 rather than a query
            // error.
            if (!TableExists(conn, table)) return null;
            // The name is double-quoted with inner quotes doubled, so it is always read as one
            // identifier.
            using var cmd = new SQLiteCommand($"SELECT MAX(ts) FROM \"{(table ?? "").Replace("\"", "\"\"")}\"", conn);
            var v = cmd.ExecuteScalar();
            if (v is null || v is DBNull) return null;
            // Only the exact format written for ts is accepted. AssumeUniversal with
            // AdjustToUniversal returns a Utc-kind value without shifting it.
            return DateTime.TryParseExact(v.ToString(), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt) ? dt : (DateTime?)null;
        }

        /// <summary>Число строк в архивной таблице (нет файла/таблицы => 0).</summary>
        public static long CountRecords(string path, string table)
        {
            if (!File.Exists(path)) return 0;
            using var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;");
            conn.Open();
            if (!TableExists(conn, table)) return 0;
            using var cmd = new SQLiteCommand($"SELECT COUNT(*) FROM \"{(table ?? "").Replace("\"", "\"\"")}\"", conn);
            var v = cmd.ExecuteScalar();
            return v is null || v is DBNull ? 0 : Convert.ToInt64(v);
        }

        private static bool TableExists(SQLiteConnection conn, string table)
        {
            using var cmd = new SQLiteCommand("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n", conn);
            cmd.Parameters.AddWithValue("@n", table);
            // No matching row gives a null scalar, which means the table does not exist.
            return cmd.ExecuteScalar() is not null;
        }

        /// <summary>Имя архивной таблицы — только безопасные буквы/цифры/_ (не инжектится).</summary>
        public static string SafeTable(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "ArchiveData";
            var t = raw.Trim();
            // Blank input, more than 64 characters, a leading digit, or any character besides
            // ASCII letters, digits and _ gives the default name.
            if (t.Length > 64 || char.IsDigit(t[0])) return "ArchiveData";
            return t.All(c => c == '_' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) ? t : "ArchiveData";
        }
    }
}
