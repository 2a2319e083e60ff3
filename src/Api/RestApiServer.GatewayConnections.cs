/*
 * Handles the gateway-connection and gateway-tag endpoints for Http, HttpServer and Mqtt
 * connections, turning JSON request bodies into stored rows through GatewayStore. Saving a
 * connection goes through type and licence checks, secret merging, type-specific validation, an
 * audit diff and then a driver reload for that type. Tag saves, deletes and connection deletes
 * follow the same order: validate, persist, audit, then reload the driver or remove tags from it.
 * Listing tags joins each stored tag with the live address-space value and the driver's per-tag
 * status.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Gateway;

namespace DormeLor.Api;

/// <summary>
/// REST API – správa připojení brány (Http, HttpServer, Mqtt) a jejich tagů.
/// </summary>
public partial class RestApiServer : IDisposable
{
    /// <summary>
    /// Creates a connection when id is 0 or missing, or updates one when id &gt; 0. An update must
    /// keep the stored type, so a type change is rejected with 400 rather than handled as a delete
    /// plus create.
    /// </summary>
    private void GwSaveConnection(ApiResponse resp, string body, UserContext user)
    {
        var o = GatewayJson.Object(body);
        // CanonicalType returns null for anything outside the three supported types, and that null
        // is the only type check here.
        var type = GatewayStore.CanonicalType(GatewayJson.Str(o, "type"));
        if (type == null) { GwError(resp, 400, "Neznámý typ připojení (Http, HttpServer, Mqtt)."); return; }
        // Licenční omezení v API je klíčové: FE skrytí tlačítek je jen kosmetika.
        if (FeatureMissing(resp, LicenseFeatures.ForDriverType(type))) return;

        // A missing id defaults to 0, which takes the create path.
        var id = GatewayJson.Int(o, "id", 0);
        var name = (GatewayJson.Str(o, "name") ?? "").Trim();
        if (!NameRx.IsMatch(name))
        { GwError(resp, 400, "Název: 1–64 znaků, jen písmena bez diakritiky, číslice, _ a - (tvoří název tagu)."); return; }

        // Copies the incoming config into a case-insensitive dictionary, so keys like "URL" and
        // "url" resolve the same way in the secret and validation steps below.
        var inCfg = o.TryGetValue("config", out var cv) && cv is Dictionary<string, object> cd
            ? new Dictionary<string, object>(cd, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Editace: dosavadní konfigurace (pro zachování tajemství a audit).
        Dictionary<string, object> old = null;
        if (id > 0)
        {
            // The stored JSON is read before anything is written. It supplies secrets for the
            // merge and confirms the row exists.
            var oldJson = GatewayStore.GetConnectionConfigJson(_database, id, out var oldType);
            if (oldJson == null) { GwError(resp, 404, "Připojení nenalezeno."); return; }
            if (!string.Equals(oldType, type, StringComparison.OrdinalIgnoreCase))
            { GwError(resp, 400, "Typ připojení nejde změnit."); return; }
            old = GatewayJson.Object(oldJson);
        }

        // Tajemství: vymazat jen na explicitní požádání; prázdné odeslání ponechá dosavadní.
        var cleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // "clear" lists the secret keys the client wants wiped. It is removed from the config
        // before saving, so it is never persisted.
        if (inCfg.TryGetValue("clear", out var cl) && cl is List<object> cll)
            foreach (var x in cll) cleared.Add(x?.ToString() ?? "");
        inCfg.Remove("clear");
        // For each secret key, the read-only flag built from it is dropped. For example, a key
        // "password" drops "hasPassword". The value itself is removed if cleared, restored from
        // the old config if sent empty on an update, and dropped if empty with nothing to keep.
        foreach (var k in SecretKeys)
        {
            inCfg.Remove("has" + char.ToUpperInvariant(k[0]) + k.Substring(1));
            var nv = GatewayJson.Str(inCfg, k);
            if (cleared.Contains(k)) inCfg.Remove(k);
            else if (string.IsNullOrEmpty(nv) && old != null && !string.IsNullOrEmpty(GatewayJson.Str(old, k)))
                inCfg[k] = old[k];   // prázdné odeslání ponechá dosavadní
            else if (string.IsNullOrEmpty(nv)) inCfg.Remove(k);   // nic k uložení
        }

        var host = (GatewayJson.Str(o, "host") ?? "").Trim();
        var port = GatewayJson.Int(o, "port", 0);
        // Clamps the timings. A poll interval of 50 becomes 200. A timeout of 100 becomes 500, and
        // 200000 becomes 120000.
        var interval = Math.Max(200, GatewayJson.Int(o, "pollInterval", 1000));
        var timeout = Math.Max(500, Math.Min(120000, GatewayJson.Int(o, "timeoutMs", 5000)));
        var active = GatewayJson.Bool(o, "active", true);

        // ValidateConnection may rewrite host and port, so the audit snapshot and the save below
        // both use the adjusted values.
        var typeError = ValidateConnection(type, inCfg, ref host, ref port);
        if (typeError != null) { GwError(resp, 400, typeError); return; }

        // Audit: předchozí stav.
        SortedDictionary<string, string> before = null;
        if (id > 0)
        {
            // The before snapshot is taken from the current stored row. When no active flag is
            // recorded for the id, the connection is treated as active.
            var gc = GatewayStore.LoadGatewayConnections(_database, type, false, out var activeById)
                .FirstOrDefault(x => x.Id == id);
            if (gc != null)
            {
                if (!activeById.TryGetValue(id, out var wasActive)) wasActive = true;
                before = AuditFlat(type, gc.Name, gc.Host, gc.Port, gc.PollIntervalMs, gc.TimeoutMs,
                    wasActive, gc.Config);
            }
        }

        var json = JsonSerializer.Serialize(inCfg);
        // A negative id signals failure, with the reason in err. On an update, the returned id is
        // the existing one.
        var newId = GatewayStore.SaveGatewayConnection(_database, type, id, name, host, port, interval, timeout, active,
            json, out var err);
        if (newId < 0) { GwError(resp, 400, err); return; }

        var after = AuditFlat(type, name, host, port, interval, timeout, active, inCfg);
        // When AuditDiff yields no new values for an update, the message is tagged as unchanged
        // but is still audited.
        AuditDiff(before, after, out var oldV, out var newV);
        GwAudit(user, id > 0 ? "GATEWAY_CONNECTION_UPDATE" : "GATEWAY_CONNECTION_CREATE", "Connection", type + "." + name,
            (id > 0 ? "Upraveno připojení " : "Vytvořeno připojení ") + type + " " + name
            + (id > 0 && newV == null ? " (beze změny)" : ""),
            oldV, newV);
        GwReload(type, true);
        GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "id", newId } });
    }

    // ---- validace připojení ----

    /// <summary>Kontrola konfigurace podle typu; upravuje host/port (např. převezme je z URL
    /// nebo z cesty HTTP serveru, případně doplní výchozí port).</summary>
    private static string ValidateConnection(string type, Dictionary<string, object> cfg,
        ref string host, ref int port)
    {
        // Returns an error message, or null when the config is acceptable. Types outside the three
        // cases pass through as valid.
        switch (type)
        {
            case "Http":
            {
                // Only absolute http or https URLs pass. Host and port are then taken from the
                // URI, so any host or port sent separately is overwritten.
                if (!Uri.TryCreate((GatewayJson.Str(cfg, "url") ?? "").Trim(), UriKind.Absolute, out var u)
                    || (u.Scheme != "http" && u.Scheme != "https"))
                    return "Zadejte URL začínající http:// nebo https://.";
                cfg["url"] = (GatewayJson.Str(cfg, "url") ?? "").Trim();
                host = u.Host;
                port = u.Port;   // 80 / 443 podle schématu
                // TLS defaults to "verify". Only "pin" mode needs a fingerprint, and the check
                // ignores case.
                if ((GatewayJson.Str(cfg, "tls") ?? "verify").ToLowerInvariant() == "pin"
                    && string.IsNullOrWhiteSpace(GatewayJson.Str(cfg, "pin")))
                    return "Pro režim „pin“ zadejte otisk certifikátu.";
                return null;
            }
            case "HttpServer":
            {
                // The path comes from config, or from host when config has none. This lets a
                // previously saved connection, which keeps the path in host, round-trip.
                var path = HttpServerDriver.NormalizePath(GatewayJson.Str(cfg, "path") ?? host);
                if (!Regex.IsMatch(path, "^/[a-z0-9_\\-/.]*$"))
                    return "Cesta smí obsahovat jen a–z, 0–9, _ - . a /.";
                // The /api prefix is refused so the gateway endpoint cannot shadow the server's
                // own REST routes.
                if (path.StartsWith("/api"))
                    return "Cesta nesmí začínat /api.";
                host = path;   // ukládá se v host jako „path“
                cfg["path"] = path;
                // Port 0 or a negative port falls back to the driver default. Ports in
                // ReservedPorts are refused because the server itself already uses them.
                if (port <= 0) port = HttpServerDriver.DefaultPort;   // bez zadání → 8090; rozsah 1–65535
                if (port > 65535) return "Neplatný port.";
                if (Array.IndexOf(ReservedPorts, port) >= 0)
                    return "Port " + port + " používá server INDUSTRY (REST/OPC UA) – zvolte jiný (výchozí 8090).";
                return null;
            }
            case "Mqtt":
            {
                if (string.IsNullOrWhiteSpace(host)) return "Zadejte adresu brokeru.";
                // With no port given, TLS "off" or unset selects 1883. Any other TLS value selects
                // 8883.
                if (port <= 0) port = string.Equals(GatewayJson.Str(cfg, "tls") ?? "off", "off",
                    StringComparison.OrdinalIgnoreCase) ? 1883 : 8883;
                if (port > 65535) return "Neplatný port.";
                // Topics may be separated by commas, semicolons or line breaks. Empty pieces are
                // skipped, and each trimmed filter must pass the MQTT wildcard rules.
                foreach (var f in (GatewayJson.Str(cfg, "topics") ?? "").Split(new[] { ',', ';', '\n', '\r' },
                         StringSplitOptions.RemoveEmptyEntries))
                    if (!Brirevan.Mqtt.MqttCodec.IsValidFilter(f.Trim()))
                        return "Neplatné téma „" + f.Trim() + "“ (+ a # jen jako celá úroveň, # na konci).";
                return null;
            }
        }
        return null;
    }


    /// <summary>
    /// The type must be a gateway type, so other connection kinds cannot be deleted through this
    /// endpoint.
    /// </summary>
    private void GwDeleteConnection(ApiResponse resp, int id, UserContext user)
    {
        var oldJson = GatewayStore.GetConnectionConfigJson(_database, id, out var gwType);
        if (oldJson == null || !GatewayStore.IsGatewayType(gwType))
        { GwError(resp, 404, "Připojení nenalezeno."); return; }

        // Tags are loaded before the delete, because afterwards they cannot be listed for removal
        // from the drivers or counted in the audit text.
        var existing = GatewayStore.LoadGatewayConnections(_database, gwType, false, out _)
            .FirstOrDefault(x => x.Id == id);
        if (!_database.DeleteConnection(id, out var err)) { GwError(resp, 400, err); return; }
        // Aktivní kopie ve všech instancích ovladačů musí zmizet — jinak je smazání nekonzistentní.
        if (existing != null)
            foreach (var t in existing.Tags) _driverManager?.RemoveTagFromDrivers(t.ItemId);
        // The audit target falls back to the numeric id, formatted invariantly, when the
        // connection row could not be loaded.
        GwAudit(user, "GATEWAY_CONNECTION_DELETE", "Connection",
            gwType + "." + (existing?.Name ?? id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            "Smazáno připojení " + gwType + " " + (existing?.Name) + " (" + (existing?.Tags.Count ?? 0) + " tagů)",
            null, null);
        GwReload(GatewayStore.CanonicalType(gwType), true);
        GwSend(resp, 200, new Dictionary<string, object> { { "success", true } });
    }

    /// <summary>
    /// Null text fields become empty strings, so clients always receive strings. Data type and
    /// format are sent as names, not enum values.
    /// </summary>
    private static Dictionary<string, object> TagJson(GatewayTag t) => new Dictionary<string, object>
    {
        { "id", t.Id }, { "connectionId", t.ConnectionId }, { "itemId", t.ItemId },
        { "name", t.Name }, { "path", t.Path ?? "" }, { "topic", t.Topic ?? "" },
        { "dataType", ValueConverter.TypeName(t.Type) },
        { "scale", t.Scale }, { "offset", t.Offset }, { "map", t.MapText ?? "" },
        { "format", Payload.FormatName(t.Format) },
        { "writable", t.Writable },
        { "writeMethod", t.WriteMethod ?? "" }, { "writeUrl", t.WriteUrl ?? "" }, { "writeBody", t.WriteBody ?? "" },
        { "writeTopic", t.WriteTopic ?? "" }, { "qos", t.Qos }, { "retain", t.Retain },
        { "auto", t.AutoCreated }
    };

    /// <summary>
    /// Rows are keyed by itemId case-insensitively, so driver status still matches when the casing
    /// differs.
    /// </summary>
    private void GwListTags(ApiResponse resp, int connectionId)
    {
        var tags = GatewayStore.GetGatewayTags(_database, connectionId, out var conn);
        if (conn == null) { GwError(resp, 404, "Připojení nenalezeno."); return; }

        var drv = _driverManager?.GetGatewayDriver(conn.Type);
        var status = drv?.StatusOf(connectionId);
        var rawByName = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        // Driver status is optional. With no driver or no status, rows carry no raw, lastUpdate or
        // error fields.
        if (status != null && status["tags"] is List<object> rawList)
            foreach (Dictionary<string, object> r in rawList) rawByName[r["itemId"].ToString()] = r;

        var outTags = new List<object>();
        foreach (var t in tags)
        {
            var row = TagJson(t);
            row["units"] = _addressSpace?.UnitsOf(t.ItemId) ?? "";
            // Text stavu boolu z definice tagu.
            var bt = _addressSpace?.GetTag(t.ItemId)?.BoolText;
            // SplitBoolText returns the on and off labels at index 0 and 1.
            var bts = SplitBoolText(bt);
            row["boolOn"] = bts[0];
            row["boolOff"] = bts[1];
            // A tag missing from the address space gets an empty value and quality 0.
            row["value"] = _addressSpace?.GetTag(t.ItemId) is TagDefinition td
                ? Payload.ToText(td.Value) : "";
            row["quality"] = _addressSpace?.GetTag(t.ItemId) is TagDefinition tq ? tq.Quality : 0;
            if (rawByName.TryGetValue(t.ItemId, out var r))
            {
                row["raw"] = r["raw"];
                row["lastUpdate"] = r["lastUpdate"];
                row["error"] = r["error"];
            }
            outTags.Add(row);
        }
        GwSend(resp, 200, new Dictionary<string, object>
        { { "success", true }, { "type", conn.Type }, { "connection", conn.Name }, { "tags", outTags } });
    }

    /// <summary>
    /// Builds an unsaved tag from one JSON object. The description is returned separately because
    /// it is stored alongside the tag, not in GatewayTag.
    /// </summary>
    private static GatewayTag TagFrom(Dictionary<string, object> d, int connectionId, out string description)
    {
        description = GatewayJson.Str(d, "description");
        var t = new GatewayTag
        {
            Id = GatewayJson.Int(d, "id", 0),
            ConnectionId = connectionId,
            Name = (GatewayJson.Str(d, "name") ?? "").Trim(),
            Path = (GatewayJson.Str(d, "path") ?? "").Trim(),
            Topic = (GatewayJson.Str(d, "topic") ?? "").Trim(),
            Type = ValueConverter.ParseType(GatewayJson.Str(d, "dataType") ?? "Float32"),
            Scale = GatewayJson.Dbl(d, "scale", 1.0),
            Offset = GatewayJson.Dbl(d, "offset", 0.0),
            MapText = GatewayJson.Str(d, "map"),
            Format = Payload.ParseFormat(GatewayJson.Str(d, "format")),
            Writable = GatewayJson.Bool(d, "writable", false),
            WriteMethod = GatewayJson.Str(d, "writeMethod"),
            WriteUrl = GatewayJson.Str(d, "writeUrl"),
            WriteBody = GatewayJson.Str(d, "writeBody"),
            WriteTopic = GatewayJson.Str(d, "writeTopic"),
            Qos = Math.Max(0, Math.Min(1, GatewayJson.Int(d, "qos", 0))),
            Retain = GatewayJson.Bool(d, "retain", false),
            AutoCreated = GatewayJson.Bool(d, "auto", false)
        };
        // A zero scale is reset to 1.0. A scale of 0 sent by the client is treated like no scale.
        if (t.Scale == 0.0) t.Scale = 1.0;
        return t;
    }

    /// <summary>Uloží jeden tag nebo (bulk=true, {"tags":[...]}) celou sadu tagů připojení.</summary>
    private void GwSaveTags(ApiResponse resp, string body, UserContext user, bool bulk)
    {
        // In single mode, the whole body is the tag object. In bulk mode, tags come from the
        // "tags" array, and entries that are not objects are ignored.
        var o = GatewayJson.Object(body);
        var connId = GatewayJson.Int(o, "connectionId", 0);
        GatewayStore.GetGatewayTags(_database, connId, out var conn);
        if (conn == null) { GwError(resp, 404, "Připojení nenalezeno."); return; }
        // The licence feature is checked against the connection's type, not against anything in
        // the request.
        if (FeatureMissing(resp, LicenseFeatures.ForDriverType(conn.Type))) return;

        var items = new List<Dictionary<string, object>>();
        if (bulk && o.TryGetValue("tags", out var tv) && tv is List<object> tl)
            items.AddRange(tl.OfType<Dictionary<string, object>>());
        else if (!bulk) items.Add(o);
        if (items.Count == 0) { GwError(resp, 400, "Žádné tagy k uložení."); return; }

        // The active-tag count is read once and then tracked locally. With limit 100 and 99 active
        // tags, the first new tag in a batch is saved and the second is rejected. A limit of 0
        // skips the count query.
        var limit = LicenseService.Current.TagLimit;
        var count = limit > 0 ? GatewayStore.CountActiveTags(_database) : 0;
        var saved = new List<object>();
        var errors = new List<string>();
        // Each tag is validated and saved on its own. A failure records an error and moves on, so
        // one bad row does not stop the rest of the batch.
        foreach (var d in items)
        {
            var t = TagFrom(d, connId, out var desc);
            if (!NameRx.IsMatch(t.Name))
            {
                errors.Add((t.Name.Length == 0 ? "(bez názvu)" : t.Name) + ": název jen z písmen bez diakritiky, číslic, _ a -.");
                continue;
            }
            if (conn.Type == "Mqtt" && !string.IsNullOrEmpty(t.Topic)
                && !Brirevan.Mqtt.MqttCodec.IsValidFilter(t.Topic))
            {
                errors.Add(t.Name + ": neplatné téma.");
                continue;
            }
            // On MQTT connections, every tag needs a topic.
            if (conn.Type == "Mqtt" && string.IsNullOrEmpty(t.Topic)) { errors.Add(t.Name + ": zadejte téma MQTT."); continue; }
            // U textového formátu je cesta regulární výraz (nebo řádek) – odmítni chybný předem.
            if (t.Format == PayloadFormat.Text && !string.IsNullOrEmpty(t.Path)
                && !t.Path.StartsWith("line:"))
            {
                // The regex is compiled with a 100 ms timeout only to test its syntax. Paths
                // starting with "line:" are exempt.
                try { _ = new System.Text.RegularExpressions.Regex(t.Path,
                          System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(100)); }
                catch (Exception ex)
                { errors.Add(t.Name + ": chybný regulární výraz – " + ex.Message); continue; }
            }
            // Only tags without an id count against the licence limit. Updates always pass this
            // check.
            var isNew = t.Id <= 0;
            if (isNew && limit > 0 && count >= limit)
            { errors.Add(t.Name + ": překročen licencovaný počet tagů (" + limit + ")."); continue; }
            var newId = GatewayStore.SaveGatewayTag(_database, t, desc, out var terr);
            if (newId < 0) { errors.Add(t.Name + ": " + terr); continue; }
            if (isNew) count++;
            // Units and boolean labels are changed only when the request contains those keys, so
            // omitting them leaves the current values.
            if (d.TryGetValue("units", out var un)) ApplyUnits(t.ItemId, un, user);
            var hasOn = d.TryGetValue("boolOn", out var bon);
            var hasOff = d.TryGetValue("boolOff", out var boff);
            if (hasOn || hasOff) ApplyBoolText(t.ItemId, bon, boff, user);
            saved.Add(TagJson(t));
            GwAudit(user, isNew ? "TAG_CREATE" : "TAG_UPDATE", "Tag", t.ItemId,
                (isNew ? "Vytvořen tag " : "Upraven tag ") + t.ItemId, null, t.Path + (string.IsNullOrEmpty(t.Topic) ? "" : " @ " + t.Topic));
        }
        // Jeden reload ovladače po uložení celé sady tagů.
        if (saved.Count > 0) GwReload(conn.Type, true);
        // The response is 400 only when nothing was saved. A partly successful batch returns 200
        // with success false and the error list.
        GwSend(resp, errors.Count > 0 && saved.Count == 0 ? 400 : 200,
            new Dictionary<string, object>
            {
                { "success", errors.Count == 0 }, { "saved", saved },
                { "errors", errors }, { "message", errors.Count == 0 ? "" : string.Join("\n", errors) }
            });
    }

    /// <summary>
    /// DeleteGatewayTag returns an error message or null. On success, it yields the deleted tag's
    /// itemId.
    /// </summary>
    private void GwDeleteTag(ApiResponse resp, int id, UserContext user)
    {
        var msg = GatewayStore.DeleteGatewayTag(_database, id, out var itemId);
        if (msg != null) { GwError(resp, 404, msg); return; }
        _driverManager?.RemoveTagFromDrivers(itemId);
        GwAudit(user, "TAG_DELETE", "Tag", itemId, "Smazán tag " + itemId, null, null);
        // The driver type is read from the itemId prefix before the first dot. If CanonicalType
        // does not recognise the prefix, the raw prefix is passed on.
        var typePrefix = itemId.Split('.')[0];
        GwReload(GatewayStore.CanonicalType(typePrefix) ?? typePrefix, false);
        GwSend(resp, 200, new Dictionary<string, object> { { "success", true } });
    }
}
