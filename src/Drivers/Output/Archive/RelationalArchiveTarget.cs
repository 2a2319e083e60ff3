/*
 * Stores archive samples in one relational table through ADO.NET, while subclasses supply the
 * connection object and the table-creation SQL. Open() brings up the optional SSH tunnel first,
 * because the connection string depends on the tunnel's local port. It then keeps one shared
 * connection, which it rebuilds whenever that port changes, and reruns the table script on every
 * new connection. Write and Purge reuse the shared connection. Test and CreateTable open a
 * separate short-lived connection and report the outcome as text instead of throwing.
 * CreateTableScript renders the same table SQL, plus optional subclass hooks, as a script a
 * database administrator can run by hand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using DormeLor.Platform;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Společný základ pro cíle, které data ukládají do relační databáze.
    ///
    /// Schéma tabulky je jednotné napříč enginy:
    ///     id          INTEGER PRIMARY KEY IDENTITY/AUTOINCREMENT
    ///     tag_id      INT
    ///     opc_item_id TEXT    -- úplný název položky
    ///     ts          DATETIME UTC
    ///     value_num   DOUBLE  -- u číselných položek
    ///     value_text  TEXT    -- u textových položek
    ///     quality     INT
    ///
    /// Provider-specifické části implementuje potomek: CreateConnection() a CreateTableSql().
    /// </summary>
    public abstract class RelationalArchiveTarget : IArchiveTarget, IDisposable
    {
        protected readonly ArchiveTargetConfig Cfg;
        /// <summary>
        /// Sanitized once in the constructor; it is the only identifier interpolated into SQL text,
        /// which is why it is limited to letters, digits and underscore.
        /// </summary>
        protected string TableName { get; }
        private DbConnection? _conn;
        private SshTunnel? _tunnel;
        /// <summary>
        /// A value of -1 means no live connection. Open compares this port with EffectivePort, so a
        /// tunnel that comes back on a different local port forces a reconnect.
        /// </summary>
        private int _connPort = -1;   // port, se kterým je _conn navázáno (pro detekci zvednutí tunelu)

        protected RelationalArchiveTarget(ArchiveTargetConfig cfg)
        {
            Cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // The whole configured name is replaced by "ArchiveData" when it is blank, starts with
            // a digit or contains any character outside [A-Za-z0-9_]; characters are never
            // filtered individually.
            TableName = SanitizeIdentifier(cfg.Table, "ArchiveData");
        }

        public abstract string Kind { get; }
        public abstract string Description { get; }

        protected abstract DbConnection CreateConnection();
        protected abstract string CreateTableSql();

        /// <summary>
        /// Hodnota parametru pro sloupec ts. Potomek ji může převést do jiného tvaru (např. text).
        /// </summary>
        protected virtual object TimestampParam(DateTime utc) => utc;

        /// <summary><c>true</c> u cílů, které jdou připojit přes SSH (ne tedy u SQLite).</summary>
        protected virtual bool SupportsTunnel => true;

        /// <summary>Má se tenhle cíl držet přes SSH tunel?</summary>
        private bool Tunneled => SupportsTunnel && Cfg.UsesSsh;

        /// <summary>Host se stanoveným tunelem je <c>127.0.0.1</c>, jinak z nastavení cíle.</summary>
        protected string EffectiveHost => _tunnel is { IsOpen: true } ? "127.0.0.1" : (Cfg.Host ?? "");
        /// <summary>
        /// A configured port of zero passes through unchanged, and each subclass decides what to do
        /// with it; the SQL Server target then leaves the port out of the data source.
        /// </summary>
        protected int EffectivePort => _tunnel is { IsOpen: true } ? _tunnel.LocalPort : Cfg.Port;
        protected string SshSuffix => Tunneled ? $" přes SSH {Cfg.Ssh!.User}@{Cfg.Ssh.Host}:{Cfg.Ssh.Port}" : "";

        /// <summary>Stav SSH tunelu pro zobrazení; prázdný, pokud cíl tunel nepoužívá.</summary>
        public string TunnelStatus
        {
            get
            {
                // Empty for targets that cannot tunnel or have SSH turned off, so the UI can
                // display this value unconditionally.
                if (!Tunneled) return "";
                if (_tunnel is { IsOpen: true })
                    return string.Format(CultureInfo.InvariantCulture, "SSH {0} (127.0.0.1:{1})", _tunnel.Description, _tunnel.LocalPort);
                return $"SSH {Cfg.Ssh!.User}@{Cfg.Ssh.Host}:{Cfg.Ssh.Port} – nepřipojeno";
            }
        }

        /// <summary>
        /// Vlastní připojovací řetězec z nastavení cíle. Tokeny <c>{tunnelHost}</c> a <c>{tunnelPort}</c>
        /// se nahradí za aktuální host a port – při tunelu tedy za 127.0.0.1:&lt;lokální port&gt;.
        /// </summary>
        protected string ResolvedConnectionString
        {
            get
            {
                var cs = Cfg.ConnectionString ?? "";
                // An empty configured string stays empty; subclasses check Cfg.ConnectionString
                // themselves before choosing it over their own builder.
                if (cs.Length == 0) return cs;
                return cs
                    .Replace("{tunnelHost}", EffectiveHost)
                    .Replace("{tunnelPort}", EffectivePort.ToString(CultureInfo.InvariantCulture));
            }
        }

        private void EnsureTunnel()
        {
            // When SSH is switched off, any existing tunnel is disposed so that EffectiveHost and
            // EffectivePort fall back to the configured values.
            if (!Tunneled)
            {
                CloseTunnel();
                return;
            }

            // The tunnel object is created only once and then reused; its remote endpoint is the
            // database host, using the kind's default port when Cfg.Port is not positive.
            _tunnel ??= new SshTunnel(Cfg.Ssh!, Cfg.Host,
                Cfg.Port > 0 ? Cfg.Port : ArchiveConfig.DefaultPortFor(Kind));
            _tunnel.Open();
        }

        public void Open()
        {
            // Must run before the port comparison and CreateConnection, since both read
            // EffectivePort, and that value changes once the tunnel is open.
            EnsureTunnel();

            // Spojení už je navázané ke stejnému portu – nenavazuje se znovu.
            if (_conn is { State: ConnectionState.Open } && _connPort == EffectivePort)
                return;

            // Reached when there is no connection, when the connection is not open, or when the
            // port has changed; the old connection is disposed and _connPort is reset before a new
            // one is made.
            Close();
            _conn = CreateConnection();
            _conn.Open();
            // Set only after Open succeeds, so a failed open leaves the port at -1 and the next
            // call tries again.
            _connPort = EffectivePort;
            // The table script runs on every fresh connection, so it must stay safe to repeat;
            // both subclass scripts guard each statement with an existence check.
            EnsureTable(_conn);
        }

        /// <summary>Spojení navázané k cíli – u cílů navázaných přes SSH se tunel postará sám.</summary>
        protected DbConnection OpenConnection()
        {
            // Open returns early when the connection is already live on the same port, so repeated
            // calls cost only the tunnel check.
            Open();
            return _conn!;
        }

        /// <summary>
        /// Provede <c>CreateTableSql()</c> po jednotlivých příkazech (oddělených ';'), protože
        /// ne každý provider zvládne několik příkazů v jednom volání.
        /// </summary>
        private void EnsureTable(DbConnection conn)
        {
            // Each piece between semicolons runs as its own command, in the order it appears in
            // the script.
            foreach (var statement in SplitBatch(CreateTableSql()))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = statement;
                cmd.ExecuteNonQuery();
            }
        }

        public void Write(IList<ArchiveSample> batch)
        {
            // A null or empty batch returns before any tunnel or connection is opened.
            if (batch == null || batch.Count == 0) return;
            Open();
            // All rows go into one transaction. If any insert throws, Commit is never reached, and
            // disposing the uncommitted transaction rolls back the rows already sent.
            using var tx = _conn!.BeginTransaction();
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            // Only the sanitized table name is spliced into the text; every sample value travels
            // as a parameter.
            cmd.CommandText = $"INSERT INTO {TableName} (tag_id, opc_item_id, ts, value_num, value_text, quality) VALUES (@tag, @item, @ts, @num, @txt, @q)";
            // The six parameters are created once, and only their values change per row, so one
            // command object serves the whole batch.
            var pTag  = AddParam(cmd, "@tag",  DbType.Int32);
            var pItem = AddParam(cmd, "@item", DbType.String);
            var pTs   = AddParam(cmd, "@ts",   DbType.Object);
            var pNum  = AddParam(cmd, "@num",  DbType.Double);
            var pTxt  = AddParam(cmd, "@txt",  DbType.String);
            var pQ    = AddParam(cmd, "@q",    DbType.Int32);

            foreach (var s in batch)
            {
                pTag.Value  = s.TagId;
                // Null item ids, null text values and missing numeric values are sent as DBNull,
                // so the row stores SQL NULL.
                pItem.Value = (object?)s.OpcItemId ?? DBNull.Value;
                // The subclass decides the form of the timestamp: SQLite sends formatted text,
                // while the other targets send the DateTime itself.
                pTs.Value   = TimestampParam(s.TimestampUtc);
                pNum.Value  = s.NumericValue.HasValue ? (object)s.NumericValue.Value : DBNull.Value;
                pTxt.Value  = (object?)s.TextValue ?? DBNull.Value;
                pQ.Value    = s.Quality;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <remarks>
        /// U <see cref="DbType.Object"/> se typ parametru nenastavuje a provider ho odvodí z hodnoty
        /// (časová značka je podle cíle DateTime nebo text).
        /// </remarks>
        private static DbParameter AddParam(DbCommand cmd, string name, DbType type)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // Leaving DbType unset for the timestamp lets the provider infer the type from
            // whichever value TimestampParam returns.
            if (type != DbType.Object) p.DbType = type;
            cmd.Parameters.Add(p);
            return p;
        }

        /// <summary>
        /// Never throws. It returns true whenever the connection opens, even if the table is
        /// missing, and puts the status text in error on success as well as on failure.
        /// </summary>
        public bool Test(out string error)
        {
            error = null;
            DbConnection probe = null;
            try
            {
                EnsureTunnel();     // nejdřív otevři tunel, podle toho se sestaví řetězec
                probe = CreateConnection();
                probe.Open();       // ověřuje cestu, uživatele i heslo
                // Only targets that override CreateTableOnTest create the table here; the rest
                // only probe it, so a test does not need CREATE rights.
                if (CreateTableOnTest) EnsureTable(probe);
                var tunnel = Tunneled ? " (přes SSH tunel, lokální port " + EffectivePort + ")" : "";
                // A null count means the SELECT failed. This is reported as a missing table or
                // missing permission, but the test still counts as passed.
                var rows = CountRows(probe);
                error = rows is not null
                    ? $"OK – tabulka {TableName}, záznamů: {rows.Value}{tunnel}"
                    : $"Připojeno{tunnel}, ale tabulka {TableName} zatím neexistuje (nebo k ní účet nemá "
                      + "právo SELECT). Klikněte „Vytvořit tabulku“ – bez práv k tomu se zobrazí SQL skript "
                      + "pro správce databáze.";
                return true;
            }
            catch (Exception ex)
            {
                error = Flatten(ex);
                return false;
            }
            finally
            {
                // Errors while disposing are swallowed so they cannot replace the result already
                // chosen. The tunnel stays open after the test.
                try { probe?.Dispose(); } catch { }
            }
        }

        /// <summary>Počet řádků tabulky, nebo <c>null</c>, když dotaz selže (např. tabulka neexistuje).</summary>
        private long? CountRows(DbConnection conn)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM {TableName}";
                var c = cmd.ExecuteScalar();
                // A null or DBNull scalar counts as zero rows. Any exception, including a missing
                // table, yields null rather than propagating.
                return c is null || c == DBNull.Value ? 0L : Convert.ToInt64(c, CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// Založení tabulky na dotaz z GUI. <c>CreateTableSql</c> je idempotentní (ve všech cílech
        /// je tam IF NOT EXISTS / IF OBJECT_ID ... IS NULL), takže to je bezpečné.
        /// </summary>
        public bool CreateTable(out string message)
        {
            DbConnection conn = null;
            try
            {
                EnsureTunnel();
                conn = CreateConnection();
                conn.Open();
                EnsureTable(conn);
                // If the count query fails right after creation, the message shows 0 records.
                var count = CountRows(conn);
                message = $"OK – tabulka {TableName} je připravená (záznamů: {count ?? 0}).";
                return true;
            }
            catch (Exception ex)
            {
                message = Flatten(ex);
                return false;
            }
            finally
            {
                try { conn?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// SQL skript pro správce databáze, pokud <see cref="Test"/> neprojde kvůli právům.
        /// Účet, kterým archivace zapisuje i čte, nemusí mít CREATE TABLE – pak je tabulka založena
        /// zvlášť a archivaci stačí SELECT, INSERT a DELETE.
        /// </summary>
        public string CreateTableScript()
        {
            // The output order is fixed comments, the optional commented setup block,
            // ScriptHeader, each table statement, then the optional grants.
            var sb = new StringBuilder();
            sb.AppendLine("-- Brirevan INDUSTRY – archive table " + TableName);
            sb.AppendLine("-- Run as an account with the CREATE TABLE permission in the target database.");
            var user = string.IsNullOrWhiteSpace(Cfg.User) ? "<archive_user>" : Cfg.User.Trim();
            var setup = ScriptSetup(user);
            if (!string.IsNullOrEmpty(setup))
            {
                sb.AppendLine();
                sb.AppendLine("-- Optional – only if the database and the archive account do not exist yet.");
                sb.AppendLine("-- Run as an administrator (uncomment the lines, replace <password>):");
                sb.AppendLine(setup);
            }
            sb.AppendLine();
            var header = ScriptHeader();
            if (!string.IsNullOrEmpty(header)) sb.AppendLine(header);
            sb.AppendLine();
            foreach (var statement in SplitBatch(CreateTableSql()))
            {
                // SplitBatch strips the semicolons, so one is added back after each statement,
                // followed by a blank line.
                sb.AppendLine(Unindent(statement) + ";");
                sb.AppendLine();
            }
            var grant = ScriptGrant(user);
            if (!string.IsNullOrEmpty(grant))
            {
                sb.AppendLine("-- The account used by archiving then only needs these permissions");
                sb.AppendLine("-- (DELETE only for removing old data according to \"Keep days\"):");
                sb.AppendLine(grant);
            }
            // Trailing blank lines from the last AppendLine calls are trimmed, and exactly one
            // newline ends the script.
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        /// <summary>
        /// The base defaults add nothing; subclasses override these hooks to enable table creation
        /// during Test and to add engine-specific script parts.
        /// </summary>
        protected virtual bool CreateTableOnTest => false;
        protected virtual string ScriptHeader() => "";
        protected virtual string ScriptSetup(string user) => "";

        protected string ScriptDbName =>
            !string.IsNullOrWhiteSpace(Cfg.Database) ? Cfg.Database.Trim() : "<database>";
        protected virtual string ScriptGrant(string user) => "";

        /// <summary>
        /// CreateTableSql() je v C# verbatim stringu, takže každý řádek nese odsazení zdrojového kódu –
        /// bere se nejmenší odsazení od druhého řádku dál (první je zbytek za úvodní <c>"</c>) a odečte se.
        /// </summary>
        private static string Unindent(string text)
        {
            // Example: "CREATE TABLE t (\n        id INT\n    )" has a smallest indent of 4 from
            // the second line on, so it becomes "CREATE TABLE t (\n    id INT\n)".
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int min = int.MaxValue;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                int ind = lines[i].Length - lines[i].TrimStart().Length;
                if (ind < min) min = ind;
            }
            // When no line after the first has text, there is no indentation to remove.
            if (min == int.MaxValue) min = 0;
            var sb = new StringBuilder(lines[0].Trim());
            for (int i = 1; i < lines.Length; i++)
            {
                sb.Append(Environment.NewLine);
                var line = lines[i];
                // Only blank lines can be shorter than the smallest indent; those are trimmed to
                // empty.
                sb.Append(line.Length >= min ? line.Substring(min).TrimEnd() : line.Trim());
            }
            return sb.ToString();
        }

        /// <summary>Smaže záznamy starší než retention_days dnů.</summary>
        public int Purge(int retentionDays)
        {
            // A retention of zero or less disables purging, so the method returns 0 without
            // opening a connection.
            if (retentionDays <= 0) return 0;
            Open();
            using var cmd = _conn!.CreateCommand();
            cmd.CommandText = $"DELETE FROM {TableName} WHERE ts < @cut";
            var p = cmd.CreateParameter();
            p.ParameterName = "@cut";
            // The cutoff goes through TimestampParam so it compares in the same form as the stored
            // ts. With 30 days, rows older than 30 days before the current UTC time are removed.
            p.Value = TimestampParam(DateTime.UtcNow.AddDays(-retentionDays));
            cmd.Parameters.Add(p);
            return cmd.ExecuteNonQuery();
        }

        private void Close()
        {
            // Any error on disposal is ignored. Resetting the port makes the next Open build a
            // fresh connection.
            try { _conn?.Dispose(); } catch { }
            _conn = null;
            _connPort = -1;
        }

        private void CloseTunnel()
        {
            try { _tunnel?.Dispose(); } catch { }
            _tunnel = null;
        }

        /// <summary>
        /// The connection is closed before the tunnel because it may be routed through that tunnel.
        /// </summary>
        public void Dispose()
        {
            Close();
            CloseTunnel();
        }

        // ---------- helpers ----------

        /// <summary>Název tabulky se v SQL skládá bez escapování – povolené jen [A-Za-z0-9_].</summary>
        protected static string SanitizeIdentifier(string raw, string fallback)
        {
            // Examples: " Archive_01 " becomes "Archive_01", while "my-table" and "1abc" fall
            // back. Names longer than 64 characters are truncated before the character check.
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            var s = raw.Trim();
            if (s.Length > 64) s = s.Substring(0, 64);
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch == '_' || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                    sb.Append(ch);
                else
                    return fallback;
            }
            if (sb.Length == 0) return fallback;
            if (sb[0] >= '0' && sb[0] <= '9') return fallback;
            return sb.ToString();
        }

        /// <summary>Rozdělí SQL na jednotlivé příkazy (oddělené ';'). Prázdné přeskakuje.</summary>
        private static IEnumerable<string> SplitBatch(string sql)
        {
            // Empty pieces, such as the text after a trailing semicolon, are skipped.
            if (string.IsNullOrWhiteSpace(sql)) yield break;
            foreach (var part in sql.Split(';'))
            {
                var s = part.Trim();
                if (s.Length > 0) yield return s;
            }
        }

        protected static string Flatten(Exception ex)
        {
            var sb = new StringBuilder();
            // Messages are joined from the outer exception inward, for example "outer message →
            // inner message", so the root cause appears last.
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(cur.Message);
            }
            return sb.ToString();
        }
    }
}
