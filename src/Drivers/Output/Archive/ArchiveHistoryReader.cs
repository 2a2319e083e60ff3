/*
 * Reads the SQLite archive file of a target config through short-lived read-only connections. It
 * serves recent samples for charts, a full TSV export, the distinct tag list, the row count and
 * the file size. Each call resolves the file through SqliteArchiveTarget.ResolvePath and returns
 * an empty or zero result when the file does not exist. Filter values are passed as command
 * parameters, while the table name is placed into the SQL text only after SanitizeTable. Time
 * bounds are bound as text in the "yyyy-MM-dd HH:mm:ss.fff" form, which orders lexically the same
 * way it orders in time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using DormeLor.Data.Sqlite;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Чтение SQLite-архива (история, отчёты, экспорт) через отдельное короткое read-only подключение.
    /// Резолв пути — SqliteArchiveTarget.ResolvePath.
    /// </summary>
    public static class ArchiveHistoryReader
    {
        /// <summary>
        /// Read replaces a limit of 0 or below with this value, and lowers anything above MaxLimit
        /// to 50000.
        /// </summary>
        public const int DefaultLimit = 1000;
        public const int MaxLimit     = 50000;

        /// <summary>Последние записи (ts DESC, ограничено limit): [{ tagId, opcItemId, ts, value, text, quality }]. Нет файла => пустой список.</summary>
        public static List<Dictionary<string, object?>> Read(ArchiveTargetConfig cfg, string? opcItemId, DateTime? fromUtc, DateTime? toUtc, int limit, IList<string>? onlyNames = null)
        {
            var list = new List<Dictionary<string, object?>>();
            // A null config yields an empty list rather than an exception.
            if (cfg is null) return list;
            // Явный, но пустой список имён — запрос не выполняем.
            if (onlyNames is not null && onlyNames.Count == 0) return list;
            // A missing file means nothing has been archived yet, so the result is empty, not an
            // error.
            var path = SqliteArchiveTarget.ResolvePath(cfg.FilePath);
            if (!File.Exists(path)) return list;
            // The table name goes into the SQL text, so it is reduced to a plain identifier first.
            var t = SanitizeTable(cfg.Table);
            if (limit <= 0) limit = DefaultLimit;
            if (limit > MaxLimit) limit = MaxLimit;

            // All filters are optional and joined with AND; with none, the query covers the whole
            // table.
            var where = new List<string>();
            if (!string.IsNullOrWhiteSpace(opcItemId)) where.Add("opc_item_id = @item");
            if (fromUtc.HasValue) where.Add("ts >= @from");
            if (toUtc.HasValue)   where.Add("ts <= @to");
            // One placeholder per name; three names give "opc_item_id IN (@n0,@n1,@n2)". Combined
            // with @item, both conditions must hold.
            if (onlyNames is not null) where.Add("opc_item_id IN (" + string.Join(",", Enumerable.Range(0, onlyNames.Count).Select(i => "@n" + i)) + ")");

            // Descending order plus LIMIT keeps only the newest rows within the filter.
            var sql = $"SELECT tag_id, opc_item_id, ts, value_num, value_text, quality FROM {t}" +
                      (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY ts DESC LIMIT @lim";
            // Read Only keeps this connection from writing to the file the archive writer uses.
            using (var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;"))
            {
                conn.Open();
                using var cmd = new SQLiteCommand(sql, conn);
                if (!string.IsNullOrWhiteSpace(opcItemId)) cmd.Parameters.AddWithValue("@item", opcItemId);
                if (fromUtc.HasValue) cmd.Parameters.AddWithValue("@from", Ts(fromUtc.Value));
                if (toUtc.HasValue)   cmd.Parameters.AddWithValue("@to",   Ts(toUtc.Value));
                cmd.Parameters.AddWithValue("@lim", limit);
                // Parameter names are built with the same index as the placeholders, so name i
                // binds to @ni.
                if (onlyNames is not null) for (int i = 0; i < onlyNames.Count; i++) cmd.Parameters.AddWithValue("@n" + i, onlyNames[i]);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Database NULLs map to 0 for tagId and quality, null for value and "" for
                    // text.
                    list.Add(new Dictionary<string, object?>
                    {
                        ["tagId"]     = rd["tag_id"]     is DBNull ? 0 : Convert.ToInt32(rd["tag_id"]),
                        ["opcItemId"] = rd["opc_item_id"]?.ToString() ?? "",
                        ["ts"]        = rd["ts"]         ?.ToString() ?? "",
                        ["value"]     = rd["value_num"]  is DBNull ? null : Convert.ToDouble(rd["value_num"]),
                        ["text"]      = rd["value_text"] is DBNull ? "" : rd["value_text"]?.ToString(),
                        ["quality"]   = rd["quality"]    is DBNull ? 0 : Convert.ToInt32(rd["quality"])
                    });
                }
            }
            // Turns the newest-first window into oldest-first, so a limit of 1000 gives the latest
            // 1000 samples in time order.
            list.Reverse();   // в хронологическом порядке для графика
            return list;
        }

        /// <summary>Экспорт TSV (строки ts, tag, value, text, quality), все совпадения фильтра; возвращает число строк.</summary>
        public static long Export(ArchiveTargetConfig cfg, string? opcItemId, DateTime? fromUtc, DateTime? toUtc, TextWriter w)
        {
            // Unlike Read there is no limit; every matching row is streamed to the writer, and the
            // return value counts the lines written.
            if (cfg is null) return 0;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var path = SqliteArchiveTarget.ResolvePath(cfg.FilePath);
            if (!File.Exists(path)) return 0;
            var where = new List<string>();
            if (!string.IsNullOrWhiteSpace(opcItemId)) where.Add("opc_item_id = @item");
            if (fromUtc.HasValue) where.Add("ts >= @from");
            if (toUtc.HasValue)   where.Add("ts <= @to");
            // Rows are sorted by time, then by tag, so samples sharing a timestamp appear in a
            // stable order.
            var sql = $"SELECT ts, opc_item_id, value_num, value_text, quality FROM {SanitizeTable(cfg.Table)}" +
                      (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY ts, opc_item_id";
            long n = 0;
            using (var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;"))
            {
                conn.Open();
                using var cmd = new SQLiteCommand(sql, conn);
                if (!string.IsNullOrWhiteSpace(opcItemId)) cmd.Parameters.AddWithValue("@item", opcItemId);
                if (fromUtc.HasValue) cmd.Parameters.AddWithValue("@from", Ts(fromUtc.Value));
                if (toUtc.HasValue)   cmd.Parameters.AddWithValue("@to",   Ts(toUtc.Value));
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Clean keeps each record on one TSV line by turning tabs and line breaks
                    // inside values into spaces.
                    w.Write(Clean(rd["ts"]?.ToString()));         w.Write('\t');
                    w.Write(Clean(rd["opc_item_id"]?.ToString())); w.Write('\t');
                    // "R" with invariant culture writes a round-trippable number with a dot
                    // decimal separator; a NULL value leaves the field empty.
                    if (rd["value_num"] is not DBNull) w.Write(Convert.ToDouble(rd["value_num"]).ToString("R", inv));
                    w.Write('\t');
                    if (rd["value_text"] is not DBNull) w.Write(Clean(rd["value_text"]?.ToString()));
                    w.Write('\t');
                    w.Write(rd["quality"] is DBNull ? "" : Convert.ToInt32(rd["quality"]).ToString(inv));
                    // Lines always end in a bare '\n', whatever the platform.
                    w.Write('\n');
                    n++;
                }
            }
            return n;
        }

        private static string Clean(string? s) => string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>Уникальные имена тегов архива (для фильтра GUI).</summary>
        public static List<string> Tags(ArchiveTargetConfig cfg)
        {
            // Returns the distinct tag names sorted, skipping NULLs; a missing file gives an empty
            // list.
            var list = new List<string>();
            if (cfg is null) return list;
            var path = SqliteArchiveTarget.ResolvePath(cfg.FilePath);
            if (!File.Exists(path)) return list;
            using var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;");
            conn.Open();
            using var cmd = new SQLiteCommand($"SELECT DISTINCT opc_item_id FROM {SanitizeTable(cfg.Table)} ORDER BY opc_item_id", conn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) if (rd[0] is not DBNull) list.Add(rd[0].ToString()!);
            return list;
        }

        /// <summary>
        /// Total rows in the table; 0 for a null config or a missing file.
        /// </summary>
        public static long Count(ArchiveTargetConfig cfg)
        {
            if (cfg is null) return 0;
            var path = SqliteArchiveTarget.ResolvePath(cfg.FilePath);
            if (!File.Exists(path)) return 0;
            using var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;");
            conn.Open();
            using var cmd = new SQLiteCommand($"SELECT COUNT(*) FROM {SanitizeTable(cfg.Table)}", conn);
            var v = cmd.ExecuteScalar();
            return v is null || v is DBNull ? 0 : Convert.ToInt64(v);
        }

        /// <summary>
        /// Length of the main database file only; any I/O error is reported as 0.
        /// </summary>
        public static long FileSize(ArchiveTargetConfig cfg)
        {
            if (cfg is null) return 0;
            var path = SqliteArchiveTarget.ResolvePath(cfg.FilePath);
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
        }

        /// <summary>
        /// Same text form as the archived ts column is compared in, with millisecond precision.
        /// </summary>
        private static string Ts(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        /// <summary>Имя таблицы — только буквы/цифры/_, иначе таблица по умолчанию (имя подставляется в SQL-строку).</summary>
        private static string SanitizeTable(string? raw)
        {
            // Blank or null names fall back to DefaultTable.
            if (string.IsNullOrWhiteSpace(raw)) return ArchiveConfig.DefaultTable;
            var t = raw.Trim();
            // Names longer than 64 characters also fall back.
            if (t.Length > 64) return ArchiveConfig.DefaultTable;
            // Any character other than an ASCII letter, digit or underscore rejects the whole
            // name. For example, "Archive Data" becomes DefaultTable, while a padded " data_1 " is
            // trimmed to "data_1" and kept.
            foreach (char c in t)
                if (!(c == '_' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')))
                    return ArchiveConfig.DefaultTable;
            return char.IsDigit(t[0]) ? ArchiveConfig.DefaultTable : t;   // ведущая цифра — недопустимый SQL-идентификатор
        }
    }
}
