/*
 * Handles the gateway preview, bridge management, platform item listing and GMP electronic signing
 * REST endpoints. GwPreview gets sample data from one of four places: the request body, a one-off
 * HTTP query, the driver's captured message buffer or a short live MQTT subscription. It parses
 * that data, proposes platform items from the flattened values and evaluates the requested test
 * addresses against it. The bridge save and delete methods write to the database, add an audit
 * entry and then ask the driver manager to reload bridges. GmpCategory decides which mutating
 * requests need a signature. GmpSign checks the signer's password, throttles each user's failed
 * attempts through the shared _gmpSignFails map (always locked on itself) and stores the
 * signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Processing;

namespace DormeLor.Api
{
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Náhled dat brány: vzorek z požadavku, dotaz HTTP, buffer zpráv nebo živý odběr MQTT.
        /// Vrací návrh položek platformy a výsledky testů zadaných adres.
        /// </summary>

        private void GwPreview(ApiResponse resp, string body)
        {
            // The request carries connectionId (a stored connection), config (overrides, or a
            // whole unsaved connection), body (inline sample data), format and topic (narrows
            // which source or message is used).
            Dictionary<string, object> o = GatewayJson.Object(body);
            int cid = GatewayJson.Int(o, "connectionId");
            string type = GatewayStore.CanonicalType(GatewayJson.Str(o, "type"));
            PayloadFormat fmt = Payload.ParseFormat(GatewayJson.Str(o, "format"));
            string text = GatewayJson.Str(o, "body");
            string sub = GatewayJson.Str(o, "topic") ?? "";
            string contentType = "";
            string sourceLabel = "";
            var messages = new List<object>();  // všechny zprávy bufferu (MQTT), kvůli vyplnění adresy odběru

            GatewayConnection tmp = null;
            // A stored connection wins over the requested type, so the rest of the preview follows
            // the saved connection's Type.
            if (cid > 0) { GatewayStore.GetGatewayTags(_database, cid, out tmp); if (tmp != null) type = tmp.Type; }

            if (o.TryGetValue("config", out object co) && co is Dictionary<string, object> cd)
            {
                // With no stored connection, a throwaway connection named "test" with a 5000 ms
                // timeout is built, so an unsaved configuration can be previewed.
                if (tmp == null) tmp = new GatewayConnection { Type = type, Name = "test", TimeoutMs = 5000 };
                foreach (var kv in cd)
                {
                    // A secret key sent with an empty value is skipped, so a blank secret field
                    // keeps the stored value instead of erasing it; a non-empty secret does
                    // override it.
                    if (Array.IndexOf(SecretKeys, kv.Key.ToLowerInvariant()) >= 0 && string.IsNullOrEmpty(kv.Value?.ToString())) continue;
                    tmp.Config[kv.Key] = kv.Value;
                }
                // Host, port and timeout override the connection only when non-empty or positive;
                // zero or negative values keep the current settings.
                string host = GatewayJson.Str(o, "host");
                if (!string.IsNullOrEmpty(host)) tmp.Host = host.Trim();
                int port = GatewayJson.Int(o, "port");
                if (port > 0) tmp.Port = port;
                int timeout = GatewayJson.Int(o, "timeoutMs");
                if (timeout > 0) tmp.TimeoutMs = timeout;
            }
            // An Auto format defers to the connection's configured format, while an explicit
            // format in the request takes precedence.
            if (fmt == PayloadFormat.Auto && tmp != null) fmt = tmp.Format;

            // Data is fetched from the connection only when no inline sample was sent; inline text
            // skips all fetching and goes straight to parsing.
            if (text == null)
            {
                if (tmp == null) { GwError(resp, 400, "Vložte ukázková data nebo vyberte připojení."); return; }

                // HTTP connections are queried once. A failed probe is reported through GwError
                // with status 200 instead of 400, and the source label shows the resolved address
                // and the HTTP status.
                if (type == "Http")
                {
                    if (FeatureMissing(resp, "HTTP")) return;
                    int status;
                    string error;
                    if (!Drivers.Gateway.HttpClientDriver.Probe(tmp, sub, out status, out text, out contentType, out error))
                    { GwError(resp, 200, "Dotaz selhal: " + error); return; }
                    sourceLabel = Drivers.Gateway.HttpClientDriver.Resolve(tmp, sub) + " (HTTP " + status + ")";
                }
                else
                {
                    var drv = _driverManager?.GetGatewayDriver(type);
                    // The buffer is read only for a stored connection (cid > 0) that has a
                    // registered driver; otherwise it is empty. Every buffered message is echoed
                    // in "messages" whatever the topic filter.
                    var buffered = cid > 0 && drv != null ? drv.CapturedMessages(cid) : new List<GatewayMessage>();
                    foreach (var m in buffered)
                        messages.Add(new Dictionary<string, object>
                        {
                            { "time", m.TimeUtc.ToString("o") },
                            { "topic", m.Topic ?? "" },
                            { "source", m.Source ?? "" },
                            { "body", m.Body ?? "" },
                        });

                    // U Sparkplug připojení se z bufferu berou jen zprávy s obsahem JSON.
                    bool spConn = type == "Mqtt" && Drivers.Gateway.MqttDriver.IsSparkplug(tmp);

                    // Takes the first buffered message whose topic equals sub ignoring case, or,
                    // for MQTT, matches sub as a filter through TopicMatches. An empty sub accepts
                    // any message, and a Sparkplug connection also requires the body to start with
                    // "{".
                    var last = buffered.FirstOrDefault(m => (string.IsNullOrEmpty(sub)
                        || string.Equals(m.Topic, sub, StringComparison.OrdinalIgnoreCase)
                        || (type == "Mqtt"
                            && Brirevan.Mqtt.MqttCodec.TopicMatches(sub, m.Topic ?? "")))
                        && (!spConn || (m.Body ?? "").StartsWith("{", StringComparison.Ordinal)));
                    // Odběr {namespace}/+/+/+/# se posílá do brokera doslova; jako adresa v tagech patří filtr.
                    if (spConn && last != null)
                        sub = Drivers.Gateway.Sparkplug.ParseTopic(last.Topic)?.TagFilter ?? last.Topic;

                    // A live subscription runs only for MQTT, and only when nothing matched in the
                    // buffer or the request sets "live". For other types, no match falls through
                    // to the "no data" reply.
                    if (type == "Mqtt" && (last == null || GatewayJson.Bool(o, "live")))
                    {
                        if (FeatureMissing(resp, "MQTT")) return;
                        // Zpráva nemusí právě teď přijít -> na odběru se počká (waitMs).
                        List<Brirevan.Mqtt.MqttMessage> found;
                        // An empty sub subscribes to "#", and the wait defaults to 2000 ms. Probe
                        // returns an error text, or null on success.
                        string error = Drivers.Gateway.MqttDriver.Probe(tmp,
                            string.IsNullOrEmpty(sub) ? "#" : sub,
                            GatewayJson.Int(o, "waitMs", 2000), out found);
                        if (error != null) { GwError(resp, 200, "Broker: " + error); return; }
                        // The buffered list is dropped, so the response lists only the messages
                        // received live.
                        messages.Clear();
                        bool sp = Drivers.Gateway.MqttDriver.IsSparkplug(tmp);
                        Func<Brirevan.Mqtt.MqttMessage, string> preview = m => sp
                            ? Drivers.Gateway.MqttDriver.SparkplugPreview(m) : m.PayloadText;
                        // Zprávy o ukončení uzlu a zařízení se do náhledu neberou.
                        if (sp) found = found.Where(m => Drivers.Gateway.Sparkplug.ParseTopic(m.Topic) != null
                            && !m.Topic.Contains("/NDEATH/") && !m.Topic.Contains("/DDEATH/")).ToList();
                        // Live messages are stamped with the current UTC time rather than a
                        // receive time, and their preview bodies are cut to 4096 characters.
                        foreach (var m in found)
                            messages.Add(new Dictionary<string, object>
                            {
                                { "time", DateTime.UtcNow.ToString("o") },
                                { "topic", m.Topic },
                                { "source", tmp.Host },
                                { "body", Short(preview(m), 4096) },
                                { "retain", m.Retain },
                            });
                        // Receiving nothing still counts as success with no entries. The wait is
                        // shown in seconds using the current culture, e.g. waitMs 2500 gives "2.5"
                        // or "2,5".
                        if (found.Count == 0)
                        {
                            GwSend(resp, 200, new Dictionary<string, object>
                            {
                                { "success", true }, { "entries", new List<object>() }, { "messages", messages },
                                { "message", "Za " + (GatewayJson.Int(o, "waitMs", 2000) / 1000.0).ToString() + " s nepřišla žádná zpráva." },
                            });
                            return;
                        }
                        // The first live message becomes the sample. For Sparkplug, sub becomes
                        // its tag filter, so the proposed names and the returned topic use the
                        // filter form.
                        var m0 = found[0];
                        text = preview(m0);
                        sourceLabel = m0.Topic;
                        sub = sp ? Drivers.Gateway.Sparkplug.ParseTopic(m0.Topic).TagFilter : m0.Topic;
                    }
                    else if (last != null) { text = last.Body; contentType = last.ContentType; sourceLabel = last.Topic + " ← " + last.Source; }
                    else { GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "entries", new List<object>() }, { "messages", messages },
                        { "message", type == "HttpServer" ? "Zatím nepřišla žádná data. Pošlete je ze zařízení (nebo ze simulátoru) a zkuste znovu." : "Žádná data." } }); return; }
                }
            }

            string error2;
            // Null text is parsed as empty. A parse failure still answers 200, with success false,
            // the parser's message, the raw text cut to 16384 characters and the message list.
            Payload p = Payload.Parse(text ?? "", fmt, contentType, out error2);
            if (p == null)
            {
                GwSend(resp, 200, new Dictionary<string, object>
                {
                    { "success", false }, { "message", error2 }, { "raw", Short(text, 16384) }, { "messages", messages },
                });
                return;
            }

            // Návrh položek platformy ze všech hodnot. MQTT filtr ukazuje, co do něj patří ("#" ukáže všechno).
            var entries = new List<object>();
            // The MQTT name prefix is the topic with '/' replaced by '_', e.g. "plant/line1" gives
            // "plant_line1"; other connection types get no prefix.
            string mqttPrefix = type == "Mqtt" ? (sub ?? "").Replace('/', '_') : "";
            // For Sparkplug the prefix comes from the parsed sub instead: a node topic gives Edge,
            // and a device topic gives Edge_Device, e.g. Edge "E1" and Device "D2" give "E1_D2".
            var sparkplug = type == "Mqtt" && tmp != null && Drivers.Gateway.MqttDriver.IsSparkplug(tmp)
                ? Drivers.Gateway.Sparkplug.ParseTopic(sub) : null;
            if (sparkplug != null) mqttPrefix = sparkplug.IsNode ? sparkplug.Edge : sparkplug.Edge + "_" + sparkplug.Device;   // bez zařízení i metriky uzlu
            // Each flattened path yields one proposal with its value as text, a suggested data
            // type and a name built from the prefix, the format and the path.
            foreach (var kv in p.Flatten())
                entries.Add(new Dictionary<string, object>
                {
                    { "path", kv.Key },
                    { "value", Payload.ToText(kv.Value) },
                    { "dataType", Payload.SuggestDataType(kv.Value) },
                    { "name", GatewayDriverBase.TagNameFrom(mqttPrefix, p.Format, kv.Key) },
                });

            // Otestování zadaných adres nad odeslanými daty.
            var tests = new List<object>();
            // Entries of "tests" that are not JSON objects are ignored; each object is turned into
            // a tag through TagFrom under this connection id.
            if (o.TryGetValue("tests", out object to) && to is List<object> tl)
                foreach (Dictionary<string, object> t in tl.OfType<Dictionary<string, object>>())
                {
                    GatewayTag st = TagFrom(t, cid, out _);
                    // A test whose own explicit format differs from the sample's re-parses the
                    // same text in that format; otherwise it reuses the parsed payload p.
                    Payload pt = st.Format != PayloadFormat.Auto && st.Format != p.Format
                        ? Payload.Parse(text ?? "", st.Format, contentType, out _) : p;
                    // Each row fails at the first stage that breaks: the format is unusable, the
                    // path is not found, or conversion fails (that row also shows the raw value).
                    // A passing row shows both the raw and the converted value.
                    var row = new Dictionary<string, object> { { "path", st.Path }, { "name", st.Name } };
                    if (pt == null) { row["ok"] = false; row["error"] = "Formát " + Payload.FormatName(st.Format) + " nejde použít."; }
                    else if (!pt.TryGet(st.Path, out object raw, out string errPath)) { row["ok"] = false; row["error"] = errPath; }
                    else if (!ValueConverter.TryConvert(raw, st, out object val, out errPath))
                    { row["ok"] = false; row["raw"] = Payload.ToText(raw); row["error"] = errPath; }
                    else { row["ok"] = true; row["raw"] = Payload.ToText(raw); row["value"] = Payload.ToText(val); }
                    tests.Add(row);
                }

            // topic returns sub as it stands after any rewrite to a Sparkplug filter or a live
            // topic.
            GwSend(resp, 200, new Dictionary<string, object>
            {
                { "success", true }, { "format", Payload.FormatName(p.Format) }, { "contentType", contentType ?? "" },
                { "source", sourceLabel }, { "topic", sub ?? "" }, { "raw", Short(text, 16384) },
                { "entries", entries }, { "tests", tests }, { "messages", messages },
            });
        }

        /// <summary>
        /// Null gives "". A longer string is cut to max characters plus an ellipsis, e.g. "abcdef"
        /// with max 4 gives "abcd…", one character over max.
        /// </summary>
        private static string Short(string s, int max)
        {
            return s == null ? "" : s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>Převody se stavem běhu (poslední zápis, počet, chyba)</summary>

        private void GwListBridges(ApiResponse resp)
        {
            // Runtime status rows are keyed by their "id" converted to int. Without a bridge
            // driver the map is empty and every bridge shows default status.
            var status = (_driverManager?.GetBridgeDriver()?.Status()
                ?? new List<Dictionary<string, object>>()).ToDictionary(x => Convert.ToInt32(x["id"]), x => x);
            var list = new List<object>();
            foreach (BridgeRule b in GatewayStore.LoadBridges(_database, false))
            {
                // A bridge with no status row gets count 0, an empty lastValue and error, and a
                // null lastWrite. The existence and device flags are false when the address space
                // or driver manager is absent.
                Dictionary<string, object> st;
                status.TryGetValue(b.Id, out st);
                list.Add(new Dictionary<string, object>
                {
                    { "id", b.Id }, { "name", b.Name },
                    { "source", b.Source }, { "target", b.Target },
                    { "scale", b.Scale }, { "offset", b.Offset }, { "deadband", b.Deadband },
                    { "mode", b.Mode }, { "intervalMs", b.IntervalMs }, { "active", b.Active },
                    { "description", b.Description },
                    { "sourceExists", _addressSpace?.TagExists(b.Source) ?? false },
                    { "targetExists", _addressSpace?.TagExists(b.Target) ?? false },
                    { "targetDevice", _driverManager?.OwnsTag(b.Target) ?? false },
                    { "count", st != null ? st["count"] : 0 },
                    { "lastValue", st != null ? st["lastValue"] : "" },
                    { "lastWrite", st != null ? st["lastWrite"] : null },
                    { "error", st != null ? st["error"] : "" },
                });
            }
            GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "bridges", list } });
        }

        /// <summary>Vytvoření/úprava převodu zdroj tag → cíl tag</summary>

        private void GwSaveBridge(ApiResponse resp, string body, UserContext user)
        {
            Dictionary<string, object> o = GatewayJson.Object(body);
            // Input is normalised: scale defaults to 1, deadband is clamped to at least 0, any
            // mode other than "interval" becomes "change", intervalMs is at least 100 (50 becomes
            // 100) and active defaults to true.
            var b = new BridgeRule
            {
                Id = GatewayJson.Int(o, "id"),
                Name = (GatewayJson.Str(o, "name") ?? "").Trim(),
                Source = (GatewayJson.Str(o, "source") ?? "").Trim(),
                Target = (GatewayJson.Str(o, "target") ?? "").Trim(),
                Scale = GatewayJson.Dbl(o, "scale", 1),
                Offset = GatewayJson.Dbl(o, "offset"),
                Deadband = Math.Max(0, GatewayJson.Dbl(o, "deadband")),
                Mode = GatewayJson.Str(o, "mode") == "interval" ? "interval" : "change",
                IntervalMs = Math.Max(100, GatewayJson.Int(o, "intervalMs", 1000)),
                Active = GatewayJson.Bool(o, "active", true),
                Description = GatewayJson.Str(o, "description"),
            };
            // Checks run in order: both tags set, tags differ ignoring case, the source exists,
            // the target exists, then the target is writable.
            if (b.Source.Length == 0 || b.Target.Length == 0) { GwError(resp, 400, "Vyberte zdrojový i cílový tag."); return; }
            if (string.Equals(b.Source, b.Target, StringComparison.OrdinalIgnoreCase))
            { GwError(resp, 400, "Zdroj a cíl musí být různé tagy."); return; }
            // The existence checks apply only when an address space is present; without one, any
            // tag names are accepted.
            if (_addressSpace != null && !_addressSpace.TagExists(b.Source))
            { GwError(resp, 400, "Zdrojový tag " + b.Source + " neexistuje."); return; }
            var target = _addressSpace?.GetTag(b.Target);
            if (_addressSpace != null && target == null)
            { GwError(resp, 400, "Cílový tag " + b.Target + " neexistuje."); return; }
            // The write check applies only to targets owned by a device driver. AccessRights 3
            // counts as writable, the same test GwItems uses for "writable".
            if (target != null && target.AccessRights != 3
                && (_driverManager?.OwnsTag(b.Target) ?? false))
            { GwError(resp, 400, "Cílový tag " + b.Target + " je jen pro čtení – povolte u něj zápis."); return; }
            // An explicit zero scale is replaced by 1, the same as an absent scale. A missing name
            // becomes "source → target".
            if (b.Scale == 0) b.Scale = 1;
            if (string.IsNullOrEmpty(b.Name)) b.Name = b.Source + " → " + b.Target;

            // create is captured before saving because the audit action and text depend on whether
            // the incoming id was ≤ 0. A negative result from SaveBridge is reported as 404.
            bool create = b.Id <= 0;
            int rv = GatewayStore.SaveBridge(_database, b);
            if (rv < 0) { GwError(resp, 404, "Převod nenalezen."); return; }
            // The audit detail uses invariant culture, e.g. "×2 +0.5 db=0 change aktivní=True".
            GwAudit(user, create ? "BRIDGE_CREATE" : "BRIDGE_UPDATE", "Bridge", b.Id.ToString(CultureInfo.InvariantCulture),
                (create ? "Vytvořen převod " : "Upraven převod ") + b.Source + " → " + b.Target, null,
                string.Format(CultureInfo.InvariantCulture, "×{0} +{1} db={2} {3} aktivní={4}",
                    b.Scale, b.Offset, b.Deadband, b.Mode, b.Active));
            // Reloading after the database write lets the running bridge driver pick up the
            // changed rule.
            _driverManager?.ReloadBridges();
            GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "id", b.Id } });
        }

        /// <summary>Smazání převodu</summary>

        private void GwDeleteBridge(ApiResponse resp, int id, UserContext user)
        {
            // The rule is loaded before deleting so the audit text can still name its source and
            // target. A missing rule and a failed delete both answer 404.
            var b = GatewayStore.LoadBridges(_database, false).FirstOrDefault(x => x.Id == id);
            if (b == null || !GatewayStore.DeleteBridge(_database, id))
            { GwError(resp, 404, "Převod nenalezen."); return; }
            GwAudit(user, "BRIDGE_DELETE", "Bridge", id.ToString(CultureInfo.InvariantCulture),
                "Smazán převod " + b.Source + " → " + b.Target, null, null);
            _driverManager?.ReloadBridges();
            GwSend(resp, 200, new Dictionary<string, object> { { "success", true } });
        }

        /// <summary>Položky platformy pro výběr v průvodcích (id, typ, zápis)</summary>

        private void GwItems(ApiResponse resp)
        {
            // Without an address space the item list is empty but the reply still succeeds.
            var list = new List<object>();
            if (_addressSpace != null)
                foreach (TagDefinition t in _addressSpace.GetAllTags())
                    list.Add(new Dictionary<string, object>
                    {
                        { "id", t.ItemId },
                        { "dataType", ValueConverter.TypeName(t.DataType) },
                        { "writable", t.AccessRights == 3 },
                        { "device", _driverManager?.OwnsTag(t.ItemId) ?? false },
                    });
            GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "items", list } });
        }

        /// <summary>
        /// Klasifikace endpointu pro GMP. null = požadavek bez elektronického podpisu.
        /// </summary>

        private string GmpCategory(string path, string method)
        {
            // Only POST, PUT and DELETE can need a signature; every other method returns null.
            if (method != "POST" && method != "PUT" && method != "DELETE") return null;
            // Order matters here: this exemption list is checked before the users, roles and tag
            // rules. For example, a POST to "/api/users/5/test" ends in "/test" and returns null,
            // not "users". The suffix tests skip tag writes, as a tag may itself be named "test".
            // Meze alarmů se nastavují i zápisem tagu.
            bool mtag = path.StartsWith("/api/tags/", StringComparison.Ordinal) && method == "PUT";
            bool mwrite = path.StartsWith("/api/drivers/write/", StringComparison.Ordinal);
            // Exempt from signing: login and logout, the user's own password change, the GMP
            // endpoints, push registration, alarm comments, test and probe calls, update checks,
            // gateway preview and the Siemens scan and proxy endpoints.
            if (path == "/api/login" || path == "/api/logout" || path == "/api/me/password"
                || path.StartsWith("/api/gmp/", StringComparison.Ordinal)
                || path == "/api/settings/gmp" || path == "/api/push/register" || path == "/api/push/unregister"
                || path == "/api/alarms/comment"
                || (!mtag && !mwrite && (path.EndsWith("/test", StringComparison.Ordinal) || path.EndsWith("/sms-probe", StringComparison.Ordinal)
                || path.EndsWith("/test-mail", StringComparison.Ordinal) || path.EndsWith("/test-sms", StringComparison.Ordinal)))
                || path == "/api/update/check" || path == "/api/gateway/preview"
                || path == "/api/drivers/siemens/scan"
                || path.StartsWith("/api/drivers/siemens/proxy/", StringComparison.Ordinal)) return null;
            if (path == "/api/users" || path.StartsWith("/api/users/", StringComparison.Ordinal)
                || path == "/api/roles" || path.StartsWith("/api/roles/", StringComparison.Ordinal)) return "users";
            if (path == "/api/alarms/ack") return "ack";
            if (path == "/api/settings/alarms" || path == "/api/alarms/enable") return "limits";
            if (mtag || mwrite)
            {
                // The rest of the path is the tag name, percent-decoded, e.g. "/api/tags/Tank%201"
                // gives "Tank 1".
                string tag = Uri.UnescapeDataString(
                    path.Substring(mtag ? "/api/tags/".Length : "/api/drivers/write/".Length));
                string sig = null;
                // If the lookup throws or there is no address space, sig stays null and the
                // request is treated as a plain write. A signal base equal to any GmpLimitSuffixes
                // entry, ignoring case, makes it a limit change.
                try { _addressSpace?.SignalBaseOf(tag, out sig); } catch { sig = null; }
                if (!string.IsNullOrEmpty(sig)
                    && Array.Exists(GmpLimitSuffixes,
                        s => string.Equals(s, sig, StringComparison.OrdinalIgnoreCase))) return "limits";
                return "write";
            }
            return "config";   // driver/promazání/reset/restore… + nerozpoznané (fail-safe)
        }

        /// <summary>
        /// Any category not listed, including "config", maps to the configuration label.
        /// </summary>
        private static string GmpCategoryText(string c)
        {
            return c == "users" ? "Uživatelé a role" : c == "limits" ? "Meze alarmů a kalibrace"
                : c == "write" ? "Zápis hodnoty" : c == "ack" ? "Potvrzení alarmu" : "Konfigurace";
        }

        /// <summary>
        /// Null means no signature is required: the schema is not ready, loading the settings
        /// throws, GMP is disabled, or the license does not allow the GMP feature.
        /// </summary>
        private GmpStore.Settings GmpActive()
        {
            if (!GmpStore.SchemaOk) return null;
            GmpStore.Settings s;
            try { s = GmpStore.Load(_database); }
            catch { return null; }
            return s.Enabled && LicenseService.Current.IsFeatureAllowed("GMP") ? s : null;
        }

        // HTTP hlavičky jsou jen ASCII – hodnoty v nich proto chodí percent-kódované.
        private static string GmpHeader(ApiRequest req, string name)
        {
            // If decoding fails, the raw header value is kept; a value that is missing, empty or
            // only whitespace gives null.
            string v = req.Headers[name];
            if (string.IsNullOrEmpty(v)) return null;
            try { v = Uri.UnescapeDataString(v); } catch { }
            v = v.Trim();
            return v.Length == 0 ? null : v;
        }

        /// <summary>
        /// Unlike Short, a null input stays null here.
        /// </summary>
        private static string Cut(string s, int max)
        {
            return s != null && s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        // ---- Omezení chybných pokusů o elektronický podpis ----
        private bool GmpSignBlocked(int userId)
        {
            // Each check drops failure times older than GmpSignWindow, so a block lifts by itself
            // once enough failures age out of the window.
            lock (_gmpSignFails)
            {
                if (!_gmpSignFails.TryGetValue(userId, out var f)) return false;
                f.RemoveAll(t => DateTime.UtcNow - t > GmpSignWindow);
                return f.Count >= GmpSignMaxFails;
            }
        }

        private void GmpSignFailed(int userId)
        {
            lock (_gmpSignFails)
            {
                // Failures are only appended here; pruning happens in GmpSignBlocked, and a
                // successful signature clears the list.
                if (!_gmpSignFails.TryGetValue(userId, out var f)) _gmpSignFails[userId] = f = new List<DateTime>();
                f.Add(DateTime.UtcNow);
            }
        }

        /// <summary>Ověří GMP hlavičky a zapíše podpis.</summary>

        private GmpStore.Signature GmpSign(ApiRequest req, ApiResponse resp, UserContext u,
            string meaning, string action, string entity, string reason, string contentHash)
        {
            // The block is checked before the password, so while a user is blocked no password is
            // checked and no further failures are recorded.
            if (GmpSignBlocked(u.UserId))
            {
                GwSend(resp, 403, new Dictionary<string, object>
                {
                    { "success", false }, { "error", "GmpSignatureBlocked" },
                    { "message", "Příliš mnoho chybných pokusů o podpis – podepisování je na 15 minut zablokované." },
                });
                return null;
            }
            string password = GmpHeader(req, "X-Gmp-Password");
            // A missing header passes a null password. A success also returns the signer's name
            // and role, which are stored with the signature; a failure is counted, audited and
            // answered with 403.
            if (!_database.CheckUserPassword(u.UserId, password, out string signerName, out string signerRole))
            {
                GmpSignFailed(u.UserId);
                _database.AddAuditTrail(u.UserId, "GMP_SIGN_FAILED", "GmpSignature", u.Username,
                    "Chybné heslo při elektronickém podpisu: " + action, null, null, u.ClientIp);
                GwSend(resp, 403, new Dictionary<string, object>
                {
                    { "success", false }, { "error", "GmpSignatureFailed" },
                    { "message", "Heslo pro elektronický podpis není správné." },
                });
                return null;
            }
            // A correct password clears the user's failure history, so earlier failures no longer
            // count toward a block.
            lock (_gmpSignFails) _gmpSignFails.Remove(u.UserId);

            // An unrecognised meaning is recorded as "performed".
            if (Array.IndexOf(GmpStore.Meanings, meaning) < 0) meaning = "performed";
            return GmpStore.AddSignature(_database, u.UserId, signerName, signerRole,
                meaning, action, entity, reason, contentHash);
        }

        // Hash svázaný s metodou, cestou, dotazem i tělem požadavku -
        // podpis tak nejde uplatnit na jinou akci než pod kterou byl podepsaný.
        private static string GmpContentHash(string method, string path, string query, string body)
        {
            // Path and query are joined directly, e.g. PUT, "/api/tags/X", "?a=1" and "{}" hash
            // the text "PUT\n/api/tags/X?a=1\n{}".
            return GmpStore.Sha256(method + "\n" + path + query + "\n" + body);
        }
    }
}
