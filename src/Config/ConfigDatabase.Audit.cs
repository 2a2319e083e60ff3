/*
 * Writes and reads the AuditTrail table. AddAuditTrail first offers each entry to
 * GmpStore.InsertAudit on an already open connection, and only falls back to a plain parameterised
 * INSERT when that call returns false. QueryAudit builds its WHERE clause from whichever filters
 * are set and pages by descending id. It then attaches signature details, looked up per row
 * through GmpStore. Every call takes its own connection from OpenConnection.
 */
using System;
using System.Collections.Generic;
using DormeLor.Data;
using DormeLor.Data.Sqlite;

namespace DormeLor.Config
{
    /// <summary>Audit trail: zápis (přes řetěz hashů GMP, je-li schéma připravené) a dotazy.</summary>
    public partial class ConfigDatabase
    {
        /// <summary>
        /// Page size that QueryAudit uses when the caller passes a zero or negative limit.
        /// </summary>
        public const int AuditDefaultLimit = 200;

        /// <summary>Auditní záznam. Chyba zápisu se jen zaloguje – akce, kterou záznam popisuje, už proběhla.</summary>
        public void AddAuditTrail(int? userId, string eventType, string entityType, string entityKey, string message,
            string oldValue = null, string newValue = null, string ipAddress = null, bool success = true, string detailsJson = null)
        {
            // Any exception, whether from opening the connection, from GmpStore or from the
            // INSERT, ends in the log line below and never reaches the caller.
            try
            {
                using (var conn = OpenConnection())
                {
                    // A true return means GmpStore already stored the entry, so returning here
                    // keeps the plain INSERT below from adding a second row.
                    if (GmpStore.InsertAudit(this, conn, userId, eventType, entityType, entityKey, message, oldValue, newValue, ipAddress, success, detailsJson))
                        return;
                    using (var cmd = new SQLiteCommand(@"INSERT INTO AuditTrail
                        (timestamp, user_id, event_type, entity_type, entity_key, message, old_value, new_value, client_ip, success, details_json)
                        VALUES (@ts, @u, @e, @et, @ek, @m, @o, @n, @ip, @s, @d)", conn))
                    {
                        // The timestamp is stored as text, and QueryAudit compares fromUtc and
                        // toUtc against it as strings, so both sides must share one sortable
                        // format.
                        cmd.Parameters.AddWithValue("@ts", GmpStore.NowUtc());
                        cmd.Parameters.AddWithValue("@u", Db(userId));
                        cmd.Parameters.AddWithValue("@e", Db(eventType));
                        cmd.Parameters.AddWithValue("@et", Db(entityType));
                        cmd.Parameters.AddWithValue("@ek", Db(entityKey));
                        cmd.Parameters.AddWithValue("@m", Db(message));
                        cmd.Parameters.AddWithValue("@o", Db(oldValue));
                        cmd.Parameters.AddWithValue("@n", Db(newValue));
                        cmd.Parameters.AddWithValue("@ip", Db(ipAddress));
                        cmd.Parameters.AddWithValue("@s", success ? 1 : 0);
                        cmd.Parameters.AddWithValue("@d", Db(detailsJson));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex) { MyOpcDaServer.Log("[ConfigDB] AddAuditTrail " + eventType + ": " + ex.Message); }
        }

        /// <summary>
        /// Záznamy od nejnovějších. from/to jsou včetně („yyyy-MM-dd HH:mm:ss“ UTC), beforeId &gt; 0 vrací
        /// jen id &lt; beforeId, text hledá v akci, objektu, zprávě i hodnotách; limit ≤ 0 = 200, nejvýš maxLimit.
        /// </summary>
        public List<Dictionary<string, object>> QueryAudit(string user, string text, bool failedOnly, string fromUtc, string toUtc,
            long beforeId, int limit, int maxLimit)
        {
            // Example: limit 0 with maxLimit 100 becomes 200 here and then 100 on the next line; a
            // maxLimit of zero or less leaves any limit uncapped.
            if (limit <= 0) limit = AuditDefaultLimit;
            if (maxLimit > 0 && limit > maxLimit) limit = maxLimit;
            var list = new List<Dictionary<string, object>>();
            // Each pair holds the row's dictionary itself, so adding a signature later changes the
            // entry that is already in list.
            var sigIds = new List<KeyValuePair<Dictionary<string, object>, long>>();
            using (var conn = OpenConnection())
            {
                // When reason or signature_id is absent from the table, NULL is selected in its
                // place, so reader positions 11 and 12 stay fixed.
                var cols = Columns(conn, "AuditTrail");
                bool hasReason = cols.Contains("reason"), hasSig = cols.Contains("signature_id");
                var where = new List<string>();
                using (var cmd = new SQLiteCommand { Connection = conn })
                {
                    if (!string.IsNullOrWhiteSpace(user)) { where.Add("u.username = @user COLLATE NOCASE"); cmd.Parameters.AddWithValue("@user", user.Trim()); }
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        where.Add(@"(a.event_type LIKE @q OR a.entity_type LIKE @q OR a.entity_key LIKE @q OR a.message LIKE @q
                                     OR a.old_value LIKE @q OR a.new_value LIKE @q OR u.username LIKE @q)");
                        // The trimmed text is wrapped in % on both sides, so it matches anywhere
                        // inside any listed column, including the joined username.
                        cmd.Parameters.AddWithValue("@q", "%" + text.Trim() + "%");
                    }
                    if (failedOnly) where.Add("a.success = 0");
                    if (!string.IsNullOrEmpty(fromUtc)) { where.Add("a.timestamp >= @from"); cmd.Parameters.AddWithValue("@from", fromUtc); }
                    if (!string.IsNullOrEmpty(toUtc)) { where.Add("a.timestamp <= @to"); cmd.Parameters.AddWithValue("@to", toUtc); }
                    // Paging cursor: passing the smallest id of the previous page returns the next
                    // older page, because rows are sorted by id descending.
                    if (beforeId > 0) { where.Add("a.id < @before"); cmd.Parameters.AddWithValue("@before", beforeId); }
                    cmd.Parameters.AddWithValue("@limit", limit);
                    cmd.CommandText = @"SELECT a.id, a.timestamp, u.username, a.event_type, a.entity_type, a.entity_key, a.message,
                               a.old_value, a.new_value, a.client_ip, a.success, " + (hasReason ? "a.reason" : "NULL") + ", "
                               + (hasSig ? "a.signature_id" : "NULL") + @"
                        FROM AuditTrail a LEFT JOIN Users u ON u.id = a.user_id"
                        + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY a.id DESC LIMIT @limit";
                    // Each row becomes a dictionary with fixed keys; timestamp and event default
                    // to an empty string, while the other text fields may stay null.
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var d = new Dictionary<string, object>
                            {
                                ["id"] = Convert.ToInt64(r[0]), ["timestamp"] = Str(r[1]) ?? "", ["username"] = Str(r[2]),
                                ["event"] = Str(r[3]) ?? "", ["entityType"] = Str(r[4]), ["entity"] = Str(r[5]),
                                ["message"] = Str(r[6]), ["oldValue"] = Str(r[7]), ["newValue"] = Str(r[8]),
                                ["clientIp"] = Str(r[9]), ["success"] = Int(r[10], 1) == 1
                            };
                            // The reason key is present only for non-null values, so consumers
                            // must treat it as optional.
                            if (Str(r[11]) is string reason) d["reason"] = reason;
                            // Rows with a NULL or non-positive signature id get no lookup and
                            // never receive a signature key.
                            if (!r.IsDBNull(12) && Convert.ToInt64(r[12]) > 0) sigIds.Add(new KeyValuePair<Dictionary<string, object>, long>(d, Convert.ToInt64(r[12])));
                            list.Add(d);
                        }
                }
            }
            // Podpisy až po zavření čtení (GetSignature si otevírá vlastní spojení).
            foreach (var kv in sigIds)
                if (GmpStore.SigToDict(GmpStore.GetSignature(this, kv.Value)) is Dictionary<string, object> sig) kv.Key["signature"] = sig;
            return list;
        }
    }
}
