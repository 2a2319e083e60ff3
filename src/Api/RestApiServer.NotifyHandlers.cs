/*
 * Serves the REST endpoints for archived tag names and notification settings, and holds helpers
 * that turn archive targets to and from JSON dictionaries. Reads take values from the database's
 * system settings and from NotificationSender loaders, then build nested dictionaries that ToJson
 * sends. Writes parse the body with FromJson and store each value under a "notify.*" system
 * setting; contacts and SMS recipients are each stored as one JSON string. The test endpoints
 * build a temporary mail or SMS config from the form, or load the stored one, send once, and write
 * an audit entry. Every handler catches its own exceptions and answers 500 with the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers.Output;
using DormeLor.Drivers.Processing;

namespace DormeLor.Api
{
    /// <summary>
    /// RestApiServer – historie archivovaných dat, tagu/aliasů, notifikace (mail/SMS/kontakty).
    /// </summary>
    public partial class RestApiServer
    {
        // Tags that already have archived history, with their aliases.
        private void HandleGetArchivedTagNames(ApiResponse resp)
        {
            // The outer try turns any failure in config loading, alias lookup or serialisation
            // into a 500 reply; failures in the history reader alone are handled by the inner
            // catch.
            try
            {
                // Only the "sqlite" archive target is asked for its history, whatever other
                // targets the archive config holds.
                var target = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database).GetTarget("sqlite");
                List<string> items;
                // If the history reader throws, for example because no archive exists yet, the
                // endpoint still answers 200 with an empty tag list instead of an error.
                try { items = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Tags(target); }
                catch { items = new List<string>(); }
                // Scope filtering runs only when a scope is set; otherwise every archived tag is
                // returned.
                if (_scope != null) items = items.FindAll(InScope);
                // The alias table is built once per request and reused for every tag in the loop
                // below.
                var aliases = AliasByItem();
                var map = new Dictionary<string, object>();
                foreach (var it in items)
                {
                    // Tags without an alias are left out of the map, so the client gets only
                    // tag-to-alias pairs that exist, keyed by the archived tag name.
                    var a = ArchiveAlias(it, aliases);
                    if (a != null) map[it] = a;
                }
                // The reply has two fields: "items", the filtered tag list, and "aliases", an
                // object from tag name to alias.
                SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "items", items }, { "aliases", map } }));
            }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] GetArchivedTagNames", ex); SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } })); }
        }

        // ---------------------------------------------------------------
        // Archive target helpers
        // ---------------------------------------------------------------
        /// <summary>Serialise an ArchiveTarget (incl. SSH tunnel) for the REST API.</summary>
        private static Dictionary<string, object?> ArchiveTargetToJson(DormeLor.Drivers.Output.Archive.ArchiveTargetConfig t) => new()
        {
            { "kind", t.Kind },
            { "enabled", t.Enabled },
            { "host", t.Host ?? "" },
            { "port", t.Port },
            { "database", t.Database ?? "" },
            { "user", t.User ?? "" },
            { "password", t.Password ?? "" },
            { "table", t.Table ?? "" },
            { "connectionString", t.ConnectionString ?? "" },
            { "filePath", t.FilePath ?? "" },
            { "url", t.Url ?? "" },
            { "org", t.Org ?? "" },
            { "bucket", t.Bucket ?? "" },
            { "token", t.Token ?? "" },
            { "measurement", t.Measurement ?? "" },
            { "ssh", SshToJson(t.Ssh) }
        };

        /// <summary>
        /// A null tunnel config is replaced by a fresh default one, so the JSON always holds an
        /// "ssh" object with every key. A stored port of zero or less is reported as DefaultPort,
        /// and "auth" comes from UsesKey, not from a stored string.
        /// </summary>
        private static Dictionary<string, object?> SshToJson(DormeLor.Drivers.Output.Archive.SshTunnelConfig? s)
        {
            if (s == null) s = new DormeLor.Drivers.Output.Archive.SshTunnelConfig();
            return new Dictionary<string, object?>
            {
                { "enabled", s.Enabled },
                { "host", s.Host ?? "" },
                { "port", s.Port > 0 ? s.Port : DormeLor.Drivers.Output.Archive.SshTunnelConfig.DefaultPort },
                { "user", s.User ?? "" },
                { "auth", s.UsesKey ? "key" : "password" },
                { "password", s.Password ?? "" },
                { "keyFile", s.KeyFile ?? "" },
                { "keyData", s.KeyData ?? "" },
                { "keyPassphrase", s.KeyPassphrase ?? "" },
                { "hostKey", s.HostKeyFingerprint ?? "" }
            };
        }

        /// <summary>
        /// Applies a partial update: only keys present in the dictionary change the target, and
        /// absent keys keep their current values. The port is clamped to 0..65535, so 70000 becomes
        /// 65535 and -5 becomes 0. Table and measurement pass "ArchiveData" and "industry" to
        /// NotifyStr as the fallback value.
        /// </summary>
        private static void ApplyArchiveTargetJson(DormeLor.Drivers.Output.Archive.ArchiveTargetConfig t, Dictionary<string, object?> d)
        {
            if (d.ContainsKey("enabled")) t.Enabled = NotifyBool(d, "enabled");
            if (d.ContainsKey("host")) t.Host = NotifyStr(d, "host");
            if (d.ContainsKey("port")) t.Port = Clamp(NotifyInt(d, "port", t.Port), 0, 65535);
            if (d.ContainsKey("database")) t.Database = NotifyStr(d, "database");
            if (d.ContainsKey("user")) t.User = NotifyStr(d, "user");
            if (d.ContainsKey("password")) t.Password = NotifyStr(d, "password");
            if (d.ContainsKey("table")) t.Table = NotifyStr(d, "table", "ArchiveData");
            if (d.ContainsKey("connectionString")) t.ConnectionString = NotifyStr(d, "connectionString");
            if (d.ContainsKey("filePath")) t.FilePath = NotifyStr(d, "filePath");
            if (d.ContainsKey("url")) t.Url = NotifyStr(d, "url");
            if (d.ContainsKey("org")) t.Org = NotifyStr(d, "org");
            if (d.ContainsKey("bucket")) t.Bucket = NotifyStr(d, "bucket");
            if (d.ContainsKey("token")) t.Token = NotifyStr(d, "token");
            if (d.ContainsKey("measurement")) t.Measurement = NotifyStr(d, "measurement", "industry");
            if (d.ContainsKey("ssh"))
            {
                // An "ssh" value that is not a JSON object is ignored, and the tunnel settings
                // stay as they were.
                var sd = d["ssh"] as Dictionary<string, object?>;
                if (sd != null)
                {
                    // The tunnel config is created before the update is applied, so a target that
                    // had no tunnel can receive one from a partial "ssh" object.
                    if (t.Ssh == null) t.Ssh = new DormeLor.Drivers.Output.Archive.SshTunnelConfig();
                    ApplySshJson(t.Ssh, sd);
                }
            }
        }

        private static void ApplySshJson(DormeLor.Drivers.Output.Archive.SshTunnelConfig s, Dictionary<string, object?> d)
        {
            if (d.ContainsKey("enabled")) s.Enabled = NotifyBool(d, "enabled");
            if (d.ContainsKey("host")) s.Host = NotifyStr(d, "host");
            // Unlike the target port, the tunnel port is clamped to 1..65535, so a sent 0 is
            // stored as 1.
            if (d.ContainsKey("port")) s.Port = Clamp(NotifyInt(d, "port", s.Port), 1, 65535);
            if (d.ContainsKey("user")) s.User = NotifyStr(d, "user");
            // Auth is reduced to two values: "key" in any letter case gives "key", and any other
            // value, such as "pubkey" or "", gives "password".
            if (d.ContainsKey("auth")) { var am = NotifyStr(d, "auth", "password"); s.Auth = string.Equals(am, "key", StringComparison.OrdinalIgnoreCase) ? "key" : "password"; }
            if (d.ContainsKey("password")) s.Password = NotifyStr(d, "password");
            if (d.ContainsKey("keyFile")) s.KeyFile = NotifyStr(d, "keyFile");
            if (d.ContainsKey("keyData")) s.KeyData = NotifyStr(d, "keyData");
            if (d.ContainsKey("keyPassphrase")) s.KeyPassphrase = NotifyStr(d, "keyPassphrase");
            if (d.ContainsKey("hostKey")) s.HostKeyFingerprint = NotifyStr(d, "hostKey");
        }

        /// <summary>
        /// Bounds v to the closed range [min, max]. For example, Clamp(0, 1, 65535) gives 1,
        /// Clamp(80, 1, 65535) gives 80, and Clamp(99999, 1, 65535) gives 65535.
        /// </summary>
        private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

        /// <summary>Parses a timestamp as UTC; null when empty or unparsable.</summary>
        private static DateTime? ParseUtc(string s)
        {
            // Blank or whitespace-only input returns null without trying to parse it.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // one with an offset, so "10:00+02:00" yields 08:00 UTC; parsing uses the invariant
            // culture, so the server's locale does not change the result.
            if (DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)) return d;
            return null;
        }

        // ---------------------------------------------------------------
        // Notifications (SMTP email + SMS gateway, alarm alerts)
        // ---------------------------------------------------------------
        private void HandleGetNotificationSettings(ApiResponse resp)
        {
            try
            {
                int port;
                // A stored port that is not a number, or is zero or less, is reported as 587, so
                // the client never sees an invalid port.
                if (!int.TryParse(_database.GetSystemSetting("notify.mail.port", "587"), out port) || port <= 0) port = 587;
                // A flag counts as on only when its stored text equals "true" in any letter case;
                // any other text reads as off. The default templates are sent along so the client
                // can show them or restore them.
                var mail = new Dictionary<string, object?> {
                    { "enabled", string.Equals(_database.GetSystemSetting("notify.mail.enabled", "false"), "true", StringComparison.OrdinalIgnoreCase) },
                    { "host", _database.GetSystemSetting("notify.mail.host", "") }, { "port", port },
                    // Výchozí TLS ZAPNUTO – bezpečnější; vypnutí je vědomá volba pro servery bez TLS.
                    { "ssl", string.Equals(_database.GetSystemSetting("notify.mail.ssl", "true"), "true", StringComparison.OrdinalIgnoreCase) },
                    { "user", _database.GetSystemSetting("notify.mail.user", "") }, { "password", _database.GetSystemSetting("notify.mail.password", "") },
                    { "from", _database.GetSystemSetting("notify.mail.from", "") }, { "to", _database.GetSystemSetting("notify.mail.to", "") },
                    { "subjectTemplate", DormeLor.Drivers.Output.NotificationSender.LoadMail(_database).SubjectTemplate },
                    { "bodyTemplate", DormeLor.Drivers.Output.NotificationSender.LoadMail(_database).BodyTemplate },
                    { "defaultSubjectTemplate", "{level}: {name}" }, { "defaultBodyTemplate", "{message}\r\n\r\nTag:      {tag}\r\nPopis:    {description}\r\nHodnota:  {value}\r\nMez:      {limit}\r\nČas:      {time}\r\nServer:   {server}\r\n\r\n-- \r\n{source}" } };
                // Some SMS fields come from the parsed SmsGatewayConfig, and others are read
                // straight from the raw settings with their own fallbacks, such as POST for the
                // method and application/json for the content type.
                var sms = DormeLor.Drivers.Output.NotificationSender.LoadSms(_database);
                var smsD = new Dictionary<string, object?> {
                    { "enabled", string.Equals(_database.GetSystemSetting("notify.sms.enabled", "false"), "true", StringComparison.OrdinalIgnoreCase) },
                    { "url", sms.Url }, { "localGateway", sms.LocalGateway }, { "method", _database.GetSystemSetting("notify.sms.method", "POST") }, { "user", _database.GetSystemSetting("notify.sms.user", "") },
                    { "password", _database.GetSystemSetting("notify.sms.password", "") },
                    { "apiKeyHeader", sms.ApiKeyHeader }, { "apiKey", sms.ApiKey }, { "tlsFingerprint", sms.TlsFingerprint },
                    { "to", _database.GetSystemSetting("notify.sms.to", "") },
                    { "contentType", _database.GetSystemSetting("notify.sms.contentType", "application/json") },
                    { "bodyTemplate", _database.GetSystemSetting("notify.sms.bodyTemplate", "{\"phone\":\"{phone}\",\"message\":\"{message}\",\"recipient\":\"{name}\",\"source\":\"{source}\"}") },
                    { "statusIntervalSec", DormeLor.Drivers.Output.NotificationSender.LoadSms(_database).StatusIntervalSec } };
                // SMS recipients: structured [{name, phone, active}] from the system setting.
                smsD["recipients"] = LoadRecipientsForJson();
                // Kontakty (per-kontakt notifikace) včetně bloků, za které notifikují.
                var contacts = new List<object>();
                // Each contact's block ids are boxed into a List<object> so they serialise as a
                // plain JSON array; null text fields are sent as empty strings.
                foreach (var c in DormeLor.Drivers.Output.NotificationSender.LoadContactsOrMigrate(_database))
                    contacts.Add(new Dictionary<string, object?> {
                        { "id", c.Id ?? "" }, { "firstName", c.FirstName ?? "" }, { "lastName", c.LastName ?? "" },
                        { "email", c.Email ?? "" }, { "phone", c.Phone ?? "" }, { "notifyEmail", c.NotifyEmail }, { "notifySms", c.NotifySms },
                        { "allBlocks", c.AllBlocks }, { "blocks", c.Blocks.Select<int, object>(b => b).ToList() } });
                // The reply has three sections, "mail", "sms" and "contacts", which match the
                // sections that the set handler accepts.
                SendJson(resp, 200, ToJson(new Dictionary<string, object?> { { "mail", mail }, { "sms", smsD }, { "contacts", contacts } }));
            }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] GetNotificationSettings", ex); SendJson(resp, 500, ToJson(new Dictionary<string, object?> { { "error", ex.Message } })); }
        }

        private void HandleSetNotificationSettings(ApiResponse resp, string body, UserContext? userCtx)
        {
            try
            {
                // A body that does not parse to a JSON object is rejected with 400 before any
                // setting is written.
                var data = FromJson<Dictionary<string, object?>>(body);
                if (data == null) { SendJson(resp, 400, ToJson(new Dictionary<string, object?> { { "error", "Neplatný JSON" } })); return; }
                // A section is applied only when it is present and is a JSON object. Inside it,
                // every field except the two templates is written each time, so the client must
                // send the whole section; the templates keep their stored values when their keys
                // are absent.
                if (data.ContainsKey("mail") && data["mail"] is Dictionary<string, object?> m)
                {
                    _database.SetSystemSetting("notify.mail.enabled", NotifyBool(m, "enabled") ? "true" : "false", "Notifications");
                    _database.SetSystemSetting("notify.mail.host", NotifyStr(m, "host"), "Notifications");
                    // The port is stored as text, exactly as received with "587" as the fallback;
                    // the read handler later turns an invalid value back into 587.
                    _database.SetSystemSetting("notify.mail.port", NotifyStr(m, "port", "587"), "Notifications");
                    _database.SetSystemSetting("notify.mail.ssl", NotifyBool(m, "ssl") ? "true" : "false", "Notifications");
                    _database.SetSystemSetting("notify.mail.user", NotifyStr(m, "user"), "Notifications");
                    _database.SetSystemSetting("notify.mail.password", NotifyStr(m, "password"), "Notifications");
                    _database.SetSystemSetting("notify.mail.from", NotifyStr(m, "from"), "Notifications");
                    _database.SetSystemSetting("notify.mail.to", NotifyStr(m, "to"), "Notifications");
                    if (m.ContainsKey("subjectTemplate")) _database.SetSystemSetting("notify.mail.subjectTemplate", NotifyStr(m, "subjectTemplate"), "Notifications");
                    if (m.ContainsKey("bodyTemplate")) _database.SetSystemSetting("notify.mail.bodyTemplate", NotifyStr(m, "bodyTemplate"), "Notifications");
                }
                if (data.ContainsKey("sms") && data["sms"] is Dictionary<string, object?> s)
                {
                    _database.SetSystemSetting("notify.sms.enabled", NotifyBool(s, "enabled") ? "true" : "false", "Notifications");
                    _database.SetSystemSetting("notify.sms.url", NotifyStr(s, "url"), "Notifications");
                    // Any method other than GET in any letter case, including an empty one, is
                    // stored as "POST".
                    _database.SetSystemSetting("notify.sms.method", string.Equals(NotifyStr(s, "method"), "GET", StringComparison.OrdinalIgnoreCase) ? "GET" : "POST", "Notifications");
                    _database.SetSystemSetting("notify.sms.user", NotifyStr(s, "user"), "Notifications");
                    _database.SetSystemSetting("notify.sms.password", NotifyStr(s, "password"), "Notifications");
                    _database.SetSystemSetting("notify.sms.apiKeyHeader", NotifyStr(s, "apiKeyHeader"), "Notifications");
                    _database.SetSystemSetting("notify.sms.apiKey", NotifyStr(s, "apiKey"), "Notifications");
                    // The TLS fingerprint passes through NormalizeFingerprint before it is stored,
                    // and it is written only when the key is present, so leaving it out keeps the
                    // stored fingerprint.
                    if (s.ContainsKey("tlsFingerprint")) _database.SetSystemSetting("notify.sms.tlsFingerprint", DormeLor.Drivers.Output.NotificationSender.NormalizeFingerprint(NotifyStr(s, "tlsFingerprint")), "Notifications");
                    _database.SetSystemSetting("notify.sms.to", NotifyStr(s, "to"), "Notifications");
                    _database.SetSystemSetting("notify.sms.contentType", NotifyStr(s, "contentType", "application/json"), "Notifications");
                    _database.SetSystemSetting("notify.sms.bodyTemplate", NotifyStr(s, "bodyTemplate", "{\"phone\":\"{phone}\",\"message\":\"{message}\",\"recipient\":\"{name}\",\"source\":\"{source}\"}"), "Notifications");
                    // The interval is written with the invariant culture, so the stored text
                    // parses the same way on any server locale.
                    if (s.ContainsKey("statusIntervalSec")) _database.SetSystemSetting("notify.sms.statusIntervalSec", NotifyInt(s, "statusIntervalSec", NotificationSender.DefaultSmsStatusIntervalSec).ToString(CultureInfo.InvariantCulture), "Notifications");
                    // Recipients come as a list of {name, phone, active} → stored as one JSON value.
                    if (s.ContainsKey("recipients")) _database.SetSystemSetting("notify.sms.recipients", RecipientsToJson(s["recipients"]), "Notifications");
                }
                // Kontakty notifikací — seznam se posílá celý; kontakt bez údaje o blocích
                // převezme bloky z uloženého kontaktu se stejným ID.
                if (data.ContainsKey("contacts") && data["contacts"] is List<object> clist)
                {
                    // Stored contacts are loaded only so that their block settings can be carried
                    // over for clients that do not send block data.
                    var existing = DormeLor.Drivers.Output.NotificationSender.LoadContacts(_database) ?? new List<DormeLor.Drivers.Output.NotifyContact>();
                    // The id lookup ignores letter case, and contacts with an empty id are
                    // skipped; if two stored contacts share an id, the later one wins.
                    var byId = new Dictionary<string, DormeLor.Drivers.Output.NotifyContact>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ec in existing) if (!string.IsNullOrEmpty(ec.Id)) byId[ec.Id] = ec;
                    // Existující bloky vizualizace (kontakt smí notifikovat jen za bloky, které v systému jsou).
                    var validBlocks = new HashSet<long>();
                    // A contact may list only blocks that exist now; ids of deleted blocks are
                    // dropped on save.
                    foreach (var b in VisuStore.GetVisuBlocks(_database)) validBlocks.Add(b.Id);
                    var list = new List<DormeLor.Drivers.Output.NotifyContact>();
                    // The incoming list replaces the stored one entirely; entries that are not
                    // JSON objects are skipped without an error.
                    foreach (var item in clist)
                    {
                        if (!(item is Dictionary<string, object?> d)) continue;
                        var c = new DormeLor.Drivers.Output.NotifyContact
                        {
                            Id = NotifyStr(d, "id").Trim(),
                            FirstName = NotifyStr(d, "firstName").Trim(), LastName = NotifyStr(d, "lastName").Trim(),
                            Email = NotifyStr(d, "email").Trim(), Phone = NotifyStr(d, "phone").Trim(),
                            NotifyEmail = NotifyBool(d, "notifyEmail"), NotifySms = NotifyBool(d, "notifySms")
                        };
                        // When "allBlocks" is sent, the block list comes only from this request.
                        // With allBlocks false and blocks [3, "3", 99], where only block 3 exists,
                        // the result is [3]: the string "3" parses to the same id, the duplicate
                        // is skipped, and 99 is not a known block.
                        if (d.ContainsKey("allBlocks"))
                        {
                            c.AllBlocks = NotifyBool(d, "allBlocks");
                            if (!c.AllBlocks && d.TryGetValue("blocks", out var blocksRaw) && blocksRaw is List<object> blist)
                                foreach (var b in blist)
                                    if (b != null && int.TryParse(Convert.ToString(b, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bid)
                                        && validBlocks.Contains(bid) && !c.Blocks.Contains(bid)) c.Blocks.Add(bid);
                        }
                        else if (c.Id.Length > 0 && byId.TryGetValue(c.Id, out var prev)) // zastaralý klient bez block pickeru: bloky beze změny
                        {
                            // A client that sends no "allBlocks" keeps the stored block choice for
                            // a contact with a matching id; a new or id-less contact keeps the
                            // NotifyContact defaults.
                            c.AllBlocks = prev.AllBlocks;
                            c.Blocks = prev.Blocks;
                        }
                        list.Add(c);
                    }
                    // Contacts with neither an email address nor a phone number are dropped,
                    // because no message could reach them.
                    list.RemoveAll(c => c.Email.Length == 0 && c.Phone.Length == 0);
                    // Ids are ensured only after empty contacts are dropped, and the result
                    // replaces the whole "notify.contacts" setting as one JSON string.
                    DormeLor.Drivers.Output.NotificationSender.EnsureContactIds(list);
                    _database.SetSystemSetting("notify.contacts", DormeLor.Drivers.Output.NotificationSender.ContactsToJson(list), "Notifications");
                }
                // The audit entry is written only when a user context exists, and it is written
                // even if the body held none of the known sections.
                if (userCtx != null) _database.AddAuditTrail(userCtx.UserId, "NOTIFY_CONFIG", "Notifications", "settings", "Nastavení notifikací (SMTP/SMS) uloženo", null, null, userCtx.ClientIp, true);
                SendJson(resp, 200, ToJson(new Dictionary<string, object?> { { "success", true } }));
            }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] SetNotificationSettings", ex); SendJson(resp, 500, ToJson(new Dictionary<string, object?> { { "error", ex.Message } })); }
        }

        /// <summary>
        /// The feature check runs before the try block, so when it reports the SMS feature as
        /// missing, the handler returns without parsing the body or sending.
        /// </summary>
        private void HandleTestSms(ApiResponse resp, string body, UserContext? userCtx)
        {
            if (FeatureMissing(resp, "SMS")) return;
            try
            {
                var data = FromJson<Dictionary<string, object?>>(body);
                DormeLor.Drivers.Output.SmsGatewayConfig cfg;
                // With an "sms" object in the body, the test uses the unsaved form values;
                // otherwise it loads the stored gateway config. Form recipients go through
                // RecipientsToJson and then ParseRecipients, so they are filtered the same way as
                // stored ones.
                if (data != null && data.ContainsKey("sms") && data["sms"] is Dictionary<string, object?> sd)
                    cfg = new DormeLor.Drivers.Output.SmsGatewayConfig
                    {
                        Enabled = NotifyBool(sd, "enabled"), Url = NotifyStr(sd, "url"),
                        Method = string.Equals(NotifyStr(sd, "method"), "GET", StringComparison.OrdinalIgnoreCase) ? "GET" : "POST",
                        User = NotifyStr(sd, "user"),
                        Password = NotifyStr(sd, "password"), ApiKeyHeader = NotifyStr(sd, "apiKeyHeader"), ApiKey = NotifyStr(sd, "apiKey"),
                        TlsFingerprint = NotifyStr(sd, "tlsFingerprint"),
                        To = NotifyStr(sd, "to"),
                        ContentType = NotifyStr(sd, "contentType", "application/json"),
                        BodyTemplate = NotifyStr(sd, "bodyTemplate", "{\"phone\":\"{phone}\",\"message\":\"{message}\",\"recipient\":\"{name}\",\"source\":\"{source}\"}"),
                        Recipients = sd.ContainsKey("recipients") ? DormeLor.Drivers.Output.NotificationSender.ParseRecipients(RecipientsToJson(sd["recipients"])) : new List<DormeLor.Drivers.Output.SmsRecipient>()
                    };
                else
                    cfg = DormeLor.Drivers.Output.NotificationSender.LoadSms(_database);
                // The test text falls back to a fixed message when the body does not supply one.
                string msg = NotifyStr(data, "message", "Test SMS z INDUSTRY");
                string? phone = NotifyStr(data, "phone", null!);
                // A blank phone number is turned into null before SendSms, so whitespace is never
                // sent as a target number.
                if (string.IsNullOrWhiteSpace(phone)) phone = null;
                string? err;
                // SendSms reports failure through its return value and the err text, not by
                // throwing.
                bool ok = DormeLor.Drivers.Output.NotificationSender.SendSms(cfg, msg, phone, out err);
                if (userCtx != null) _database.AddAuditTrail(userCtx.UserId, "NOTIFY_TEST", "Notifications", "sms", ok ? "Testovací SMS odeslána" : "Testovací SMS selhala: " + err, null, null, userCtx.ClientIp, ok);
                // A failed send gets 502, which sets a gateway error apart from the 500 that an
                // exception in this handler produces.
                SendJson(resp, ok ? 200 : 502, ToJson(new Dictionary<string, object?> { { "success", ok }, { "error", err ?? "" } }));
            }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] TestSms", ex); SendJson(resp, 500, ToJson(new Dictionary<string, object?> { { "success", false }, { "error", ex.Message } })); }
        }

        /// <summary>
        /// As with SMS, the EMAIL feature check happens before the body is read.
        /// </summary>
        private void HandleTestMail(ApiResponse resp, string body, UserContext? userCtx)
        {
            if (FeatureMissing(resp, "EMAIL")) return;
            try
            {
                var data = FromJson<Dictionary<string, object?>>(body);
                DormeLor.Drivers.Output.MailConfig cfg;
                if (data != null && data.ContainsKey("mail") && data["mail"] is Dictionary<string, object?> md)
                {
                    // ssl default true (bezpečné výchozí);
                    // chybějící nebo neplatný port → 587.
                    int p = NotifyInt(md, "port", 587);
                    // A port of zero or less in the form falls back to 587, matching how the read
                    // handler treats a stored port.
                    if (p <= 0) p = 587;
                    cfg = new DormeLor.Drivers.Output.MailConfig
                    {
                        Enabled = NotifyBool(md, "enabled"), Host = NotifyStr(md, "host"), Port = p,
                        Ssl = !md.ContainsKey("ssl") || NotifyBool(md, "ssl"),
                        User = NotifyStr(md, "user"), Password = NotifyStr(md, "password"),
                        From = NotifyStr(md, "from"), To = NotifyStr(md, "to")
                    };
                }
                else
                    cfg = DormeLor.Drivers.Output.NotificationSender.LoadMail(_database);
                // Optional recipient override from the form (lets you test without saving it).
                string? formTo = NotifyStr(data, "to", null!);
                // A top-level "to" in the body, outside the "mail" object, overrides the
                // recipients of whichever config was chosen, so a test can go to another address
                // without saving it.
                if (!string.IsNullOrWhiteSpace(formTo) && cfg != null) cfg.To = formTo;
                string subject = NotifyStr(data, "subject", "Test notifikace – INDUSTRY");
                string message = NotifyStr(data, "message", "Testovací e-mail z INDUSTRY. Pokud vám dorazil, alarmové notifikace přes SMTP fungují.");
                // Test se vzorem: šablony z formuláře (nebo uložené) vykreslí ukázkovou notifikaci —
                // uživatel vidí, jak šablona produkuje mail. Bez "sample" se pošle prostý test.
                if (data != null && NotifyBool(data, "sample") && cfg != null)
                {
                    // Templates come from the form's "mail" object when its keys are present, and
                    // from the saved config otherwise.
                    var mailData = data.ContainsKey("mail") ? data["mail"] as Dictionary<string, object?> : null;
                    var savedCfg = DormeLor.Drivers.Output.NotificationSender.LoadMail(_database);
                    string subj = mailData != null && mailData.ContainsKey("subjectTemplate") ? NotifyStr(mailData, "subjectTemplate") : savedCfg.SubjectTemplate;
                    string body2 = mailData != null && mailData.ContainsKey("bodyTemplate") ? NotifyStr(mailData, "bodyTemplate") : savedCfg.BodyTemplate;
                    // Blank templates fall back to the same defaults that the read handler reports
                    // as defaultSubjectTemplate and defaultBodyTemplate.
                    if (string.IsNullOrWhiteSpace(subj)) subj = "{level}: {name}";
                    if (string.IsNullOrWhiteSpace(body2)) body2 = "{message}\r\n\r\nTag:      {tag}\r\nPopis:    {description}\r\nHodnota:  {value}\r\nMez:      {limit}\r\nČas:      {time}\r\nServer:   {server}\r\n\r\n-- \r\n{source}";
                    // Sample alarm values fill the placeholders, and the subject gets a "[TEST] "
                    // prefix so the rendered mail is marked as a test.
                    var values = AlarmDriver.SampleNotifyValues();
                    subject = "[TEST] " + DormeLor.Drivers.Output.NotificationSender.FillTemplate(subj, values);
                    message = DormeLor.Drivers.Output.NotificationSender.FillTemplate(body2, values);
                }
                string? err;
                // As with SMS, the outcome comes from the return value and err; the audit entry
                // records the error text when the send fails.
                bool ok = DormeLor.Drivers.Output.NotificationSender.SendMail(cfg, subject, message, out err);
                if (userCtx != null) _database.AddAuditTrail(userCtx.UserId, "NOTIFY_TEST", "Notifications", "mail", ok ? "Testovací e-mail odeslán" : "Testovací e-mail selhal: " + err, null, null, userCtx.ClientIp, ok);
                SendJson(resp, ok ? 200 : 502, ToJson(new Dictionary<string, object?> { { "success", ok }, { "error", err ?? "" } }));
            }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] TestMail", ex); SendJson(resp, 500, ToJson(new Dictionary<string, object?> { { "success", false }, { "error", ex.Message } })); }
        }

        // SMS recipient helpers (stored as one JSON value under notify.sms.recipients).

        private List<Dictionary<string, object?>> LoadRecipientsForJson()
        {
            // A missing setting is read as "", and whatever ParseRecipients returns for it is what
            // the client sees, normally an empty list.
            var list = new List<Dictionary<string, object?>>();
            // Null names and phones become empty strings, so each entry always has the three keys
            // the client expects.
            foreach (var r in DormeLor.Drivers.Output.NotificationSender.ParseRecipients(_database.GetSystemSetting("notify.sms.recipients", "")))
                list.Add(new Dictionary<string, object?> { { "name", r.Name ?? "" }, { "phone", r.Phone ?? "" }, { "active", r.Active } });
            return list;
        }

        // JSON encoder for the recipient list (values arrive as deserialised object?).
        private static string RecipientsToJson(object? raw)
        {
            // Input that is not a JSON array encodes to "[]", which clears the stored recipients.
            var list = raw as List<object>;
            if (list == null) return "[]";
            var sb = new StringBuilder("[");
            bool first = true;
            // For example, [{"name":" A ","phone":" 123 ","active":true}, {"phone":""}] encodes to
            // [{"name":"A","phone":"123","active":true}]: values are trimmed, and the entry
            // without a phone is dropped.
            foreach (var item in list)
            {
                if (!(item is Dictionary<string, object?> d)) continue;
                string phone = NotifyStr(d, "phone", "").Trim();
                if (string.IsNullOrWhiteSpace(phone)) continue;
                // The comma is written before every entry except the first kept one, so skipped
                // entries never leave a stray separator.
                if (!first) sb.Append(',');
                first = false;
                // The doubled braces in the format string produce literal JSON braces, and both
                // text values are escaped with JsonEsc.
                sb.AppendFormat("{{\"name\":\"{0}\",\"phone\":\"{1}\",\"active\":{2}}}", JsonEsc(NotifyStr(d, "name", "").Trim()), JsonEsc(phone), NotifyBool(d, "active") ? "true" : "false");
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string JsonEsc(string s)
        {
            // The backslash is replaced first so that the backslashes added for quotes are not
            // doubled; a"b becomes a\"b, and line breaks become spaces.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        // Current credit from the SMS gateway.
        private void HandleGetSmsCredit(ApiResponse resp)
        {
            try
            {
                string? credit; string? err;
                // The credit query always uses the stored gateway config, never unsaved form
                // values.
                var cfg = DormeLor.Drivers.Output.NotificationSender.LoadSms(_database);
                // FetchGatewayCredit reports failure through its return value and err rather than
                // by throwing.
                bool ok = DormeLor.Drivers.Output.NotificationSender.FetchGatewayCredit(cfg, out credit, out err);
                // A failed credit query still answers 200, with "ok" false and the error text;
                // only an exception in this handler gives 500.
                SendJson(resp, 200, ToJson(new Dictionary<string, object?> { { "ok", ok }, { "credit", credit ?? "" }, { "error", err ?? "" } }));
            }
            catch (Exception ex) { SendJson(resp, 500, ToJson(new Dictionary<string, object?> { { "ok", false }, { "error", ex.Message } })); }
        }
    }
}
