/*
 * Shared plumbing of the REST server: the caller of a request, validation patterns and fixed
 * lists, JSON reply helpers and masked audit snapshots. It also holds the /api/gateway router,
 * readable operation labels, and Modbus result and decoding helpers. A gateway request enters
 * through HandleGateway and answers with GwSend or GwError. A save is recorded by taking an
 * AuditFlat snapshot before and after, turning the pair into text with AuditDiff and writing it
 * with GwAudit. The Modbus helpers turn raw reply bytes and register words into bools and
 * invariant text. Instance members work through the _database, _addressSpace and _driverManager
 * fields; everything else is static.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Input;
using DormeLor.Json;

namespace DormeLor.Api;

/// <summary>
/// REST API – shared pieces the handlers call: the signed-in user, JSON replies and audit of the
/// gateway handlers, the /api/gateway router, name patterns, operation labels and the Modbus test
/// helpers.
/// </summary>
public partial class RestApiServer
{
    /// <summary>The caller of one request, resolved from its API key.</summary>
    public sealed class UserContext
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string RoleName { get; set; }
        /// <summary>
        /// GwAudit writes this address into every gateway audit entry. Without a user, both the
        /// user id and the address are null.
        /// </summary>
        public string ClientIp { get; set; }
        public bool MustChangePassword { get; set; }
        public bool ManageServer { get; set; }
        public bool IdleLogout { get; set; }
        public int IdleMinutes { get; set; }
    }

    /// <summary>
    /// Computed once by ReadCorsOrigin when the class is first used, so every request in the
    /// process sees the same value.
    /// </summary>
    private static readonly string CorsOrigin = ReadCorsOrigin();

    /// <summary>Gateway connection and tag names (they become part of the item id).</summary>
    private static readonly Regex NameRx = new Regex("^[A-Za-z0-9_-]{1,64}$");
    /// <summary>
    /// Works like NameRx but also allows dots and up to 100 characters. Line.Speed passes here but
    /// fails NameRx, and both reject spaces and an empty string.
    /// </summary>
    private static readonly Regex AliasRx = new Regex("^[A-Za-z0-9_.-]{1,100}$");
    /// <summary>APNs device token: lower-case hex, 64–200 characters.</summary>
    private static readonly Regex PushTokenRx = new Regex("^[0-9a-f]{64,200}$");

    /// <summary>Lower-case connection config keys whose values are never sent back.</summary>
    private static readonly string[] SecretKeys = { "password", "token" };

    /// <summary>Suffixes of the derived signals of a tag or alias (_val, _raw, _H, …).</summary>
    private static readonly string[] ScopeSuffixes = Sig.AliasNames("").Where(s => s.Length > 0).ToArray();

    /// <summary>Signal parameters (calibration, monitoring, limits, delays): GMP category "limits".</summary>
    private static readonly string[] GmpLimitSuffixes = Sig.AliasNames("").Where(Sig.IsParam).ToArray();

    /// <summary>Failed e-signatures are counted within this window.</summary>
    private static readonly TimeSpan GmpSignWindow = TimeSpan.FromMinutes(15);

    /// <summary>API paths of the Visu server besides tags, writes and GMP (see IsVisuPath).</summary>
    private static readonly string[] VisuPaths =
    {
        "/api/login", "/api/logout", "/api/me", "/api/me/password", "/api/status", "/api/about",
        "/api/visu/snapshot",
        "/api/alarms/status", "/api/alarms/enable", "/api/alarms/ack", "/api/alarms/comment",
        "/api/alarms/comments", "/api/alarms/history", "/api/settings/alarms",
        "/api/push/register", "/api/push/unregister",
        "/api/archive/chart", "/api/archive/history", "/api/archive/tags",
    };

    /// <summary>Ports of the server itself (REST HTTP/HTTPS, OPC UA) that a gateway listener may not take.</summary>
    private static int[] ReservedPorts
    {
        get
        {
            // Settings are loaded again on every read of the property, so nothing is cached here
            // between checks.
            var s = RestEndpointSettings.Load();
            return new[] { s.HttpPort, s.HttpsPort, 4840 };
        }
    }

    /// <summary>True when the VISU feature is licensed; otherwise answers 403 like FeatureMissing.</summary>
    private static bool VisuLicensed(ApiResponse resp) => !FeatureMissing(resp, "VISU");

    // ---- JSON replies and audit ----

    private static void GwSend(ApiResponse resp, int code, Dictionary<string, object> payload)
    {
        SendJson(resp, code, ToJson(payload));
    }

    private static void GwError(ApiResponse resp, int code, string message)
    {
        // Error replies always carry success false and a message, with the given status code.
        GwSend(resp, code, new Dictionary<string, object> { { "success", false }, { "message", message } });
    }

    private void GwAudit(UserContext user, string action, string entityType, string entityId, string description,
        string oldValue, string newValue)
    {
        // A null user gives a null user id and a null client address in the entry. The last two
        // arguments are passed as fixed values.
        _database.AddAuditTrail(user?.UserId, action, entityType, entityId, description,
            oldValue, newValue, user?.ClientIp, true, null);
    }

    /// <summary>Applies saved gateway configuration: the address space (configured tags come from
    /// the database) when asked, then the driver of the type.</summary>
    private void GwReload(string type, bool reloadAddressSpace)
    {
        // Each step is skipped when its service is null. The address space is rebuilt from the
        // database before the driver of the type is reloaded.
        if (reloadAddressSpace) _addressSpace?.ReloadFromDatabase();
        _driverManager?.ReloadGatewayDriver(type);
    }

    /// <summary>Random per process: secrets appear in the audit only as "***", yet a changed
    /// secret still differs between the two snapshots of one save.</summary>
    private static readonly byte[] AuditSecretKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Prefix of a masked secret in AuditFlat. AuditDiff recognises it and prints only ***, so the
    /// hash itself never reaches the audit text.
    /// </summary>
    private const string SecretMark = "***#";

    /// <summary>Flat key → text snapshot of a gateway connection for the audit; secrets masked.</summary>
    private static SortedDictionary<string, string> AuditFlat(string type, string name, string host, int port,
        int pollMs, int timeoutMs, bool active, Dictionary<string, object> cfg)
    {
        // Ordinal sorting gives both snapshots of a save the same key order. The text AuditDiff
        // builds from them therefore lists keys in a stable order.
        var d = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = type, ["name"] = name, ["host"] = host,
            ["port"] = port.ToString(CultureInfo.InvariantCulture),
            ["pollInterval"] = pollMs.ToString(CultureInfo.InvariantCulture),
            ["timeoutMs"] = timeoutMs.ToString(CultureInfo.InvariantCulture),
            ["active"] = active ? "true" : "false",
        };
        // Without a config, the snapshot holds only the fixed fields.
        if (cfg == null) return d;
        foreach (var kv in cfg)
        {
            // Strings are tested before IEnumerable because a string is itself enumerable. Lists
            // and dictionaries become JSON, and other values become invariant text, so 1.5 reads
            // 1.5 whatever the server culture.
            string text = kv.Value == null ? ""
                : kv.Value is string s ? s
                : kv.Value is bool b ? (b ? "true" : "false")
                : kv.Value is System.Collections.IEnumerable ? ToJson(kv.Value)
                : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            // Secret keys match in any case, so Password counts as well as password. A non-empty
            // value becomes the mark plus the first 8 bytes of its HMAC as 16 hex digits. An
            // unchanged secret gives the same text in both snapshots and drops out of the diff, a
            // changed one differs, and an emptied one stays an empty string.
            if (Array.IndexOf(SecretKeys, kv.Key.ToLowerInvariant()) >= 0 && text.Length > 0)
                text = SecretMark + Convert.ToHexString(HMACSHA256.HashData(AuditSecretKey, Encoding.UTF8.GetBytes(text)), 0, 8);
            // The config. prefix keeps configuration keys apart from the fixed fields, so a config
            // entry called name cannot overwrite the connection name.
            d["config." + kv.Key] = text;
        }
        return d;
    }

    /// <summary>Changed keys as "key=value; …" before and after. before == null (create) lists all
    /// of after. Both are null when nothing changed.</summary>
    private static void AuditDiff(SortedDictionary<string, string> before, SortedDictionary<string, string> after,
        out string oldV, out string newV)
    {
        // A key missing on one side shows as an em dash, and a masked secret shows only as ***.
        static string Show(string v) => v == null ? "—" : v.StartsWith(SecretMark, StringComparison.Ordinal) ? "***" : v;
        oldV = newV = null;
        // A null after is treated as empty, so every key of before is then reported as removed.
        after ??= new SortedDictionary<string, string>();
        if (before == null)
        {
            // On create, every key of after is listed. An empty after gives an empty string here,
            // not null.
            newV = string.Join("; ", after.Select(kv => kv.Key + "=" + Show(kv.Value)));
            return;
        }
        // Keys from both sides are walked in ordinal order. Added and removed keys therefore
        // appear with an em dash on the side that lacks them.
        var keys = new SortedSet<string>(before.Keys, StringComparer.Ordinal);
        keys.UnionWith(after.Keys);
        var o = new List<string>();
        var n = new List<string>();
        foreach (var k in keys)
        {
            before.TryGetValue(k, out var b);
            after.TryGetValue(k, out var a);
            // Unchanged keys drop out. Example: before port=502, config.password=***#A… and after
            // port=503, config.password=***#B… give old "config.password=***; port=502" and new
            // "config.password=***; port=503".
            if (string.Equals(a, b, StringComparison.Ordinal)) continue;
            o.Add(k + "=" + Show(b));
            n.Add(k + "=" + Show(a));
        }
        // Nothing differs, so both outputs stay null.
        if (n.Count == 0) return;
        oldV = string.Join("; ", o);
        newV = string.Join("; ", n);
    }

    // ---- /api/gateway router ----

    /// <summary>
    /// /api/gateway/… : connections (GET list, POST|PUT save, DELETE connections/{id},
    /// GET connections/{id}/tags), tags (GET ?connectionId=, POST|PUT save, POST|PUT tags/bulk,
    /// DELETE tags/{id}), POST preview, bridges (GET, POST|PUT, DELETE bridges/{id}), GET items.
    /// </summary>
    private void HandleGateway(ApiRequest req, ApiResponse resp, string path, string method, UserContext user)
    {
        // The path must start with /api/gateway/, and the rest is split with empty segments
        // dropped, so a trailing or doubled slash does not change the route. Example: DELETE
        // /api/gateway/connections/7 gives the segments connections and 7.
        string[] seg = path.Substring("/api/gateway/".Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
        string what = seg.Length > 0 ? seg[0] : "";
        int id = 0;
        // withId holds only when the second segment is an integer, so tags/bulk never counts as an
        // id. When parsing fails, id stays 0.
        bool withId = seg.Length >= 2 && int.TryParse(seg[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        bool save = method == "POST" || method == "PUT";
        switch (what)
        {
            case "connections":
                if (seg.Length == 1 && method == "GET") { GwListConnections(resp); return; }
                if (seg.Length == 1 && save) { GwSaveConnection(resp, ReadBody(req), user); return; }
                if (seg.Length == 2 && withId && method == "DELETE") { GwDeleteConnection(resp, id, user); return; }
                // GET connections/7/tags lists the tags of connection 7, just as GET
                // tags?connectionId=7 does.
                if (seg.Length == 3 && withId && seg[2] == "tags" && method == "GET") { GwListTags(resp, id); return; }
                break;
            case "tags":
                if (seg.Length == 1 && method == "GET")
                {
                    // A missing or non-numeric connectionId leaves id at 0, and GwListTags
                    // receives that 0.
                    int.TryParse(req.QueryString["connectionId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                    GwListTags(resp, id);
                    return;
                }
                if (seg.Length == 1 && save) { GwSaveTags(resp, ReadBody(req), user, false); return; }
                // bulk is not numeric, so this route and the DELETE route with an id never
                // overlap.
                if (seg.Length == 2 && seg[1] == "bulk" && save) { GwSaveTags(resp, ReadBody(req), user, true); return; }
                if (seg.Length == 2 && withId && method == "DELETE") { GwDeleteTag(resp, id, user); return; }
                break;
            case "preview":
                if (seg.Length == 1 && method == "POST") { GwPreview(resp, ReadBody(req)); return; }
                break;
            case "bridges":
                if (seg.Length == 1 && method == "GET") { GwListBridges(resp); return; }
                if (seg.Length == 1 && save) { GwSaveBridge(resp, ReadBody(req), user); return; }
                if (seg.Length == 2 && withId && method == "DELETE") { GwDeleteBridge(resp, id, user); return; }
                break;
            case "items":
                if (seg.Length == 1 && method == "GET") { GwItems(resp); return; }
                break;
        }
        // Any combination not matched above ends here with 404, naming the method and path. That
        // includes a wrong method on a known path.
        GwError(resp, 404, "Neznámý požadavek brány: " + method + " " + path);
    }

    /// <summary>All gateway connections of every type with their driver state. Secrets are
    /// replaced by has&lt;Key&gt; flags (GwSaveConnection drops those flags again).</summary>
    private void GwListConnections(ApiResponse resp)
    {
        var list = new List<object>();
        foreach (string type in GatewayStore.Types)
        {
            // Connections are loaded per type, and activeById maps connection ids to their active
            // flag.
            var conns = GatewayStore.LoadGatewayConnections(_database, type, false, out var activeById);
            var drv = _driverManager?.GetGatewayDriver(type);
            foreach (GatewayConnection c in conns)
            {
                // Works on a copy with case-insensitive keys. Secrets are removed whatever their
                // case, and the connection's own Config stays untouched.
                var cfg = new Dictionary<string, object>(c.Config, StringComparer.OrdinalIgnoreCase);
                foreach (string k in SecretKeys)
                {
                    bool has = !string.IsNullOrEmpty(GatewayJson.Str(cfg, k));
                    cfg.Remove(k);
                    // Example: password becomes hasPassword and token becomes hasToken. Each flag
                    // is true when a non-empty value was stored.
                    cfg["has" + char.ToUpperInvariant(k[0]) + k.Substring(1)] = has;
                }
                // With no driver for the type, or no status for the id, the connection reads
                // stopped, with empty detail and zero counters.
                var st = drv?.StatusOf(c.Id);
                // A connection missing from activeById counts as active.
                if (!activeById.TryGetValue(c.Id, out bool active)) active = true;
                list.Add(new Dictionary<string, object>
                {
                    { "id", c.Id }, { "type", c.Type }, { "name", c.Name }, { "host", c.Host }, { "port", c.Port },
                    { "pollInterval", c.PollIntervalMs }, { "timeoutMs", c.TimeoutMs }, { "active", active },
                    { "config", cfg }, { "tagCount", c.Tags.Count },
                    { "status", st != null ? st["status"] : "stopped" },
                    { "detail", st != null ? st["detail"] : "" },
                    { "messages", st != null ? st["messages"] : 0 },
                    { "errors", st != null ? st["errors"] : 0 },
                    { "lastMessage", st != null ? st["lastMessage"] : null },
                });
            }
        }
        GwSend(resp, 200, new Dictionary<string, object> { { "success", true }, { "connections", list } });
    }

    // ---- operation labels (console log, GMP prompt and pending list) ----

    private static readonly Dictionary<string, string> OperationNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["POST /api/me/password"] = "Změna vlastního hesla",
        ["POST /api/logout"] = "Odhlášení",
        ["POST /api/users"] = "Založení uživatele",
        ["POST /api/roles"] = "Založení role",
        ["POST /api/reload"] = "Znovunačtení konfigurace",
        ["POST /api/stop"] = "Zastavení REST API",
        ["POST /api/drivers/activate"] = "Aktivace driveru",
        ["POST /api/drivers/pause"] = "Pozastavení driveru",
        ["POST /api/drivers/resume"] = "Obnovení driveru",
        ["POST /api/drivers/start"] = "Spuštění driveru",
        ["POST /api/drivers/stop"] = "Zastavení driveru",
        ["POST /api/drivers/http/tags"] = "Založení HTTP tagu",
        ["POST /api/drivers/modbus/tags"] = "Založení Modbus tagu",
        ["PUT /api/drivers/modbus/tags"] = "Úprava Modbus tagu",
        ["POST /api/drivers/modbus/test"] = "Test Modbus spojení",
        ["POST /api/drivers/siemens/tags"] = "Založení Siemens tagu",
        ["PUT /api/drivers/siemens/tags"] = "Úprava Siemens tagu",
        ["POST /api/drivers/siemens/connections"] = "Uložení Siemens spojení",
        ["DELETE /api/drivers/siemens/connections"] = "Smazání Siemens spojení",
        ["POST /api/drivers/siemens/proxy/test"] = "Test Siemens PLC",
        ["POST /api/drivers/siemens/proxy/read-bytes"] = "Čtení bajtů ze Siemens PLC",
        ["POST /api/drivers/siemens/scan"] = "Vyhledání Siemens PLC",
        ["POST /api/config/connections"] = "Uložení spojení",
        ["DELETE /api/config/connections"] = "Smazání spojení",
        ["PUT /api/settings/opcua"] = "Nastavení OPC UA serveru",
        ["PUT /api/settings/opcda"] = "Nastavení OPC DA serveru",
        ["PUT /api/settings/ntp"] = "Nastavení synchronizace času",
        ["POST /api/settings/ntp/test"] = "Test časového serveru",
        ["PUT /api/settings/alarms"] = "Nastavení mezí alarmů",
        ["PUT /api/settings/alarms/archive"] = "Nastavení archivu alarmů",
        ["PUT /api/alarms/enable"] = "Povolení alarmů",
        ["POST /api/alarms/ack"] = "Potvrzení alarmu",
        ["POST /api/alarms/comment"] = "Komentář k alarmu",
        ["DELETE /api/alarms/history"] = "Smazání historie alarmů",
        ["PUT /api/settings/notifications"] = "Nastavení notifikací",
        ["POST /api/settings/notifications/test-sms"] = "Testovací SMS",
        ["POST /api/settings/notifications/test-mail"] = "Testovací e-mail",
        ["POST /api/settings/notifications/sms-probe"] = "Zjištění SMS modemu",
        ["PUT /api/settings/archive"] = "Nastavení archivu",
        ["POST /api/settings/archive/test"] = "Test archivu",
        ["PUT /api/settings/archive/tags"] = "Výběr archivovaných tagů",
        ["PUT /api/archive/enable"] = "Povolení archivu",
        ["PUT /api/settings/visu"] = "Nastavení Vizualizace",
        ["PUT /api/visu/tags"] = "Tag ve Vizualizaci",
        ["PUT /api/visu/blocks"] = "Bloky Vizualizace",
        ["POST /api/push/register"] = "Registrace zařízení pro Push",
        ["POST /api/push/unregister"] = "Odregistrování zařízení pro Push",
        ["PUT /api/settings/push"] = "Nastavení Push notifikací",
        ["POST /api/settings/push/test"] = "Testovací Push notifikace",
        ["PUT /api/signals"] = "Odvozené signály tagu",
        ["POST /api/license"] = "Instalace licence",
        ["DELETE /api/license"] = "Odebrání licence",
        ["POST /api/update/check"] = "Kontrola aktualizací",
        ["POST /api/update/install"] = "Instalace aktualizace",
        ["PUT /api/settings/gmp"] = "Nastavení GMP",
        ["POST /api/gateway/connections"] = "Uložení připojení brány",
        ["PUT /api/gateway/connections"] = "Uložení připojení brány",
        ["POST /api/gateway/tags"] = "Uložení tagu brány",
        ["PUT /api/gateway/tags"] = "Uložení tagu brány",
        ["POST /api/gateway/tags/bulk"] = "Uložení tagů brány",
        ["PUT /api/gateway/tags/bulk"] = "Uložení tagů brány",
        ["POST /api/gateway/preview"] = "Náhled dat brány",
        ["POST /api/gateway/bridges"] = "Uložení převodu",
        ["PUT /api/gateway/bridges"] = "Uložení převodu",
    };

    /// <summary>Readable label of an operation; unknown ones read "METHOD path".</summary>
    private static string GetOperationName(string path, string method)
    {
        // Exact labels are looked up first, keyed "METHOD path" case-sensitively. POST
        // /api/gateway/tags/bulk therefore finds its label before the tags/ prefix rule below
        // could match.
        if (OperationNames.TryGetValue(method + " " + path, out string name)) return name;
        string Rest(string prefix) => Uri.UnescapeDataString(path.Substring(prefix.Length));
        if (path.StartsWith("/api/tags/", StringComparison.Ordinal))
            return (method == "DELETE" ? "Smazání tagu " : "Úprava tagu ") + Rest("/api/tags/");
        if (path.StartsWith("/api/drivers/write/", StringComparison.Ordinal))
            return "Zápis hodnoty tagu " + Rest("/api/drivers/write/");
        // Any users path ending in /password gets the password label whatever the method.
        // Otherwise DELETE decides between the delete and edit labels.
        if (path.StartsWith("/api/users/", StringComparison.Ordinal))
            return path.EndsWith("/password", StringComparison.Ordinal) ? "Nastavení hesla uživatele"
                : method == "DELETE" ? "Smazání uživatele" : "Úprava uživatele";
        if (path.StartsWith("/api/roles/", StringComparison.Ordinal))
            return method == "DELETE" ? "Smazání role" : "Úprava role";
        if (path.StartsWith("/api/settings/push/devices/", StringComparison.Ordinal)) return "Smazání zařízení pro Push";
        // These gateway paths carry an id after the prefix and are labelled as deletions whatever
        // the method.
        if (path.StartsWith("/api/gateway/connections/", StringComparison.Ordinal)) return "Smazání připojení brány";
        if (path.StartsWith("/api/gateway/tags/", StringComparison.Ordinal)) return "Smazání tagu brány";
        if (path.StartsWith("/api/gateway/bridges/", StringComparison.Ordinal)) return "Smazání převodu";
        // Unknown operations fall back to the raw method and path, for example GET /api/foo.
        return method + " " + path;
    }

    // ---- Modbus test results ----

    private void HandleGetModbusTestResults(ApiResponse resp)
    {
        SendJson(resp, 200, ToJson(new Dictionary<string, object>
        {
            { "success", true }, { "results", _modbusTestResults.GetAll() }
        }));
    }

    private void HandleGetModbusTestResult(ApiResponse resp, string fileName)
    {
        // An unknown file name answers 404 in the GwError shape.
        var r = _modbusTestResults.Get(fileName);
        if (r == null)
        {
            GwError(resp, 404, "Výsledek testu nenalezen.");
            return;
        }
        SendJson(resp, 200, ToJson(r));
    }

    // ---- Modbus test helpers ----

    /// <summary>FC1/FC2 read; the reply carries the bits LSB first.</summary>
    private static bool[] ModbusReadCoils(ModbusTransport tr, byte slaveId, ushort startAddr, ushort count, byte fc)
    {
        byte[] data = ModbusReadData(tr, slaveId, startAddr, count, fc);
        // A reply shorter than count bits throws, and any extra bytes are ignored.
        if (data.Length * 8 < count) throw new Exception("Neplatná délka odpovědi");
        var bits = new bool[count];
        // Bit i is bit i mod 8 of byte i / 8, least significant first. With count 10, bit 9 is bit
        // 1 of the second byte.
        for (int i = 0; i < count; i++) bits[i] = ((data[i / 8] >> (i % 8)) & 1) != 0;
        return bits;
    }

    private static ushort[] ApplyModbusByteOrder(ushort[] registers, string order)
    {
        // The array passed in is also what comes back, so the caller gets whatever ApplyByteOrder
        // left in it.
        ModbusTcpDriver.ApplyByteOrder(registers, order);
        return registers;
    }

    /// <summary>Register type name (Coil, DiscreteInput, InputRegister, HoldingRegister) → function code.</summary>
    private static byte ParseFunctionCode(string registerType)
        => ModbusTcpDriver.GetFunctionCode(DriverManager.ParseRegisterType(registerType));

    /// <summary>Data type name of the test or of a tag (UInt16…, or VT_* of the tag table) in the
    /// names of <see cref="Models.ModbusTagConfig.GetEffectiveRegisterCount"/>.</summary>
    private static string ModbusTypeName(string dataType)
    {
        // VT_ names from the tag table map to the plain names. Anything else is only trimmed and
        // upper-cased, so uint16 becomes UINT16 and null an empty string.
        switch ((dataType ?? "").Trim().ToUpperInvariant())
        {
            case "VT_BOOL": return "BOOL";
            case "VT_I2": return "INT16";
            case "VT_UI2": return "UINT16";
            case "VT_I4": return "INT32";
            case "VT_UI4": return "UINT32";
            case "VT_R4": return "FLOAT";
            case "VT_R8": return "DOUBLE";
            case "VT_I8": return "INT64";
            case "VT_UI8": return "UINT64";
            case "VT_BSTR": return "STRING";
            default: return (dataType ?? "").Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// A throwaway config reuses GetEffectiveRegisterCount, so test decoding and tag decoding use
    /// the same count per type.
    /// </summary>
    private static int GetRegisterCountFromDataType(string dataType)
        => new Models.ModbusTagConfig { DataType = ModbusTypeName(dataType) }.GetEffectiveRegisterCount();

    /// <summary>Value of the read registers (big-endian words, byte order already applied) or of the
    /// first bit, as invariant text.</summary>
    private static string ParseModbusValue(ushort[] registers, bool[] bits, string dataType)
    {
        // Coil reads pass bits, and only the first one counts. An empty array reads false.
        if (bits != null) return bits.Length > 0 && bits[0] ? "true" : "false";
        if (registers == null || registers.Length == 0) return "";
        string type = ModbusTypeName(dataType);
        // STRING needs one register and then decodes all of them. Every other type needs its own
        // register count, and a shorter read throws.
        int need = type == "STRING" ? 1 : GetRegisterCountFromDataType(type);
        if (registers.Length < need)
            throw new Exception("Typ " + dataType + " potřebuje " + need + " registry, přečteno " + registers.Length);
        ulong raw = 0;
        // Words are joined big-endian with the first register highest: [0x4148, 0x0000] gives raw
        // 0x41480000.
        for (int i = 0; i < need; i++) raw = (raw << 16) | registers[i];
        var ci = CultureInfo.InvariantCulture;
        switch (type)
        {
            case "BOOL": return registers[0] != 0 ? "true" : "false";
            case "INT16": return ((short)registers[0]).ToString(ci);
            // With two registers [0xFFFF, 0xFFFE], raw is 0xFFFFFFFE. Casting it back to int gives
            // -2, while UINT32 prints 4294967294.
            case "INT32": return ((int)(uint)raw).ToString(ci);
            case "UINT32": return ((uint)raw).ToString(ci);
            // The raw value 0x41480000 from the example above reads as 12.5.
            case "FLOAT": case "FLOAT32": return BitConverter.UInt32BitsToSingle((uint)raw).ToString(ci);
            case "DOUBLE": case "FLOAT64": return BitConverter.UInt64BitsToDouble(raw).ToString(ci);
            case "INT64": return ((long)raw).ToString(ci);
            case "UINT64": return raw.ToString(ci);
            case "STRING":
                var bytes = new byte[registers.Length * 2];
                // Each register gives its high byte first, then its low byte. [0x4142, 0x4300]
                // becomes ABC once trailing NUL bytes are trimmed.
                for (int i = 0; i < registers.Length; i++) { bytes[i * 2] = (byte)(registers[i] >> 8); bytes[i * 2 + 1] = (byte)registers[i]; }
                return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
            // Types without a case of their own, such as UINT16, print the first register as
            // unsigned.
            default: return registers[0].ToString(ci);
        }
    }
}
