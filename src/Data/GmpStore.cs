/*
 * Stores GMP settings, tamper-evident audit and signature records, a queue of requests that wait
 * for a second signature, and periodic review records in the SQLite configuration database.
 * EnsureGmpSchema has to run first: it adds the needed columns and tables and sets the flag that
 * InsertAudit and several readers check before they touch them. Audit rows and signatures each
 * form a SHA-256 chain, where each hash covers the row's fields plus the previous row's hash, both
 * built through Canon. VerifyChain replays both chains to find the first broken row. The reason
 * and signature id set per thread by SetContext go into each audit row written on that thread.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DormeLor.Config;
using DormeLor.Config.TimeSync;
using DormeLor.Data.Sqlite;

namespace DormeLor.Data
{
    /// <summary>
    /// GMP/ALCOA+ vrstva nad konfigurační databází: nastavení, hash chain auditu, elektronické podpisy,
    /// fronta požadavků na dvojí podpis a periodické přezkumy.
    ///
    /// Co to dělá:
    ///  1. Audit hash chain — řádky AuditTrail dostanou `row_hash` = SHA256 z řádku + předchozí hash;
    ///     tabulka `GmpSignatures` má chain vlastní. VerifyChain odhalí změněný nebo smazaný řádek.
    ///  2. Elektronické podpisy — AddSignature uloží podpis do chainu; důvod a signature_id z kontextu
    ///     vlákna se zapíšou do audit řádku.
    ///  3. Dvojí podpis — požadavky čekající na schválení jsou v `GmpPending` (status=pending),
    ///     DecidePending je uzavře rozhodnutím schvalovatele.
    ///  4. Periodický přezkum — `GmpReviews` s odchylkami v `GmpReviewItems`, SHA nad obsahem, navázáno na podpis.
    ///
    /// Schéma se doplňuje jen přes ALTER ADD COLUMN a CREATE IF NOT EXISTS.
    /// </summary>
    public static class GmpStore
    {
        // ---- NASTAVENÍ ----
        public sealed class Settings
        {
            public bool Enabled;                 // gmp.enabled — globální vypínač
            public bool Reason = true;           // gmp.reason — vyžadovat důvod u write akcí
            public bool SignConfig;              // gmp.sign.config — podepisovat změnu TAGů (configCommit)
            public bool SignLimits = true;       // gmp.sign.limits — podepisovat změny alarmových limitů (default ON po §11)
            public bool SignUsers = true;        // gmp.sign.users — podepisovat správu uživatelů (default ON po §11)
            public bool SignWrite;               // gmp.sign.write — podepisovat write hodnot do zařízení
            public bool SignAck;                 // gmp.sign.ack — podepisovat potvrzení alarmů
            public bool Dual;                    // gmp.dual — dvojí podpis: change requesty čekají na schválení
            public int ReviewDays = 30;          // gmp.review.days — perioda přezkumu ve dnech (0–365)
            /// <summary>
            /// Copies the defaults into a new list, so editing one instance's reasons leaves
            /// DefaultReasons and other instances untouched.
            /// </summary>
            public List<string> Reasons = new List<string>(DefaultReasons);
        }
        public static readonly string[] DefaultReasons = new[]
        {
            "Oprava chyby", "Změna podle požadavku (change control)", "Kalibrace / údržba",
            "Nové zařízení / rozšíření", "Optimalizace procesu"
        };
        /// <summary>
        /// Meaning values offered to callers. AddSignature stores whatever meaning string it is
        /// given.
        /// </summary>
        public static readonly string[] Meanings = { "performed", "verified", "approved", "reviewed" };

        // Cache načtených nastavení
        private static Settings _cached;
        private static readonly object _settingsLock = new object();
        /// <summary>
        /// Serialises InsertAudit's read-last-hash-then-insert step, so two threads in this process
        /// cannot link new rows to the same previous hash.
        /// </summary>
        private static readonly object _auditLock = new object();
        /// <summary>
        /// A separate lock for the signature chain, so audit writes and signature writes do not
        /// wait on each other.
        /// </summary>
        private static readonly object _sigLock = new object();

        /// <summary>
        /// Reads every gmp.* system setting once and keeps the result in _cached. Later calls
        /// return that same instance until Save clears the cache, so a caller that mutates the
        /// returned object changes what every other caller sees.
        /// </summary>
        public static Settings Load(ConfigDatabase db)
        {
            lock (_settingsLock)
            {
                if (_cached != null) return _cached;
                var s = new Settings();
                // Turns a setting into a bool. A missing key gives the default, "1" or "true" in
                // any letter case gives true, and any other stored text, for example "yes" or "0",
                // gives false.
                Func<string, bool, bool> gb = (k, d) =>
                {
                    string v = db.GetSystemSetting("gmp." + k);
                    if (v == null) return d;
                    return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
                };
                s.Enabled = gb("enabled", false);
                s.Reason = gb("reason", true);
                s.SignConfig = gb("sign.config", false);
                s.SignLimits = gb("sign.limits", true);   // default ON
                s.SignUsers = gb("sign.users", true);     // default ON
                s.SignWrite = gb("sign.write", false);
                s.SignAck = gb("sign.ack", false);
                s.Dual = gb("dual", false);
                // An unparsable value keeps the default of 30. A parsed value is clamped to 0–365,
                // so "500" becomes 365 and "-3" becomes 0.
                string rdays = db.GetSystemSetting("gmp.review.days", "30");
                if (int.TryParse(rdays, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int rd))
                    s.ReviewDays = Math.Max(0, Math.Min(365, rd));
                string reasons = db.GetSystemSetting("gmp.reasons");
                // Once the key exists, the stored list replaces the defaults entirely. A stored
                // value with only blank lines therefore yields an empty reason list, not
                // DefaultReasons.
                if (reasons != null)
                {
                    s.Reasons = new List<string>();
                    foreach (string r in reasons.Split('\n'))
                        if (r.Trim().Length > 0) s.Reasons.Add(r.Trim());
                }
                _cached = s;
                return s;
            }
        }

        /// <summary>
        /// Writes all settings under the lock and then drops the cache, so the next Load reads back
        /// exactly what was stored, including the clamping and reason cleanup done here.
        /// </summary>
        public static void Save(ConfigDatabase db, Settings s)
        {
            lock (_settingsLock)
            {
                // Booleans are stored as "true"/"false", which Load's parser reads back unchanged.
                Action<string, bool> put = (k, v) => db.SetSystemSetting("gmp." + k, v ? "true" : "false", "gmp");
                put("enabled", s.Enabled); put("reason", s.Reason);
                put("sign.config", s.SignConfig); put("sign.limits", s.SignLimits);
                put("sign.users", s.SignUsers); put("sign.write", s.SignWrite); put("sign.ack", s.SignAck);
                put("dual", s.Dual);
                db.SetSystemSetting("gmp.review.days", Math.Max(0, Math.Min(365, s.ReviewDays)).ToString(System.Globalization.CultureInfo.InvariantCulture), "gmp");
                var clean = new List<string>();
                foreach (string r in (s.Reasons ?? new List<string>()))
                {
                    // Line breaks are replaced because '\n' separates reasons in the stored value.
                    // "A\r\nB" becomes "A  B" and stays one reason instead of splitting into two.
                    string t = (r ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    // Keeps non-empty reasons of at most 200 characters and drops exact,
                    // case-sensitive duplicates. The check on the next line stops after 30
                    // accepted entries, so later reasons are discarded.
                    if (t.Length > 0 && t.Length <= 200 && !clean.Contains(t)) clean.Add(t);
                    if (clean.Count >= 30) break;
                }
                db.SetSystemSetting("gmp.reasons", string.Join("\n", clean), "gmp");
                // Without this reset, Load would keep returning the settings from before the save.
                _cached = null; // re-load next access
            }
        }

        // ---- KONTEXT PER-THREAD (důvod + číslo podpisu) ----
        // ThreadStatic, aby ostatní workers neviděly cizí podpis.
        [ThreadStatic] private static string _reason;
        /// <summary>
        /// Zero means "no signature": InsertAudit then writes NULL to signature_id and hashes the
        /// null marker in its place.
        /// </summary>
        [ThreadStatic] private static long _signatureId;
        /// <summary>
        /// A whitespace-only reason is stored as null, so the audit row gets NULL rather than
        /// blanks. The values stay on this thread until ClearContext or the next SetContext.
        /// </summary>
        public static void SetContext(string reason, long signatureId) { _reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(); _signatureId = signatureId; }
        /// <summary>
        /// Clears both values so later work on the same thread does not write a previous request's
        /// reason and signature into its audit rows.
        /// </summary>
        public static void ClearContext() { _reason = null; _signatureId = 0; }
        public static string CurrentReason { get { return _reason; } }
        public static long CurrentSignatureId { get { return _signatureId; } }

        // ---- SCHEMA ----
        private static volatile bool _schemaOk;
        /// <summary>
        /// True only after EnsureGmpSchema finished without an exception. InsertAudit, IsApprover,
        /// Approvers, CountPending and LastReviewedTo return empty or false results while it is
        /// false.
        /// </summary>
        public static bool SchemaOk { get { return _schemaOk; } }

        /// <summary>
        /// Each call opens a new connection from the database's connection string. The caller owns
        /// it and disposes it through its using block.
        /// </summary>
        private static SQLiteConnection Open(ConfigDatabase db)
        {
            var c = new SQLiteConnection(db.ConnectionString);
            c.Open();
            return c;
        }

        private static HashSet<string> Columns(SQLiteConnection conn, string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", conn))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read()) set.Add(r["name"]?.ToString() ?? "");
            return set;
        }

        private static void Exec(SQLiteConnection conn, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        // Idempotentní. Existující tabulky/řádky NIKDY nemažeme — jen ALTER ADD COLUMN + CREATE IF NOT EXISTS.
        public static void EnsureGmpSchema(this ConfigDatabase db)
        {
            // Each step checks or uses IF NOT EXISTS, so running this on every start leaves an
            // already upgraded database unchanged.
            try
            {
                using (var conn = Open(db))
                {
                    // (1) audit: nové sloupce
                    var auditCols = Columns(conn, "AuditTrail");
                    // These three columns must exist before InsertAudit runs, because its INSERT
                    // names them directly.
                    if (!auditCols.Contains("reason")) Exec(conn, "ALTER TABLE AuditTrail ADD COLUMN reason TEXT");
                    if (!auditCols.Contains("signature_id")) Exec(conn, "ALTER TABLE AuditTrail ADD COLUMN signature_id INTEGER");
                    if (!auditCols.Contains("row_hash")) Exec(conn, "ALTER TABLE AuditTrail ADD COLUMN row_hash TEXT");

                    // (2) uživatelský gmp_approver flag
                    var userCols = Columns(conn, "Users");
                    // DEFAULT 0 leaves existing users as non-approvers. The approver queries also
                    // COALESCE a NULL to 0.
                    if (!userCols.Contains("gmp_approver")) Exec(conn, "ALTER TABLE Users ADD COLUMN gmp_approver INTEGER DEFAULT 0");

                    // (3) elektronické podpisy (chain)
                    Exec(conn, @"CREATE TABLE IF NOT EXISTS GmpSignatures (
                        id            INTEGER PRIMARY KEY AUTOINCREMENT,
                        signed_at     TEXT NOT NULL,
                        user_id       INTEGER,
                        username      TEXT NOT NULL,
                        full_name     TEXT,
                        meaning       TEXT NOT NULL,
                        action        TEXT,
                        entity        TEXT,
                        reason        TEXT,
                        content_hash  TEXT,
                        time_trusted  INTEGER DEFAULT 1,
                        prev_hash     TEXT,
                        hash          TEXT NOT NULL)");

                    // (4) čekající (dual-control) požadavky
                    Exec(conn, @"CREATE TABLE IF NOT EXISTS GmpPending (
                        id            INTEGER PRIMARY KEY AUTOINCREMENT,
                        created_at    TEXT NOT NULL,
                        user_id       INTEGER NOT NULL,
                        username      TEXT,
                        method        TEXT NOT NULL,
                        path          TEXT NOT NULL,
                        query         TEXT,
                        body          TEXT,
                        visu          INTEGER DEFAULT 0,
                        category      TEXT,
                        summary       TEXT,
                        reason        TEXT,
                        signature_id  INTEGER,
                        status        TEXT NOT NULL DEFAULT 'pending',
                        decided_at    TEXT,
                        decided_by    INTEGER,
                        decided_username TEXT,
                        decision_signature_id INTEGER,
                        decision_note TEXT,
                        result_status INTEGER,
                        result_body   TEXT)");
                    // Supports the status = 'pending' filters used by ListPending and
                    // CountPending.
                    Exec(conn, "CREATE INDEX IF NOT EXISTS idx_gmppending_status ON GmpPending(status)");

                    // (5) přezkumy
                    Exec(conn, @"CREATE TABLE IF NOT EXISTS GmpReviews (
                        id            INTEGER PRIMARY KEY AUTOINCREMENT,
                        created_at    TEXT NOT NULL,
                        period_from   TEXT NOT NULL,
                        period_to     TEXT NOT NULL,
                        user_id       INTEGER,
                        username      TEXT,
                        full_name     TEXT,
                        signature_id  INTEGER,
                        result        TEXT NOT NULL,
                        conclusion    TEXT,
                        entries       INTEGER,
                        first_id      INTEGER,
                        last_id       INTEGER,
                        chain_ok      INTEGER,
                        content_hash  TEXT)");
                    Exec(conn, @"CREATE TABLE IF NOT EXISTS GmpReviewItems (
                        review_id     INTEGER NOT NULL,
                        audit_id      INTEGER NOT NULL,
                        note          TEXT)");
                    Exec(conn, "CREATE INDEX IF NOT EXISTS idx_gmpreviewitems_review ON GmpReviewItems(review_id)");
                }
                // Reached only when every step above succeeded. A failure anywhere jumps to the
                // catch block with the flag unchanged.
                _schemaOk = true;
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so startup continues. GMP audit writes
                // then return false until a later call succeeds.
                MyOpcDaServer.Log("[ConfigDB] EnsureGmpSchema: " + ex.Message);
            }
        }

        // ---- HASH CHAIN ----
        public static string Sha256(string s)
        {
            // Hashes the UTF-8 bytes of the text, with null treated as the empty string. The
            // result is 64 lowercase hex characters, two per byte.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds one unambiguous string from the hashed fields. Each part becomes its length, a
        /// colon, the text and a bar. null and DBNull become the single ␀ character, so a missing
        /// value differs from an empty string ("0:|").
        /// </summary>
        private static string Canon(params object[] parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object p in parts)
            {
                // Délka + hodnota (aby různé rozdělení hodnot nedalo stejný hash)
                string sv = p == null || p == DBNull.Value ? "␀" : Convert.ToString(p, CultureInfo.InvariantCulture);
                // Example: ("a|b") gives "3:a|b|" while ("a", "b") gives "1:a|1:b|", so moving
                // text between fields changes the hash. An int 7 and a string "7" both give
                // "1:7|", which lets VerifyChain recompute from database values.
                sb.Append(sv.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(sv).Append('|');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the server clock with second precision in a fixed-width format, so text comparisons
        /// of these timestamps, as in PeriodDigest and MAX(period_to), follow chronological order.
        /// </summary>
        public static string NowUtc() { return DormeLor.Config.TimeSync.ServerClock.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The field order here is the contract between InsertAudit and VerifyChain. Both must pass
        /// the same values in the same order, or every recomputed hash mismatches.
        /// </summary>
        private static string AuditHash(string prev, string ts, object userId, string ev, string et, string ek, string msg, string ov, string nv, string ip, bool ok, string det, string reason, long sigId)
        {
            // success is hashed as 1/0, matching the stored integer. A signature id of 0 or below
            // is hashed as null, just as it is stored as NULL.
            return Sha256(Canon(prev ?? "", ts, userId, ev, et, ek, msg, ov, nv, ip, ok ? 1 : 0, det, reason, sigId > 0 ? (object)sigId : null));
        }

        // Zápis do AuditTrail s chainem. Bere reason + signature_id z kontextu threadu.
        // Vrací false, pokud GMP schéma není připravené.
        public static bool InsertAudit(ConfigDatabase db, SQLiteConnection conn, int? userId, string eventType, string entityType, string entityKey,
            string message, string oldValue, string newValue, string clientIp, bool success, string detailsJson)
        {
            // Writes one audit row on the caller's open connection, which this method neither
            // opens nor closes. It returns false without writing while the schema flag is false.
            if (!_schemaOk) return false;
            // Reads the thread context once, so the hashed values and the inserted values are the
            // same.
            string reason = _reason; long sigId = _signatureId;
            // Rows without row_hash are skipped, so a new row links to the newest chained row even
            // when legacy rows exist.
            using (var lastCmd = new SQLiteCommand("SELECT row_hash FROM AuditTrail WHERE row_hash IS NOT NULL ORDER BY id DESC LIMIT 1", conn))
            {
                lock (_auditLock) // chain: jeden zápis najednou v rámci procesu
                {
                    object lv = lastCmd.ExecuteScalar();
                    // The first chained row in the table uses "" as its previous hash, which
                    // VerifyChain also starts from.
                    string prev = lv == null || lv == DBNull.Value ? "" : lv.ToString();
                    // The timestamp is taken inside the lock, so within this process row order and
                    // timestamp order agree.
                    string ts = NowUtc();
                    string hash = AuditHash(prev, ts, userId, eventType, entityType, entityKey, message, oldValue, newValue, clientIp, success, detailsJson, reason, sigId);
                    using (var cmd = new SQLiteCommand(@"INSERT INTO AuditTrail
                    (timestamp, user_id, event_type, entity_type, entity_key, message, old_value, new_value, client_ip, success,
                     details_json, reason, signature_id, row_hash)
                    VALUES (@ts, @u, @e, @et, @ek, @m, @o, @n, @ip, @s, @d, @r, @sig, @h)", conn))
                    {
                        cmd.Parameters.AddWithValue("@ts", ts);
                        // A null user id is stored as NULL and hashed as the null marker.
                        // VerifyChain reads NULL back as null, so the two sides match.
                        cmd.Parameters.AddWithValue("@u", (object)userId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@e", eventType);
                        cmd.Parameters.AddWithValue("@et", (object)entityType ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ek", (object)entityKey ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@m", (object)message ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@o", (object)oldValue ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@n", (object)newValue ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ip", (object)clientIp ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@s", success ? 1 : 0);
                        cmd.Parameters.AddWithValue("@d", (object)detailsJson ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@r", (object)reason ?? DBNull.Value);
                        // Matches AuditHash: no signature means NULL here and the null marker in
                        // the hash.
                        cmd.Parameters.AddWithValue("@sig", sigId > 0 ? (object)sigId : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@h", hash);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            return true;
        }

        // ---- PODPISY ----
        public sealed class Signature
        {
            /// <summary>
            /// Mirrors the GmpSignatures columns except prev_hash, which is stored by AddSignature
            /// but not loaded by ReadSig.
            /// </summary>
            public long Id;
            public string SignedAt;
            public int? UserId;
            public string Username;
            public string FullName;
            public string Meaning;     // performed | verified | approved | reviewed
            public string Action;
            public string Entity;
            public string Reason;
            public string ContentHash;
            public bool TimeTrusted;
            public string Hash;
        }

        /// <summary>
        /// Covers every stored signature field except id and prev_hash. The chain link comes from
        /// passing the previous hash as the first part.
        /// </summary>
        private static string SigHash(string prev, string at, object uid, string un, string fn, string mean, string act, string ent, string reason, string ch, bool trusted)
        {
            return Sha256(Canon(prev ?? "", at, uid, un, fn, mean, act, ent, reason, ch, trusted ? 1 : 0));
        }

        /// <summary>
        /// Appends one signature to the chain and returns it with Id, SignedAt and Hash filled in.
        /// The previous-hash read and the insert happen under _sigLock on one connection, so two
        /// signers in this process cannot link to the same predecessor.
        /// </summary>
        public static Signature AddSignature(ConfigDatabase db, int userId, string username, string fullName, string meaning, string action,
            string entity, string reason, string contentHash)
        {
            // A blank full name falls back to the username before hashing, so the stored and
            // hashed values agree. TimeTrusted is false whenever the server clock reports its time
            // as unverified.
            var s = new Signature { UserId = userId, Username = username, FullName = string.IsNullOrWhiteSpace(fullName) ? username : fullName, Meaning = meaning, Action = action, Entity = entity, Reason = reason, ContentHash = contentHash, TimeTrusted = !ServerClock.TimeUnverified };
            lock (_sigLock) // serializace: read prev → insert
            {
                using (var conn = Open(db))
                {
                    string prev;
                    // The newest signature by id supplies the link. An empty table gives "" for
                    // the first signature.
                    using (var pc = new SQLiteCommand("SELECT hash FROM GmpSignatures ORDER BY id DESC LIMIT 1", conn))
                    { object p = pc.ExecuteScalar(); prev = p == null || p == DBNull.Value ? "" : p.ToString(); }
                    s.SignedAt = NowUtc();
                    // Hashed with the same substituted full name that is inserted below. Hashing
                    // the raw fullName would make VerifyChain fail for signatures with a blank
                    // name.
                    s.Hash = SigHash(prev, s.SignedAt, userId, s.Username, s.FullName, meaning, action, entity, reason, contentHash, s.TimeTrusted);
                    using (var cmd = new SQLiteCommand(@"INSERT INTO GmpSignatures
                    (signed_at, user_id, username, full_name, meaning, action, entity, reason, content_hash, time_trusted, prev_hash, hash)
                    VALUES (@at, @u, @un, @fn, @m, @a, @e, @r, @ch, @t, @p, @h); SELECT last_insert_rowid();", conn))
                    {
                        cmd.Parameters.AddWithValue("@at", s.SignedAt);
                        cmd.Parameters.AddWithValue("@u", userId);
                        cmd.Parameters.AddWithValue("@un", s.Username ?? "");
                        cmd.Parameters.AddWithValue("@fn", (object)s.FullName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@m", meaning);
                        cmd.Parameters.AddWithValue("@a", (object)action ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@e", (object)entity ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@r", (object)reason ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ch", (object)contentHash ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@t", s.TimeTrusted ? 1 : 0);
                        // The link is stored as well as hashed, and VerifyChain checks both.
                        cmd.Parameters.AddWithValue("@p", prev);
                        cmd.Parameters.AddWithValue("@h", s.Hash);
                        // The batch ends with last_insert_rowid(), so ExecuteScalar returns the
                        // new row's id.
                        s.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                }
            }
            return s;
        }

        public static Signature GetSignature(ConfigDatabase db, long id)
        {
            // Ids of 0 or below return null without a query. Pending and review records use 0 for
            // "no signature", so PendingToDict and ReviewToDict get null for them.
            if (id <= 0) return null;
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, signed_at, user_id, username, full_name, meaning, action, entity, reason,
                                                 content_hash, time_trusted, hash FROM GmpSignatures WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var r = cmd.ExecuteReader()) return r.Read() ? ReadSig(r) : null;
            }
        }

        /// <summary>
        /// Indexes follow the 12-column SELECT shared by GetSignature and RecentSignatures.
        /// TimeTrusted is true only when the stored value is exactly 1; NULL reads as false.
        /// </summary>
        private static Signature ReadSig(DbDataReader r)
        {
            return new Signature
            {
                Id = Convert.ToInt64(r.GetValue(0)),
                SignedAt = S(r, 1),
                UserId = r.IsDBNull(2) ? (int?)null : Convert.ToInt32(r.GetValue(2)),
                Username = S(r, 3), FullName = S(r, 4), Meaning = S(r, 5), Action = S(r, 6), Entity = S(r, 7),
                Reason = S(r, 8), ContentHash = S(r, 9), TimeTrusted = !r.IsDBNull(10) && Convert.ToInt32(r.GetValue(10)) == 1,
                Hash = S(r, 11)
            };
        }
        /// <summary>
        /// NULL becomes null. Any other value is converted with the invariant culture, so numbers
        /// read back as the same digits Canon hashed.
        /// </summary>
        private static string S(DbDataReader r, int i) { return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }

        /// <summary>
        /// Serialisable view for callers. User id and content hash are left out, and null strings
        /// become "".
        /// </summary>
        public static Dictionary<string, object> SigToDict(Signature s)
        {
            if (s == null) return null;
            return new Dictionary<string, object>
            {
                { "id", s.Id }, { "signedAt", s.SignedAt }, { "username", s.Username ?? "" }, { "fullName", s.FullName ?? "" },
                { "meaning", s.Meaning ?? "" }, { "action", s.Action ?? "" }, { "entity", s.Entity ?? "" },
                { "reason", s.Reason ?? "" }, { "timeTrusted", s.TimeTrusted }, { "hash", s.Hash ?? "" }
            };
        }

        // ---- SIGNATURE LIST ----
        public static List<Dictionary<string, object>> RecentSignatures(ConfigDatabase db, int limit)
        {
            // Returns the newest signatures first.
            var list = new List<Dictionary<string, object>>();
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, signed_at, user_id, username, full_name, meaning, action, entity, reason,
                                                 content_hash, time_trusted, hash FROM GmpSignatures ORDER BY id DESC LIMIT @l", conn))
            {
                // The limit is clamped to 1–1000, so 0 returns one row and 5000 returns 1000.
                cmd.Parameters.AddWithValue("@l", Math.Max(1, Math.Min(1000, limit)));
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(SigToDict(ReadSig(r)));
            }
            return list;
        }

        // ---- VERIFIKACE HASH CHAIN ----
        // AuditTrail řádky bez `row_hash` před prvním řetězeným řádkem se počítají jako legacy. Od prvního s row_hash se očekává souvislý chain.
        public static Dictionary<string, object> VerifyChain(ConfigDatabase db)
        {
            // Rebuilds both chains from the stored rows in id order and compares each recomputed
            // hash with the stored one. The result lists counts, the first failing ids, and an
            // overall ok. Empty tables give zero counts and ok = true.
            var res = new Dictionary<string, object>();
            using (var conn = Open(db))
            {
                // bad is the id of the first audit row whose hash does not match. unchained is the
                // id of the first row without row_hash that appears after chaining began. Zero
                // means none was found.
                long n = 0, legacy = 0, chained = 0, bad = 0, unchained = 0;
                string prev = "";
                bool seenChained = false;
                using (var cmd = new SQLiteCommand(@"SELECT id, timestamp, user_id, event_type, entity_type, entity_key, message, old_value,
                                                     new_value, client_ip, success, details_json, reason, signature_id, row_hash
                                                     FROM AuditTrail ORDER BY id", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        n++;
                        string exp = S(r, 14);
                        if (exp == null)
                        {
                            // Example: row 1 without a hash is legacy, row 2 with a hash starts
                            // the chain, and row 3 without a hash sets unchained = 3, which makes
                            // auditOk false. Unchained rows after the first are not counted as
                            // legacy.
                            if (seenChained && unchained == 0 && bad == 0) unchained = Convert.ToInt64(r.GetValue(0));
                            else if (!seenChained) legacy++;
                            continue;
                        }
                        seenChained = true; chained++;
                        // After the first mismatch, hashes are no longer recomputed, because every
                        // later row would fail too. Rows are still counted.
                        if (bad == 0)
                        {
                            object uidV = r.IsDBNull(2) ? (object)null : Convert.ToInt32(r.GetValue(2));
                            long sigV = r.IsDBNull(13) ? 0 : Convert.ToInt64(r.GetValue(13));
                            string recomputed = AuditHash(prev, S(r, 1), uidV, S(r, 3), S(r, 4), S(r, 5), S(r, 6), S(r, 7), S(r, 8), S(r, 9),
                                !r.IsDBNull(10) && Convert.ToInt32(r.GetValue(10)) == 1, S(r, 11), S(r, 12), sigV);
                            // A changed field changes the recomputed hash. A deleted row makes the
                            // next row's hash, built on the deleted row's hash, mismatch when
                            // recomputed from the row before it.
                            if (!string.Equals(recomputed, exp, StringComparison.Ordinal)) bad = Convert.ToInt64(r.GetValue(0));
                            // The walk continues from the stored hash, matching how InsertAudit
                            // chains to the stored row_hash.
                            prev = exp;
                        }
                    }
                }
                res["auditTotal"] = n; res["auditLegacy"] = legacy; res["auditChained"] = chained;
                res["auditBadId"] = bad; res["auditUnchainedId"] = unchained;
                res["auditOk"] = (bad == 0 && unchained == 0);
                // The stored hash of the last audit row checked: the newest chained row, or the
                // failing row if a mismatch was found.
                res["auditLastHash"] = prev;

                // The signature chain is checked independently, starting again from "".
                long sn = 0, badSig = 0; prev = "";
                using (var sc = new SQLiteCommand(@"SELECT id, signed_at, user_id, username, full_name, meaning, action, entity, reason,
                                                     content_hash, time_trusted, prev_hash, hash FROM GmpSignatures ORDER BY id", conn))
                using (var sr = sc.ExecuteReader())
                {
                    while (sr.Read())
                    {
                        sn++;
                        if (badSig == 0)
                        {
                            object uidV = sr.IsDBNull(2) ? (object)null : Convert.ToInt32(sr.GetValue(2));
                            bool t = !sr.IsDBNull(10) && Convert.ToInt32(sr.GetValue(10)) == 1;
                            string prevStored = S(sr, 11);
                            string recomputed = SigHash(prev, S(sr, 1), uidV, S(sr, 3), S(sr, 4), S(sr, 5), S(sr, 6), S(sr, 7), S(sr, 8), S(sr, 9), t);
                            // A row fails if its recomputed hash differs from its stored hash, or
                            // if its stored prev_hash (NULL read as "") differs from the previous
                            // row's stored hash.
                            if (!string.Equals(recomputed, S(sr, 12), StringComparison.Ordinal) || !string.Equals(prev, prevStored ?? "", StringComparison.Ordinal))
                                badSig = Convert.ToInt64(sr.GetValue(0));
                            // Advances to the stored hash, the same value AddSignature reads as
                            // the previous hash.
                            prev = S(sr, 12) ?? "";
                        }
                    }
                }
                res["signatures"] = sn; res["signaturesBadId"] = badSig; res["signaturesOk"] = (badSig == 0);
                // Overall ok requires both chains to pass.
                res["ok"] = (Convert.ToBoolean(res["auditOk"])) && (badSig == 0);
                res["checkedAt"] = NowUtc();
            }
            return res;
        }

        // ---- SCHVALOVATEL ----
        public static bool IsApprover(ConfigDatabase db, int userId)
        {
            // Returns false when the schema is not ready or the id is not positive. Inactive or
            // locked users and unknown ids return no row or 0, which also give false.
            if (!_schemaOk || userId <= 0) return false;
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand("SELECT COALESCE(gmp_approver, 0) FROM Users WHERE id = @id AND active = 1 AND COALESCE(locked, 0) = 0", conn))
            {
                cmd.Parameters.AddWithValue("@id", userId);
                object o = cmd.ExecuteScalar();
                return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
            }
        }
        /// <summary>
        /// Runs without the schema-flag check. updated_at comes from SQLite's datetime('now'),
        /// which is UTC from the database's clock, not ServerClock.
        /// </summary>
        public static void SetApprover(ConfigDatabase db, int userId, bool on)
        {
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand("UPDATE Users SET gmp_approver = @v, updated_at = datetime('now') WHERE id = @id", conn))
            { cmd.Parameters.AddWithValue("@v", on ? 1 : 0); cmd.Parameters.AddWithValue("@id", userId); cmd.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Lists every flagged user id. Unlike IsApprover, it does not filter on active or locked.
        /// </summary>
        public static HashSet<int> Approvers(ConfigDatabase db)
        {
            var s = new HashSet<int>();
            if (!_schemaOk) return s;
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand("SELECT id FROM Users WHERE COALESCE(gmp_approver, 0) = 1", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) s.Add(Convert.ToInt32(r.GetValue(0)));
            return s;
        }

        // ---- DUAL-CONTROL FRONTA ----
        private const string PendingCols = @"id, created_at, user_id, username, method, path, query, body, visu, category, summary, reason,
                                             signature_id, status, decided_at, decided_username, decision_signature_id, decision_note,
                                             result_status, result_body";
        /// <summary>
        /// Same column order as the inline SELECTs of ListReviews and GetReview, which ReadReview
        /// reads by index.
        /// </summary>
        private const string ReviewCols = @"id, created_at, period_from, period_to, user_id, username, full_name, signature_id, result,
                                            conclusion, entries, first_id, last_id, chain_ok, content_hash";

        /// <summary>
        /// One request held for dual control. Result fields record the outcome once the request is
        /// decided.
        /// </summary>
        public sealed class Pending
        {
            public long Id;
            public string CreatedAt;
            public int UserId;
            public string Username;
            public string Method;
            public string Path;
            public string Query;
            public string Body;
            public bool Visu;
            public string Category;
            public string Summary;
            public string Reason;
            public long SignatureId;
            public string Status;       // pending | approved | rejected
            public string DecidedAt;
            public string DecidedUsername;
            public long DecisionSignatureId;
            public string DecisionNote;
            public int? ResultStatus;
            public string ResultBody;
        }

        /// <summary>
        /// Inserts a new request with status 'pending' and the current server time, and returns the
        /// new row id. p.Id is not updated.
        /// </summary>
        public static long AddPending(ConfigDatabase db, Pending p)
        {
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"INSERT INTO GmpPending
                (created_at, user_id, username, method, path, query, body, visu, category, summary, reason, signature_id, status)
                VALUES (@at, @u, @un, @m, @p, @q, @b, @v, @c, @s, @r, @sig, 'pending'); SELECT last_insert_rowid();", conn))
            {
                cmd.Parameters.AddWithValue("@at", NowUtc());
                cmd.Parameters.AddWithValue("@u", p.UserId);
                cmd.Parameters.AddWithValue("@un", p.Username ?? "");
                cmd.Parameters.AddWithValue("@m", p.Method);
                cmd.Parameters.AddWithValue("@p", p.Path);
                cmd.Parameters.AddWithValue("@q", (object)p.Query ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@b", (object)p.Body ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@v", p.Visu ? 1 : 0);
                cmd.Parameters.AddWithValue("@c", (object)p.Category ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@s", (object)p.Summary ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@r", (object)p.Reason ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sig", p.SignatureId > 0 ? (object)p.SignatureId : (object)DBNull.Value);
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Indexes follow the 20-column SELECT in GetPending and ListPending. decided_by is not in
        /// that list, so only the decider's username is read back.
        /// </summary>
        private static Pending ReadPending(DbDataReader r)
        {
            return new Pending
            {
                Id = Convert.ToInt64(r.GetValue(0)), CreatedAt = S(r, 1), UserId = Convert.ToInt32(r.GetValue(2)), Username = S(r, 3), Method = S(r, 4), Path = S(r, 5),
                Query = S(r, 6), Body = S(r, 7), Visu = !r.IsDBNull(8) && Convert.ToInt32(r.GetValue(8)) == 1,
                Category = S(r, 9), Summary = S(r, 10), Reason = S(r, 11),
                SignatureId = r.IsDBNull(12) ? 0 : Convert.ToInt64(r.GetValue(12)),
                Status = S(r, 13), DecidedAt = S(r, 14), DecidedUsername = S(r, 15),
                DecisionSignatureId = r.IsDBNull(16) ? 0 : Convert.ToInt64(r.GetValue(16)),
                DecisionNote = S(r, 17),
                ResultStatus = r.IsDBNull(18) ? (int?)null : Convert.ToInt32(r.GetValue(18)),
                ResultBody = S(r, 19)
            };
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public static Pending GetPending(ConfigDatabase db, long id)
        {
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, created_at, user_id, username, method, path, query, body, visu, category, summary, reason,
                                             signature_id, status, decided_at, decided_username, decision_signature_id, decision_note,
                                             result_status, result_body FROM GmpPending WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var r = cmd.ExecuteReader()) return r.Read() ? ReadPending(r) : null;
            }
        }

        /// <summary>
        /// Newest requests first. openOnly limits the list to status 'pending'. The limit is
        /// clamped to 1–500.
        /// </summary>
        public static List<Pending> ListPending(ConfigDatabase db, bool openOnly, int limit)
        {
            var list = new List<Pending>();
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, created_at, user_id, username, method, path, query, body, visu, category, summary, reason,
                                             signature_id, status, decided_at, decided_username, decision_signature_id, decision_note,
                                             result_status, result_body FROM GmpPending" + (openOnly ? " WHERE status = 'pending'" : "") + " ORDER BY id DESC LIMIT @l", conn))
            {
                cmd.Parameters.AddWithValue("@l", Math.Max(1, Math.Min(500, limit)));
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(ReadPending(r));
            }
            return list;
        }

        /// <summary>
        /// Returns 0 without a query when the schema is not ready.
        /// </summary>
        public static int CountPending(ConfigDatabase db)
        {
            if (!_schemaOk) return 0;
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM GmpPending WHERE status = 'pending'", conn))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Records the decision only while the request is still pending. The status text is stored
        /// as passed.
        /// </summary>
        public static bool DecidePending(ConfigDatabase db, long id, string status, int byUser, string byUsername, long sigId, string note,
            int? resultStatus, string resultBody)
        {
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"UPDATE GmpPending SET status = @s, decided_at = @at, decided_by = @u, decided_username = @un,
                    decision_signature_id = @sig, decision_note = @n, result_status = @rs, result_body = @rb
                    WHERE id = @id AND status = 'pending'", conn))
            {
                cmd.Parameters.AddWithValue("@s", status);
                cmd.Parameters.AddWithValue("@at", NowUtc());
                cmd.Parameters.AddWithValue("@u", byUser);
                cmd.Parameters.AddWithValue("@un", byUsername ?? "");
                cmd.Parameters.AddWithValue("@sig", sigId > 0 ? (object)sigId : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@n", (object)note ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@rs", (object)resultStatus ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@rb", (object)resultBody ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", id);
                // Exactly one updated row means this call made the decision. An unknown id, or a
                // request already decided by an earlier call, updates nothing and returns false,
                // so only the first decision takes effect.
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Each signature entry costs a separate GetSignature query with its own connection. A
        /// missing signature id (0) gives null for that entry.
        /// </summary>
        public static Dictionary<string, object> PendingToDict(ConfigDatabase db, Pending p, bool withBody)
        {
            var d = new Dictionary<string, object>
            {
                { "id", p.Id }, { "createdAt", p.CreatedAt }, { "userId", p.UserId }, { "username", p.Username ?? "" }, { "method", p.Method }, { "path", p.Path },
                { "category", p.Category ?? "" }, { "summary", p.Summary ?? "" }, { "reason", p.Reason ?? "" }, { "status", p.Status },
                { "decidedAt", p.DecidedAt ?? "" }, { "decidedBy", p.DecidedUsername ?? "" }, { "note", p.DecisionNote ?? "" },
                { "resultStatus", p.ResultStatus.HasValue ? (object)p.ResultStatus.Value : null }, { "signature", SigToDict(GetSignature(db, p.SignatureId)) },
                { "decisionSignature", SigToDict(GetSignature(db, p.DecisionSignatureId)) }
            };
            // Body, query and result text are added only on request, so list views can stay small.
            if (withBody) { d["body"] = p.Body ?? ""; d["query"] = p.Query ?? ""; d["result"] = p.ResultBody ?? ""; }
            return d;
        }

        // ---- PŘEZKUMY ----
        public sealed class Review
        {
            public long Id;
            public long SignatureId;
            public long FirstId;
            public long LastId;
            public string CreatedAt;
            public string From;
            public string To;
            public string Username;
            public string FullName;
            public string Result;
            public string Conclusion;
            public string ContentHash;
            public int? UserId;
            public int Entries;
            public bool ChainOk;
            /// <summary>
            /// Pairs of audit row id and reviewer note. AddReview writes them to GmpReviewItems,
            /// and the list and get methods fill them back in.
            /// </summary>
            public List<KeyValuePair<long, string>> Deviations = new List<KeyValuePair<long, string>>();
        }

        /// <summary>
        /// Writes the review row and all its deviation rows in one transaction. If an insert
        /// throws, the transaction is disposed without Commit and none of the rows remain.
        /// </summary>
        public static long AddReview(ConfigDatabase db, Review rv)
        {
            using (var conn = Open(db))
            using (var tx = conn.BeginTransaction())
            {
                long id;
                using (var cmd = new SQLiteCommand(@"INSERT INTO GmpReviews
                    (created_at, period_from, period_to, user_id, username, full_name, signature_id, result, conclusion, entries,
                     first_id, last_id, chain_ok, content_hash)
                    VALUES (@at, @f, @t, @u, @un, @fn, @sig, @res, @c, @n, @fi, @li, @ok, @h); SELECT last_insert_rowid();", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@at", NowUtc());
                    cmd.Parameters.AddWithValue("@f", rv.From);
                    cmd.Parameters.AddWithValue("@t", rv.To);
                    cmd.Parameters.AddWithValue("@u", (object)rv.UserId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@un", rv.Username ?? "");
                    cmd.Parameters.AddWithValue("@fn", (object)rv.FullName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sig", rv.SignatureId > 0 ? (object)rv.SignatureId : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@res", rv.Result);
                    cmd.Parameters.AddWithValue("@c", (object)rv.Conclusion ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@n", rv.Entries);
                    cmd.Parameters.AddWithValue("@fi", rv.FirstId);
                    cmd.Parameters.AddWithValue("@li", rv.LastId);
                    cmd.Parameters.AddWithValue("@ok", rv.ChainOk ? 1 : 0);
                    cmd.Parameters.AddWithValue("@h", (object)rv.ContentHash ?? DBNull.Value);
                    id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                foreach (var d in rv.Deviations)
                {
                    using (var cmd = new SQLiteCommand("INSERT INTO GmpReviewItems (review_id, audit_id, note) VALUES (@r, @a, @n)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@r", id);
                        cmd.Parameters.AddWithValue("@a", d.Key);
                        cmd.Parameters.AddWithValue("@n", (object)d.Value ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                // rv.Id is set only after a successful commit, so a failed save leaves it
                // unchanged.
                tx.Commit();
                rv.Id = id;
                return id;
            }
        }

        private static Review ReadReview(DbDataReader r)
        {
            return new Review
            {
                Id = Convert.ToInt64(r.GetValue(0)), CreatedAt = S(r, 1), From = S(r, 2), To = S(r, 3),
                UserId = r.IsDBNull(4) ? (int?)null : Convert.ToInt32(r.GetValue(4)),
                Username = S(r, 5), FullName = S(r, 6),
                SignatureId = r.IsDBNull(7) ? 0 : Convert.ToInt64(r.GetValue(7)),
                Result = S(r, 8), Conclusion = S(r, 9),
                Entries = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
                FirstId = r.IsDBNull(11) ? 0 : Convert.ToInt64(r.GetValue(11)),
                LastId = r.IsDBNull(12) ? 0 : Convert.ToInt64(r.GetValue(12)),
                ChainOk = !r.IsDBNull(13) && Convert.ToInt32(r.GetValue(13)) == 1,
                ContentHash = S(r, 14)
            };
        }

        public static List<Review> ListReviews(ConfigDatabase db, int limit)
        {
            var list = new List<Review>();
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, created_at, period_from, period_to, user_id, username, full_name, signature_id, result,
                                            conclusion, entries, first_id, last_id, chain_ok, content_hash FROM GmpReviews ORDER BY id DESC LIMIT @l", conn))
            {
                cmd.Parameters.AddWithValue("@l", Math.Max(1, Math.Min(500, limit)));
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(ReadReview(r));
                if (list.Count > 0)
                {
                    var byId = list.ToDictionary(x => x.Id);
                    // Fetches items for every review with id at or above the smallest loaded one.
                    // Rows for ids not in byId are skipped. Ordering by review_id and audit_id
                    // leaves each Deviations list sorted by audit id.
                    using (var cmd2 = new SQLiteCommand("SELECT review_id, audit_id, note FROM GmpReviewItems WHERE review_id >= @min ORDER BY review_id, audit_id", conn))
                    {
                        cmd2.Parameters.AddWithValue("@min", list.Min(x => x.Id));
                        using (var r = cmd2.ExecuteReader()) while (r.Read())
                        {
                            Review rv;
                            if (byId.TryGetValue(Convert.ToInt64(r.GetValue(0)), out rv))
                                rv.Deviations.Add(new KeyValuePair<long, string>(Convert.ToInt64(r.GetValue(1)), S(r, 2)));
                        }
                    }
                }
            }
            return list;
        }

        public static Review GetReview(ConfigDatabase db, long id)
        {
            using (var conn = Open(db))
            {
                Review rv = null;
                using (var cmd = new SQLiteCommand(@"SELECT id, created_at, period_from, period_to, user_id, username, full_name, signature_id, result,
                                            conclusion, entries, first_id, last_id, chain_ok, content_hash FROM GmpReviews WHERE id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader()) { if (r.Read()) rv = ReadReview(r); }
                }
                // An unknown id returns null before the item query runs.
                if (rv == null) return null;
                using (var cmd2 = new SQLiteCommand("SELECT audit_id, note FROM GmpReviewItems WHERE review_id = @id ORDER BY audit_id", conn))
                {
                    cmd2.Parameters.AddWithValue("@id", id);
                    using (var r = cmd2.ExecuteReader()) while (r.Read())
                        rv.Deviations.Add(new KeyValuePair<long, string>(Convert.ToInt64(r.GetValue(0)), S(r, 1)));
                }
                return rv;
            }
        }

        /// <summary>
        /// Digests all audit rows whose text timestamp lies in the inclusive range [fromUtc,
        /// toUtc], and reports their count and first and last ids. An empty range leaves all three
        /// at 0 and returns the hash of the empty string.
        /// </summary>
        public static string PeriodDigest(ConfigDatabase db, string fromUtc, string toUtc, out int count, out long firstId, out long lastId)
        {
            count = 0; firstId = 0; lastId = 0;
            var sb = new StringBuilder();
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand(@"SELECT id, timestamp, user_id, event_type, entity_key, message, old_value, new_value, success, row_hash
                                                 FROM AuditTrail WHERE timestamp >= @f AND timestamp <= @t ORDER BY id", conn))
            {
                cmd.Parameters.AddWithValue("@f", fromUtc);
                cmd.Parameters.AddWithValue("@t", toUtc);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        long id = Convert.ToInt64(r.GetValue(0));
                        // Rows are read in id order, so firstId is the first id read and lastId
                        // the last id read.
                        if (count == 0) firstId = id;
                        lastId = id;
                        count++;
                        string stored = S(r, 9);
                        // Each row adds "id:hash\n". A row without row_hash gets a hash of its
                        // main fields instead; that hash has no link to earlier rows. Example:
                        // rows 10 and 11 give "10:<hash10>\n11:<hash11>\n".
                        sb.Append(id.ToString(CultureInfo.InvariantCulture)).Append(':').Append(stored ?? Sha256(Canon(S(r, 1), S(r, 2), S(r, 3), S(r, 4), S(r, 5), S(r, 6), S(r, 7), S(r, 8)))).Append('\n');
                    }
                }
            }
            // Adding, removing or re-hashing any row in the range changes this digest, so it can
            // be compared with a review's stored content_hash.
            return Sha256(sb.ToString());
        }

        /// <summary>
        /// Returns the latest period end as text, or null when the schema is not ready or no review
        /// exists. MAX works on text, which gives the latest time only for fixed-width timestamps
        /// like those from NowUtc.
        /// </summary>
        public static string LastReviewedTo(ConfigDatabase db)
        {
            if (!_schemaOk) return null;
            using (var conn = Open(db))
            using (var cmd = new SQLiteCommand("SELECT MAX(period_to) FROM GmpReviews", conn))
            { object o = cmd.ExecuteScalar(); return o == null || o == DBNull.Value ? null : o.ToString(); }
        }

        /// <summary>
        /// Makes a serialisable view with the deviations as auditId/note entries. It looks up the
        /// review's signature, which is null when SignatureId is 0.
        /// </summary>
        public static Dictionary<string, object> ReviewToDict(ConfigDatabase db, Review rv)
        {
            var devs = new List<object>();
            foreach (var d in rv.Deviations) devs.Add(new Dictionary<string, object> { { "auditId", d.Key }, { "note", d.Value ?? "" } });
            return new Dictionary<string, object>
            {
                { "id", rv.Id }, { "createdAt", rv.CreatedAt }, { "from", rv.From }, { "to", rv.To },
                { "username", rv.Username ?? "" }, { "fullName", rv.FullName ?? "" }, { "result", rv.Result }, { "conclusion", rv.Conclusion ?? "" },
                { "entries", rv.Entries }, { "firstId", rv.FirstId }, { "lastId", rv.LastId }, { "chainOk", rv.ChainOk }, { "contentHash", rv.ContentHash ?? "" },
                { "deviations", devs }, { "signature", SigToDict(GetSignature(db, rv.SignatureId)) }
            };
        }
    }
}
