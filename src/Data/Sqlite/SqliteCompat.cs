using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace DormeLor.Data.Sqlite
{
    /// <summary>
    /// Tenká vrstva zachovávající v kódu jména <c>SQLiteConnection</c> /
    /// <c>SQLiteCommand</c>; skutečná práce je na <c>Microsoft.Data.Sqlite</c>.
    /// </summary>
    public class SQLiteConnection : SqliteConnection
    {
        public SQLiteConnection() { }

        /// <summary>
        /// Je-li zapnuto, příkazy vytvořené přes konstruktor se spojením drží zámek
        /// <see cref="Sync"/> až do svého uvolnění.
        /// </summary>
        public bool SerializeAccess { get; set; }
        /// <summary>
        /// Monitor is reentrant, so one thread may hold several commands on the same connection at
        /// once without blocking itself.
        /// </summary>
        public readonly object Sync = new object();
        internal SqliteTransaction ActiveTransaction;

        /// <summary>PRAGMA z connection stringu (journal_mode, synchronous) — aplikují se při Open.</summary>
        private readonly System.Collections.Generic.List<string> _pragmas = new();

        public SQLiteConnection(string connectionString) : base(Translate(connectionString, null))
        {
            Translate(connectionString, _pragmas);
        }

        /// <summary>
        /// Převod klíčů System.Data.SQLite (<c>Data Source</c>, <c>Version</c>, <c>Pooling</c>, …)
        /// na klíče Microsoft.Data.Sqlite; ostatní klíče se zkusí předat tak, jak jsou,
        /// a klíč, který Microsoft.Data.Sqlite nezná, se vynechá.
        /// </summary>
        private static string Translate(string cs, System.Collections.Generic.List<string> pragmas)
        {
            var builder = new SqliteConnectionStringBuilder();
            foreach (string part in (cs ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts without '=' or with an empty key are skipped, for example what follows a
                // trailing ';'.
                if (eq <= 0) continue;
                // Keys are compared without case or spaces, so "Data Source" and "datasource" both
                // map to DataSource.
                string key = part.Substring(0, eq).Trim().ToLowerInvariant().Replace(" ", "");
                string val = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "version":
                    case "pooling":
                        break;                          // lokální soubor, bez poolu
                    case "datasource":
                    case "filename":
                        builder.DataSource = val;
                        break;
                    case "readonly":
                        if (val.Equals("true", StringComparison.OrdinalIgnoreCase))
                            builder.Mode = SqliteOpenMode.ReadOnly;
                        break;
                    case "journalmode":
                        pragmas?.Add("PRAGMA journal_mode=" + val);
                        break;
                    case "synchronous":
                        pragmas?.Add("PRAGMA synchronous=" + val);
                        break;
                    case "busytimeout":
                    case "defaulttimeout":
                        // busytimeout is read as milliseconds and defaulttimeout as seconds, both
                        // with a floor of 1 s. So 5000 ms gives 5, 500 ms gives 1, and 0 gives 1.
                        // Non-numeric values leave the driver default.
                        if (int.TryParse(val, out int sec))
                            builder.DefaultTimeout = Math.Max(1, sec / (key == "busytimeout" ? 1000 : 1));
                        break;
                    default:
                        // The key is passed on in its original spelling, since the builder accepts
                        // its own key names.
                        try { builder[part.Substring(0, eq).Trim()] = val; }
                        catch { /* neznámý klíč Microsoft.Data.Sqlite — ignoruj, ne házej při parsu */ }
                        break;
                }
            }
            return builder.ToString();
        }

        public override void Open()
        {
            base.Open();
            foreach (string p in _pragmas)
                using (var cmd = CreateCommand())
                {
                    cmd.CommandText = p;
                    cmd.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// The transaction is remembered so that commands created without one join it in Prepare_.
        /// </summary>
        public new SqliteTransaction BeginTransaction() => ActiveTransaction = base.BeginTransaction();
        public SqliteTransaction BeginTransaction(IsolationLevel level) =>
            ActiveTransaction = base.BeginTransaction(level);

        internal SqliteTransaction CurrentTransaction
        {
            get
            {
                // A transaction whose Connection is null is finished and can no longer be used. It
                // is cleared here rather than attached to later commands.
                var t = ActiveTransaction;
                // Spojení zavřené/uvolněné bez Commit — ztracenou transakci zapomeň.
                if (t != null && t.Connection == null) { t = null; ActiveTransaction = null; }
                return t;
            }
        }
    }

    /// <summary>
    /// Příkaz, který převezme aktivní transakci spojení a váže <c>null</c> parametry
    /// jako <c>DBNull.Value</c>.
    /// </summary>
    public class SQLiteCommand : SqliteCommand
    {
        public SQLiteCommand() { }
        public SQLiteCommand(string commandText) : base(commandText) { }

        public SQLiteCommand(string commandText, SqliteConnection connection) : base(commandText)
        {
            // Zámek spojení (je-li zapnutý) se drží až do Dispose příkazu.
            EnterLock(connection);
            // If setting the connection throws, the caller never gets the command to dispose, so
            // the lock is released here.
            try { Connection = connection; }
            catch { ExitLock(); throw; }
        }

        public SQLiteCommand(string commandText, SqliteConnection connection,
            SqliteTransaction transaction) : base(commandText)
        {
            EnterLock(connection);
            try { Connection = connection; Transaction = transaction; }
            catch { ExitLock(); throw; }
        }

        private SQLiteConnection _locked;
        private int _lockThread;

        /// <summary>Uvolní zámek, pokud ho drží toto vlákno.</summary>
        private void ExitLock()
        {
            var l = _locked;
            _locked = null;
            // Only the thread that entered the lock releases it, since Monitor.Exit from another
            // thread throws.
            if (l != null && _lockThread == System.Environment.CurrentManagedThreadId)
                System.Threading.Monitor.Exit(l.Sync);
        }

        /// <summary>Vezme zámek spojení, pokud jde o <see cref="SQLiteConnection"/> se zapnutou serializací.</summary>
        private void EnterLock(SqliteConnection connection)
        {
            if (!(connection is SQLiteConnection c) || !c.SerializeAccess) return;
            System.Threading.Monitor.Enter(c.Sync);
            _locked = c;
            _lockThread = System.Environment.CurrentManagedThreadId;
        }

        protected override void Dispose(bool disposing)
        {
            // The finally block releases the lock even if the base disposal throws.
            try { base.Dispose(disposing); }
            finally { ExitLock(); }
        }

        /// <summary>
        /// ExecuteReader hides rather than overrides the base method, so calls through a
        /// SqliteCommand or DbCommand reference skip Prepare_. ExecuteNonQuery and ExecuteScalar
        /// override, so they always run it.
        /// </summary>
        public new SqliteDataReader ExecuteReader()
        {
            Prepare_();
            return base.ExecuteReader();
        }

        public new SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            Prepare_();
            return base.ExecuteReader(behavior);
        }

        /// <summary>
        /// Bez vlastní transakce se vezme aktivní transakce spojení; <c>null</c> hodnoty
        /// parametrů se převedou na <c>DBNull.Value</c>.
        /// </summary>
        private void Prepare_()
        {
            // A transaction set explicitly on the command takes precedence over the connection's
            // active one.
            if (base.Transaction == null
                && (base.Connection as SQLiteConnection)?.CurrentTransaction is SqliteTransaction tx)
                base.Transaction = tx;
            // Parametr s null hodnotou se bindne jako NULL — Microsoft.Data.Sqlite u null vyhazuje.
            foreach (SqliteParameter p in Parameters)
                if (p.Value == null) p.Value = DBNull.Value;
        }

        public override int ExecuteNonQuery() { Prepare_(); return base.ExecuteNonQuery(); }
        public override object ExecuteScalar() { Prepare_(); return base.ExecuteScalar(); }
    }
}
