/*
 * Serves the REST endpoints for single tags, the driver list and driver activation, the OPC UA
 * server settings, NTP clock checking and the OPC DA wrapper status. Each handler parses the
 * request body with FromJson or ExtractJsonField, validates it, works through _addressSpace,
 * _database or _driverManager, and answers with a status code and JSON through SendJson. Tag value
 * writes and deletes record an audit entry when a UserContext is present. ActivationBlockCode is
 * the one place that decides whether a driver type may be switched on; ActivationBlock turns its
 * code into text. The driver list and both activation endpoints use this pair, so the lock shown
 * in the UI matches the 409 refusal. Settings handlers only persist to the database and report
 * that a restart is needed, except NTP, which also asks the running time-sync driver to reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Config.TimeSync;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Output;
using DormeLor.Json;

namespace DormeLor.Api
{
    /// <summary>
    /// Lightweight HTTP REST API server.
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Writes a value into the in-memory address space, not to the device
        /// (HandleWriteTagToDevice does that through the driver manager). The body must be a JSON
        /// object with a "value" key. A key that is present but holds null is accepted and written
        /// as null. Tags that have a unit base are refused with 403 before anything changes.
        /// </summary>
        private void HandleUpdateTag(ApiResponse resp, string tagId, string body, UserContext userCtx)
        {
            var data = FromJson<Dictionary<string, object>>(body);
            // An unparsable body (null result) and a missing key both end with the same 400.
            if (data == null || !data.ContainsKey("value"))
            {
                var errResp = new Dictionary<string, object> { { "error", "Missing value" } };
                SendJson(resp, 400, ToJson(errResp));
                return;
            }

            // Jednotka se nastavuje jen v konfiguraci tagu (dialog tagu v driveru), REST zápis ji nemění.
            if (_addressSpace.UnitBaseOf(tagId) != null)
            {
                SendJson(resp, 403, ToJson(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "UnitReadOnly" },
                    { "message", "Jednotka se nastavuje jen v konfiguraci tagu (dialog tagu v driveru)." }
                }));
                return;
            }

            // The old value is read before WriteValue so the audit entry can hold both the value
            // before the write and the value after it. A missing tag or a null value gives a null
            // oldValue.
            var oldTag = _addressSpace.GetTag(tagId);
            var oldValue = oldTag?.Value?.ToString();

            // Any JSON type is flattened with ToString, so the address space always receives a
            // string, or null when the body held null.
            var value = data["value"]?.ToString();
            _addressSpace.WriteValue(tagId, value, null);

            // Requests without a user context still write the value; only the audit entry is
            // skipped.
            if (userCtx != null)
            {
                _database.AddAuditTrail(userCtx.UserId, "TAG_WRITE", "Tag", tagId, "Změna hodnoty tagu", oldValue, value, userCtx.ClientIp, true, null);
            }

            var respDict = new Dictionary<string, object> { { "success", true } };
            SendJson(resp, 200, ToJson(respDict));
        }

        /// <summary>
        /// Deletes the tag from the database synchronously and answers 200. It then removes the tag
        /// from the running drivers on a background task, so the client does not wait for the
        /// driver cleanup.
        /// </summary>
        private void HandleDeleteTag(ApiResponse resp, string tagId, UserContext userCtx)
        {
            if (string.IsNullOrEmpty(tagId))
            {
                ConsoleLogger.Warn("[RestAPI] DELETE /api/tags/ – prázdný tagId");
                SendJson(resp, 400, "{\"error\":\"tagId is empty\"}");
                return;
            }
            ConsoleLogger.Info($"[RestAPI] DELETE tag: '{tagId}'");
            _database.DeleteTag(tagId);

            if (userCtx != null)
            {
                // For a delete, the "old value" slot of the audit entry holds the tag id and the
                // new value is null.
                _database.AddAuditTrail(userCtx.UserId, "TAG_DELETE", "Tag", tagId, "Tag smazán", tagId, null, userCtx.ClientIp, true, null);
            }

            var respDict = new Dictionary<string, object> { { "success", true } };
            SendJson(resp, 200, ToJson(respDict));
            // Fire-and-forget: HTTP DELETE se vrátí okamžitě, drivery se čistí na pozadí.
            var drvManager = _driverManager;
            var deletedTagId = tagId;
            // The task is discarded, so nothing awaits it. Every exception is caught inside and
            // logged, so no failure is left unobserved. For a short time after the 200, drivers
            // may still carry the tag.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    drvManager?.RemoveTagFromDrivers(deletedTagId);
                    if (drvManager != null)
                        ConsoleLogger.Ok($"[RestAPI] Po smazání '{deletedTagId}': celkem {drvManager.TotalTagCount} tagů");
                }
                catch (Exception asyncEx)
                {
                    ConsoleLogger.Exception("[RestAPI] RemoveTagFromDrivers failed", asyncEx);
                }
            });
        }

        /// <summary>
        /// Zapíše hodnotu tagu do zařízení přes DriverManager.
        /// Body: { "value": &lt;hodnota&gt; }.
        /// Audit log se zapisuje do DB s uživatelem z HTTP session (stejně jako HandleUpdateTag).
        /// </summary>
        private void HandleWriteTagToDevice(ApiResponse resp, string tagId, string body, UserContext userCtx)
        {
            // Rejects an empty id before the body is parsed.
            if (string.IsNullOrEmpty(tagId))
            {
                SendJson(resp, 400, "{\"error\":\"tagId is empty\"}");
                return;
            }
            // A null body is replaced by an empty string before ExtractJsonField runs. A null
            // result means the "value" field was not found, and the request ends with 400.
            var val = ExtractJsonField(body ?? "", "value");
            if (val == null)
            {
                SendJson(resp, 400, "{\"error\":\"missing value field\"}");
                return;
            }

            ConsoleLogger.Info($"[RestAPI] WRITE tag '{tagId}' = '{val}'");
            try
            {
                // Zápis přes DriverManager; pokud selže, vrať 422 s popisem chyby.
                var error = _driverManager?.WriteFromRest(tagId, val);
                if (error != null)
                {
                    ConsoleLogger.Warn($"[RestAPI] WRITE tag '{tagId}' failed: {error}");
                    // Double quotes in the error are backslash-escaped so the hand-built JSON
                    // stays one string. For example, the error bad "x" is sent as {"error":"bad
                    // \"x\""}.
                    SendJson(resp, 422, $"{{\"error\":\"{error.Replace("\"", "\\\"")}\"}}");
                    return;
                }

                if (userCtx != null)
                {
                    // Unlike HandleUpdateTag, the old and new value columns stay null here; the
                    // written value appears only inside the description text.
                    _database.AddAuditTrail(userCtx.UserId, "TAG_WRITE", "Tag", tagId, $"Zapsána hodnota '{val}'", null, null, userCtx.ClientIp, true, null);
                }
                ConsoleLogger.Ok($"[RestAPI] WRITE tag '{tagId}' OK");
                SendJson(resp, 200, "{\"success\":true}");
            }
            catch (Exception ex)
            {
                // Exceptions thrown during the driver write become a 500 carrying the exception
                // message.
                ConsoleLogger.Exception($"[RestAPI] WRITE tag '{tagId}' exception", ex);
                SendJson(resp, 500, $"{{\"error\":\"{ex.Message.Replace("\"", "\\\"")}\"}}");
            }
        }

        // Převede jeden snapshot tagu na Dictionary.
        private static Dictionary<string, object> TagToDictionary(TagDefinition tag)
        {
            // For a null tag this returns a placeholder shape: an empty id, quality 0, read-only
            // rights and the current UTC time. It carries alarm keys and has no dataType, units or
            // bool texts.
            if (tag == null) // prázdný tvar pro neexistující tag
            {
                return new Dictionary<string, object>
                {
                    { "id", "" }, { "value", null }, { "quality", 0 }, { "rights", "r" },
                    { "timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
                    { "isSimulated", 0 }, { "pollInterval", 0 }, { "archiveEnabled", false },
                    { "alarmEnabled", false }, { "alarmLow", null }, { "alarmHigh", null },
                    { "alertLow", null }, { "alertHigh", null },
                };
            }
            // Only AccessRights equal to 3 maps to "rw"; every other number, such as 1 or 2, is
            // reported as "r".
            var rights = tag.AccessRights == 3 ? "rw" : "r";
            var tagId = tag.ItemId ?? "";
            return new Dictionary<string, object>
            {
                { "id",             tagId },
                { "value",          tag.Value },
                { "quality",        tag.Quality },
                { "rights",         rights },
                { "timestamp",      tag.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
                { "isSimulated",    tag.IsSimulated != false ? 1 : 0 },
                { "pollInterval",   tag.PollInterval },
                { "archiveEnabled", tag.ArchiveEnabled },
                { "dataType",       tag.DataType.ToString() },
                { "units",          tag.Units ?? "" },
                { "boolOn",         SplitBoolText(tag.BoolText)[0] },
                { "boolOff",        SplitBoolText(tag.BoolText)[1] }
            };
        }

        /// <summary>
        /// Returns 404 when the address space has no such tag; otherwise it returns the same
        /// dictionary shape that TagToDictionary builds.
        /// </summary>
        private void HandleGetTag(ApiResponse resp, string tagId)
        {
            var tag = _addressSpace.GetTag(tagId);
            if (tag == null)
            {
                SendJson(resp, 404, ToJson(new Dictionary<string, object> { { "error", "Tag not found" } }));
                return;
            }

            SendJson(resp, 200, ToJson(TagToDictionary(tag)));
        }

        /// <summary>
        /// Lists every driver type stored in the database together with its tag and connection
        /// counts. For each driver it evaluates the activation guard, so the UI can lock the toggle
        /// and show the same reason and code that HandleDriverActivate would return.
        /// </summary>
        private void HandleGetDrivers(ApiResponse resp)
        {
            try
            {
                ConsoleLogger.Header("[RestAPI] HandleGetDrivers: Načítání VŠECH driverů...");
                var drivers = _database.GetAllDriversWithStats();
                ConsoleLogger.Info($"[RestAPI] Nalezeno {drivers.Count} driverů v DB");

                var result = new List<Dictionary<string, object>>();
                foreach (var d in drivers)
                {
                    ConsoleLogger.Debug($"[RestAPI]   ► Driver: {d.TypeCode ?? "NULL"} ({d.DisplayName ?? "NULL"}), Tags: {d.TagCount}, Connections: {d.ConnectionCount}, Active: {d.Active}");
                    // Když licence/platforma aktivaci nedovolí, UI ji zamkne a ukáže důvod.
                    var block = ActivationBlock(d.TypeCode);
                    result.Add(new Dictionary<string, object>
                    {
                        { "id", d.Id },
                        { "typeCode", d.TypeCode ?? "" },
                        { "displayName", d.DisplayName ?? "" },
                        { "tagCount", d.TagCount },
                        { "connectionCount", d.ConnectionCount },
                        { "active", d.Active },
                        { "canActivate", block == null },
                        { "blockReason", block ?? "" },
                        { "blockCode", ActivationBlockCode(d.TypeCode) ?? "" }
                    });
                }

                var json = ToJson(result);
                // Only the first 300 characters are logged. Math.Min keeps Substring within range
                // when the JSON is shorter than that.
                ConsoleLogger.Debug($"[RestAPI] JSON odpověď ({json.Length} znaků): {json.Substring(0, Math.Min(300, json.Length))}");
                SendJson(resp, 200, json);
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetDrivers", ex);
                // The stack trace goes only to the debug log; the client receives just the
                // message.
                ConsoleLogger.Debug(ex.StackTrace);
                var errResp = new Dictionary<string, object> { { "error", ex.Message } };
                SendJson(resp, 500, ToJson(errResp));
            }
        }

        /// <summary>
        /// Zapne nebo vypne typ driveru v DB.
        ///
        /// Body: { "typeCode": "OpcUa", "active": true|false }
        ///
        /// Změna se projeví až po restartu služby.
        /// </summary>
        private void HandleDriverActivate(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                // A missing key or a null typeCode both lead to the 400 below.
                var typeCode = data != null && data.ContainsKey("typeCode") ? data["typeCode"]?.ToString() : null;
                // A missing "active" key counts as false, so a body carrying only typeCode
                // deactivates the driver. A string that Convert.ToBoolean cannot parse throws, and
                // the request ends with 500.
                var active   = data != null && data.ContainsKey("active")   && Convert.ToBoolean(data["active"]);
                if (string.IsNullOrEmpty(typeCode))
                {
                    SendJson(resp, 400, "{\"error\":\"typeCode required\"}");
                    return;
                }
                // Při zapnutí platí guard platformy i licence.
                if (active)
                {
                    var block = ActivationBlock(typeCode);
                    if (block != null)
                    {
                        // The 409 puts the machine-readable code in "error" and the readable text
                        // in "message".
                        SendJson(resp, 409, ToJson(new Dictionary<string, object>
                        {
                            { "success", false }, { "error", ActivationBlockCode(typeCode) }, { "message", block }
                        }));
                        return;
                    }
                }
                // Only the database flag changes; a driver that is already running is not touched
                // here.
                _database.SetDriverActive(typeCode, active);
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", true },
                    { "typeCode", typeCode },
                    { "active", active },
                    { "message", "Uloženo. Aktivace/deaktivace serveru se projeví po restartu služby." }
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] DriverActivate", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        /// <summary>
        /// Důvod blokace aktivace driveru, nebo null = lze aktivovat.
        /// </summary>
        private static string ActivationBlock(string typeCode)
        {
            switch (ActivationBlockCode(typeCode))
            {
                case "Platform":
                    if (!DcomConfigurator.IsWindows)
                        return "OPC DA je COM/DCOM – na této platformě (" + DcomConfigurator.GetStatus().OsPlatform + ") nenaběhne. Zapnout jde jen na Windows.";
                    return "OPC DA je COM/DCOM – v kontejneru nenaběhne. Zapnout jde jen na Windows mimo kontejner.";
                case "NotLicensed": return "Funkce není v licenci – rozšiřte licenci (stránka Licence).";
                default: return null;
            }
        }

        /// <summary>Kód blokace ("Platform"/"NotLicensed") nebo null = lze aktivovat.</summary>
        private static string ActivationBlockCode(string typeCode)
        {
            // The platform check runs first and compares the type code without regard to case. An
            // OPC DA wrapper on an unsupported platform therefore reports "Platform" even if it is
            // also unlicensed.
            if (string.Equals(typeCode, "OpcDaWrapper", StringComparison.OrdinalIgnoreCase) && !DcomConfigurator.Supported)
                return "Platform";
            // Other types only face the license check. When no feature is mapped (null), the type
            // is not license-gated.
            var feature = LicenseFeatures.ForDriverType(typeCode);
            if (feature != null && !LicenseService.Current.IsFeatureAllowed(feature)) return "NotLicensed";
            return null;
        }

        // ── OPC UA server nastavení (settings tabulka, klíče opcua.*) ──

        private void HandleGetOpcUaSettings(ApiResponse resp)
        {
            try
            {
                // Zapnutí serveru = příznak active v tabulce drivers.
                bool manage = _database.IsDriverActive("OpcUa");
                int port;
                // Non-numeric or non-positive text falls back to 4840; "abc" and "0" both give
                // 4840. Values above 65535 are returned as stored.
                if (!int.TryParse(_database.GetSystemSetting("opcua.port", "4840"), out port) || port <= 0) port = 4840;
                string authMode   = _database.GetSystemSetting("opcua.security.authMode", "anonymous");
                // The flag is true only when the stored text equals "true", in any letter case.
                bool allowAnon    = string.Equals(_database.GetSystemSetting("opcua.security.allowAnonymousRead", "false"), "true", StringComparison.OrdinalIgnoreCase);
                string policy     = _database.GetSystemSetting("opcua.security.policy", "Basic256Sha256");
                string messageMode= _database.GetSystemSetting("opcua.security.messageMode", "SignAndEncrypt");
                List<object> users;
                string usersRaw = _database.GetSystemSetting("opcua.security.users", "[]");
                // Users are stored as JSON text. Text that cannot be parsed yields an empty list
                // instead of failing the whole request.
                try { users = SimpleJson.DeserializeObject<List<object>>(usersRaw) ?? new List<object>(); }
                catch { users = new List<object>(); }
                var resultDict = new Dictionary<string, object>
                {
                    { "enabled", manage }, { "port", port },
                    { "endpoint", "opc.tcp://localhost:" + port },
                    { "authMode", authMode }, { "allowAnonymousRead", allowAnon },
                    { "securityPolicy", policy }, { "messageMode", messageMode },
                    { "users", users },
                };
                SendJson(resp, 200, ToJson(resultDict));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetOpcUaSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        /// <summary>
        /// Performs a partial update: each setting is written only when its key is present. A null
        /// body writes nothing and still answers 200.
        /// </summary>
        private void HandleSetOpcUaSettings(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data != null && data.ContainsKey("enabled"))
                {
                    _database.SetDriverActive("OpcUa", Convert.ToBoolean(data["enabled"]));
                }
                if (data != null && data.ContainsKey("port"))
                {
                    int p;
                    // A port that is non-numeric or outside 1..65535 is ignored, and the response
                    // is still 200.
                    if (int.TryParse(data["port"]?.ToString(), out p) && p > 0 && p <= 65535)
                        _database.SetSystemSetting("opcua.port", p.ToString(), "OPC UA");
                }
                if (data != null && data.ContainsKey("authMode"))
                    _database.SetSystemSetting("opcua.security.authMode", string.Equals(data["authMode"]?.ToString(), "user", StringComparison.OrdinalIgnoreCase) ? "user" : "anonymous", "OPC UA");
                if (data != null && data.ContainsKey("allowAnonymousRead"))
                    _database.SetSystemSetting("opcua.security.allowAnonymousRead", Convert.ToBoolean(data["allowAnonymousRead"]) ? "true" : "false", "OPC UA");
                if (data != null && data.ContainsKey("securityPolicy"))
                    _database.SetSystemSetting("opcua.security.policy", data["securityPolicy"]?.ToString() ?? "None", "OPC UA");
                if (data != null && data.ContainsKey("messageMode"))
                    _database.SetSystemSetting("opcua.security.messageMode", data["messageMode"]?.ToString() ?? "None", "OPC UA");
                if (data != null && data.ContainsKey("users"))
                    _database.SetSystemSetting("opcua.security.users", ToJson(data["users"] ?? new List<object>()), "OPC UA");
                SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true }, { "message", "Uloženo. Změna se projeví po restartu služby." } }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SetOpcUaSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        // ── NTP synchronizace hodin ──

        private static Dictionary<string, object> NtpResultJson(SntpResult r)
        {
            // A null result gives null. Times are converted to local time and formatted with the
            // invariant culture. serverTime stays empty when the query failed.
            if (r == null) return null;
            return new Dictionary<string, object>
            {
                { "success", r.Success }, { "server", r.Server ?? "" }, { "address", r.Address ?? "" },
                { "stratum", r.Stratum }, { "offsetMs", r.OffsetMs }, { "delayMs", r.DelayMs },
                { "referenceId", r.ReferenceId ?? "" },
                { "serverTime", r.Success ? r.ServerTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : "" },
                { "checkedAt", r.CheckedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                { "error", r.Error ?? "" }
            };
        }

        /// <summary>Příkaz, kterým se mají v daném OS a prostředí hodiny narovnat (zobrazen v UI).</summary>
        private static string NtpOsCommand(IList<string> servers, bool inContainer)
        {
            // The pool.ntp.org fallback is used only in the Linux text; the Windows text joins the
            // configured servers, each with a suffix added.
            var ntp = servers.Count > 0 ? string.Join(" ", servers) : "pool.ntp.org";
            // Inside a container the text only points to the host clock and contains no command.
            if (inContainer)
                return "# The container uses the HOST clock – configure time sync on the host\n" +
                       "# (Docker Desktop on Windows: Windows time; Linux: see the Linux command below).";
            // The OS check runs on the machine hosting the service, so the command matches that
            // host, not the browser.
            if (OperatingSystem.IsWindows())
                return "# Windows – run in PowerShell AS ADMINISTRATOR\n" +
                       "w32tm /config /manualpeerlist:\"" + string.Join(" ", servers.Select(s => s + ",0x8")) + "\" /syncfromflags:manual /reliable:no /update\n" +
                       "Set-Service w32time -StartupType Automatic; Restart-Service w32time\n" +
                       "w32tm /resync /force\n" +
                       "w32tm /query /status";
            // Default modern Linuxy (Ubuntu/Debian/RHEL9): systemd-timesyncd.
            return "# Linux (systemd-timesyncd) – run as root\n" +
                   "sudo mkdir -p /etc/systemd/timesyncd.conf.d\n" +
                   "printf '[Time]\\nNTP=" + ntp + "\\n' | sudo tee /etc/systemd/timesyncd.conf.d/brirevan.conf\n" +
                   "sudo timedatectl set-ntp true\n" +
                   "sudo systemctl restart systemd-timesyncd\n" +
                   "timedatectl timesync-status";
        }

        private void HandleGetNtpSettings(ApiResponse resp)
        {
            try
            {
                // Saved settings are combined with the live driver state. If no driver is running,
                // online and syncOk stay false and the status stays at its default text.
                var driver = _driverManager?.GetTimeSyncDriver();
                var s = TimeSyncSettings.Load(_database);
                bool online = false, syncOk = false;
                string status = "Driver neběží";
                if (driver != null) driver.Describe(out online, out syncOk, out status);

                // Container mode is detected only when the environment variable equals exactly
                // "1".
                bool container = string.Equals(Environment.GetEnvironmentVariable("INDUSTRY_IN_CONTAINER"), "1", StringComparison.Ordinal);
                var result = new Dictionary<string, object>
                {
                    { "enabled", s.Enabled }, { "servers", string.Join(", ", s.ServerList) },
                    { "intervalSec", s.IntervalSec }, { "maxOffsetMs", s.MaxOffsetMs },
                    { "correctTimestamps", s.CorrectTimestamps },
                    { "online", online }, { "syncOk", syncOk }, { "status", status },
                    { "deviceTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) },
                    { "timeZone", TimeZoneInfo.Local.Id },
                    { "activeCorrectionMs", ServerClock.ActiveCorrectionMs },
                    { "inContainer", container },
                    { "osPlatform", OperatingSystem.IsWindows() ? "Windows" : "Linux" },
                    { "osCommand", NtpOsCommand(s.ServerList, container) }
                };
                // The "last" and "lastGood" keys are added only when a result exists, so clients
                // must treat them as optional.
                var last = driver?.LastResult;
                var good = driver?.LastGoodResult;
                if (last != null) result["last"] = NtpResultJson(last);
                if (good != null) result["lastGood"] = NtpResultJson(good);
                SendJson(resp, 200, ToJson(result));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetNtpSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        private void HandleSetNtpSettings(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                // A null body is rejected with 400, unlike the OPC UA setter, which accepts it.
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null)
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> { { "error", "Prázdné tělo požadavku" } }));
                    return;
                }
                // The current settings are loaded first and only the keys that were sent overwrite
                // them, so omitted fields keep their saved values.
                var s = TimeSyncSettings.Load(_database);
                if (data.ContainsKey("enabled")) s.Enabled = NotifyBool(data, "enabled");
                if (data.ContainsKey("servers")) s.Servers = NotifyStr(data, "servers", "");
                // The current value is passed as the fallback. Results are clamped: 5 becomes 16
                // and 100000 becomes 86400.
                if (data.ContainsKey("intervalSec")) s.IntervalSec = Clamp(NotifyInt(data, "intervalSec", s.IntervalSec), 16, 86400);
                // Clamped to the range from 1 to 3600000.
                if (data.ContainsKey("maxOffsetMs")) s.MaxOffsetMs = Clamp(NotifyInt(data, "maxOffsetMs", s.MaxOffsetMs), 1, 3600000);
                if (data.ContainsKey("correctTimestamps")) s.CorrectTimestamps = NotifyBool(data, "correctTimestamps");

                // The check runs after the merge, so enabling with an empty list is rejected even
                // when the body sent no servers. Nothing is saved in that case.
                if (s.Enabled && s.ServerList.Count == 0)
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> { { "error", "Zadejte alespoň jeden NTP server." } }));
                    return;
                }
                // Saving comes before RequestReload so the driver reads the new values. Without a
                // driver, the settings are only saved.
                s.Save(_database);
                // Driver si nové nastavení načte znovu
                _driverManager?.GetTimeSyncDriver()?.RequestReload();

                if (userCtx != null)
                    _database.AddAuditTrail(userCtx.UserId, "NTP_CONFIG", "TimeSync", "settings",
                        string.Format("Kontrola času {0}: {1}, interval {2} s, limit {3} ms, korekce razítek {4}",
                            s.Enabled ? "zapnuta" : "vypnuta", string.Join(", ", s.ServerList), s.IntervalSec, s.MaxOffsetMs,
                            s.CorrectTimestamps ? "ano" : "ne"),
                        null, s.Enabled ? "1" : "0", userCtx.ClientIp, true, null);

                SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true } }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SetNtpSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        /// <summary>Jeden test na zadané (nebo uložené) NTP servery, nic neukládá.</summary>
        private void HandleTestNtp(ApiResponse resp, string body)
        {
            try
            {
                // A blank body is allowed. Servers sent in the body override the saved list only
                // in memory for this test.
                var data = string.IsNullOrWhiteSpace(body) ? null : FromJson<Dictionary<string, object>>(body);
                var s = TimeSyncSettings.Load(_database);
                if (data != null && data.ContainsKey("servers")) s.Servers = NotifyStr(data, "servers", "");

                var results = new List<object>();
                bool anyOk = false;
                // At most five servers are queried, one after another, so each unresponsive server
                // adds its timeout to the response time.
                foreach (var srv in s.ServerList.Take(5))
                {
                    var r = SntpClient.Query(srv, 3000);
                    // The overall success is true when any single server answered.
                    anyOk = anyOk || r.Success;
                    results.Add(NtpResultJson(r));
                    ConsoleLogger.Info(string.Format(CultureInfo.InvariantCulture, "[TimeSync] Test {0}: {1}", srv,
                        r.Success ? string.Format(CultureInfo.InvariantCulture, "OK stratum {0}, odchylka {1:0.0} ms, zpoždění {2:0.0} ms", r.Stratum, r.OffsetMs, r.DelayMs) : r.Error));
                }
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", anyOk },
                    { "deviceTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) },
                    { "results", results }
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] TestNtp", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        // ── OPC DA wrapper (DCOM, jen Windows) ──

        /// <summary>Stav wrapperu, jeho registrace a DCOM konfigurace.</summary>
        private void HandleGetOpcDaSettings(ApiResponse resp)
        {
            try
            {
                // Reports the DCOM and registration state together with the database switch and
                // the license check, for the OPC DA page.
                var st = DcomConfigurator.GetStatus();
                bool enabled = _database.IsDriverActive("OpcDaWrapper");
                var result = new Dictionary<string, object>
                {
                    { "enabled", enabled },                       // persistentní přepínač (DB)
                    { "supported", st.Supported },
                    { "licensed", LicenseService.Current.IsFeatureAllowed("OPCDA") },
                    { "canActivate", ActivationBlock("OpcDaWrapper") == null },
                    { "blockReason", ActivationBlock("OpcDaWrapper") ?? "" },
                    { "blockCode", ActivationBlockCode("OpcDaWrapper") ?? "" },
                    { "isWindows", st.IsWindows },
                    { "inContainer", st.InContainer },
                    { "osPlatform", st.OsPlatform },
                    { "osVersion", st.OsVersion },
                    // reálný stav běhu serveru: wrapper startuje jen u 32bit procesu
                    { "effective", enabled && st.Supported && !st.Is64BitProcess },
                    { "is64BitProcess", st.Is64BitProcess },
                    { "runningAsService", st.RunningAsService },
                    { "registered", st.Registered },
                    { "registeredBothViews", st.RegisteredBothViews },
                    { "registeredExePath", st.RegisteredExePath },
                    { "exePath", st.ExePath },
                    { "clsid", st.Clsid },
                    { "progId", st.ProgId },
                    { "serviceName", st.ServiceName },
                    { "serviceMode", st.ServiceMode },
                    { "serviceInstalled", st.ServiceInstalled },
                    { "serviceState", st.ServiceState },
                    { "permissionsSet", st.PermissionsSet },
                    { "permissionsScope", st.PermissionsScope },
                    { "appIdAuthLevel", st.AppIdAuthLevel },
                    { "appIdAuthLevelName", DcomConfigurator.AuthLevelName(st.AppIdAuthLevel) },
                    { "machineAuthLevel", st.MachineAuthLevel },
                    { "machineAuthLevelName", DcomConfigurator.AuthLevelName(st.MachineAuthLevel) },
                    { "recommendedAuthLevel", 2 },
                    { "opcEnumPresent", st.OpcEnumPresent },
                    { "opcEnumPath", st.OpcEnumPath },
                    { "scriptPath", DcomConfigurator.ScriptPath() }
                };
                SendJson(resp, 200, ToJson(result));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetOpcDaSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        private void HandleSetOpcDaSettings(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                // "enabled" is mandatory here, unlike in HandleDriverActivate, where a missing
                // value counts as false.
                if (data == null || !data.ContainsKey("enabled"))
                {
                    SendJson(resp, 400, "{\"error\":\"enabled required\"}");
                    return;
                }
                bool enabled = Convert.ToBoolean(data["enabled"]);
                // Only switching on passes through the activation guard, which answers 409 with
                // its code and text.
                if (enabled)
                {
                    var block = ActivationBlock("OpcDaWrapper");
                    if (block != null)
                    {
                        SendJson(resp, 409, ToJson(new Dictionary<string, object>
                        {
                            { "success", false }, { "error", ActivationBlockCode("OpcDaWrapper") }, { "message", block }
                        }));
                        return;
                    }
                }
                // Only the database flag is saved; the wrapper starts or stops at the next service
                // start.
                _database.SetDriverActive("OpcDaWrapper", enabled);
                string msg = "Uloženo. Změna se projeví po restartu služby.";
                // At most one warning is appended to the message: a platform or container warning,
                // or a note that a 64-bit process skips the wrapper at startup.
                if (enabled && !DcomConfigurator.Supported)
                    msg += DcomConfigurator.IsWindows
                        ? " Pozor: server běží v kontejneru, kam se DCOM nedostane – OPC DA nenaběhne."
                        : " Pozor: server neběží na Windows – OPC DA je COM/DCOM a jinde nenaběhne.";
                else if (enabled && Environment.Is64BitProcess)
                    msg += " Pozor: server běží 64bitově, klasické OPC DA vyžaduje 32bitový build – wrapper se při startu přeskočí.";
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", true }, { "enabled", enabled }, { "message", msg }
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SetOpcDaSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }
    }
}
