/*
 * Handles the REST endpoints that create and update Siemens and Modbus tags, list tag
 * configurations and connections, save and delete connections, reload configuration, report server
 * and license status, stop the API, and decide which role may call which path. A tag write follows
 * one path: parse the JSON body, validate the item id, call the database, add an audit entry,
 * apply unit and ON/OFF texts from the same body, reload the address space, then reload the
 * driver. The handlers share the _database, _addressSpace and nullable _driverManager fields, and
 * reply through SendJson with a status code and a JSON string. Units and ON/OFF texts are written
 * before the address space reload so the reloaded tags already carry them. IsRoleAllowed expects
 * the path already lowercased.
 */
using DormeLor.Api;
using DormeLor.Api.Models;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace DormeLor.Api
{
    /// <summary>
    /// REST API server s whitelist - pouze specifické endpoints pro zápis
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        // ==================== POST /api/tags/siemens/create ====================

        private void HandleCreateSiemensTag(ApiResponse resp, string body, UserContext? userCtx = null)
        {
            try
            {
                // Logs the start of the request and then the raw body at debug level, before any
                // parsing, so a body that later fails to parse still shows up in the log.
                ConsoleLogger.Header("[RestAPI] CreateSiemensTag: Začátek vytváření tagu");
                ConsoleLogger.Debug($"[RestAPI] Request body = {body}");

                // A body that deserializes to null is answered with 400 and the handler returns,
                // so nothing below runs with a null config.
                var config = FromJson<SiemensTagConfig>(body);
                if (config == null)
                {
                    ConsoleLogger.Warn("[RestAPI] CreateSiemensTag: Config is NULL - parsing failed");
                    SendJson(resp, 400, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = "Invalid config - JSON parsing failed" }));
                    return;
                }

                // ✅ PODPORA OBOU FORMÁTŮ (opcItemId i itemId)
                var itemId = !string.IsNullOrWhiteSpace(config.OpcItemId) ? config.OpcItemId :
                             !string.IsNullOrWhiteSpace(config.ItemId) ? config.ItemId : null;

                // The item id is taken from OpcItemId first and from ItemId only when OpcItemId is
                // null or whitespace; for example opcItemId "  " with itemId "DB1.X" gives
                // "DB1.X". If both are blank the request is refused with VALIDATION_ERROR.
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    ConsoleLogger.Warn("[RestAPI] CreateSiemensTag: OpcItemId/ItemId je prázdný");
                    SendJson(resp, 400, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = "OpcItemId je povinné pole", ["errorCode"] = "VALIDATION_ERROR" }));
                    return;
                }

                // Log user context
                var username = userCtx?.Username ?? "anonymous";
                // Without a user context the log shows "anonymous" and "unknown", and no audit
                // entry is written further down.
                var clientIp = userCtx?.ClientIp ?? "unknown";
                ConsoleLogger.Info($"[RestAPI] 👤 {username} ({clientIp}) → CREATE Siemens Tag: {itemId} @ {config.EffectiveHost} rack={config.Rack} slot={config.Slot}");
                ConsoleLogger.Info($"[RestAPI]   Area={config.EffectiveArea}, DataBlock={config.DataBlock ?? "?"}, Offset={config.EffectiveOffset}, BitNumber={config.BitNumber}, DataType={config.DataType ?? "?"}");

                // The database result decides the reply; on failure its Message, ErrorCode and
                // TagName go back to the client unchanged.
                var result = _database.CreateSiemensTag(config);
                if (!result.Success)
                {
                    ConsoleLogger.Warn($"[RestAPI] CreateSiemensTag: {result.Message}");
                    // Maps the database error code to HTTP: DUPLICATE_TAG gives 409,
                    // DATABASE_ERROR gives 500, and any other code, including null, gives 400.
                    int statusCode = result.ErrorCode == "DUPLICATE_TAG" ? 409 : result.ErrorCode == "DATABASE_ERROR" ? 500 : 400;
                    SendJson(resp, statusCode, ToJson(new Dictionary<string, object?> { ["success"] = false, ["message"] = result.Message, ["errorCode"] = result.ErrorCode ?? "UNKNOWN_ERROR", ["tagName"] = result.TagName }));
                    return;
                }

                ConsoleLogger.Ok($"[RestAPI] Siemens tag '{itemId}' uložen do databáze");

                // Audit trail
                if (userCtx != null)
                {
                    // The audit row uses the resolved item id as both the entity id and the new
                    // value, with no old value because the tag did not exist before.
                    _database.AddAuditTrail(userCtx.UserId, "TAG_CREATE", "SiemensTag", itemId,
                        $"Siemens tag vytvořen: {itemId} @ {config.EffectiveHost} area={config.EffectiveArea} DB={config.DataBlock} offset={config.EffectiveOffset} type={config.DataType}",
                        null, itemId, clientIp);
                }

                // Aplikovat jednotku a ON/OFF texty ihned do DB i do paměti.
                ApplyUnitsFromBody(body, itemId, userCtx);

                // Reload AddressSpace z databáze
                _addressSpace.ReloadFromDatabase();

                // Reload Siemens driveru tak, aby nový tag ihned fungoval
                if (_driverManager != null)
                {
                    ConsoleLogger.Info("[RestAPI] Spouštím DriverManager.ReloadSiemensDriver() na pozadí...");
                    // The Siemens driver reload is started on the thread pool and not awaited, so
                    // the 201 reply goes out before the reload ends. Its errors are only logged
                    // and never reach the client.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            _driverManager.ReloadSiemensDriver();
                            ConsoleLogger.Ok("[RestAPI] Siemens driver znovunačten na pozadí.");
                        }
                        catch (Exception reloadEx)
                        {
                            ConsoleLogger.Exception("[RestAPI] ReloadSiemensDriver (bg)", reloadEx);
                        }
                    });
                }
                else
                {
                    ConsoleLogger.Warn("[RestAPI] DriverManager je NULL - Siemens driver nebyl obnoven");
                }

                // reloadedWithoutRestart only tells whether a driver manager was present to start
                // the reload, not whether that background reload succeeded.
                SendJson(resp, 201, ToJson(new Dictionary<string, object?>
                {
                    ["success"] = true,
                    ["tagName"] = itemId,
                    ["message"] = result.Message,
                    ["connectionId"] = result.ConnectionId,
                    ["reloadedWithoutRestart"] = _driverManager != null
                }));
            }
            catch (Exception ex)
            {
                // Any exception thrown in the steps above, including from the database, the unit
                // step or the address space reload, ends here as a 500 with INTERNAL_ERROR.
                ConsoleLogger.Exception("[RestAPI] CreateSiemensTag", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = ex.Message, ["errorCode"] = "INTERNAL_ERROR" }));
            }
        }

        // ==================== POST /api/tags/siemens/update ====================

        private void HandleUpdateSiemensTag(ApiResponse resp, string body, UserContext? userCtx = null)
        {
            try
            {
                // Unlike the create handler, a null config and a blank item id share one 400 reply
                // here.
                var config = FromJson<SiemensTagConfig>(body);
                // Editor může poslat itemId i opcItemId (u Siemens/Modbus alias), proto EffectiveItemId.
                var itemId = config?.EffectiveItemId;
                if (config == null || string.IsNullOrWhiteSpace(itemId))
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = "Neplatná konfigurace nebo prázdné OpcItemId", ["errorCode"] = "VALIDATION_ERROR" }));
                    return;
                }

                // Log user context
                var username = userCtx?.Username ?? "anonymous";
                ConsoleLogger.Info($"[RestAPI] 👤 {username} → UPDATE Siemens Tag: {itemId}");

                // Update reuses the create flow but maps NOT_FOUND to 404 instead of DUPLICATE_TAG
                // to 409; DATABASE_ERROR is still 500 and anything else is 400.
                var result = _database.UpdateSiemensTag(config);
                if (!result.Success)
                {
                    int statusCode = result.ErrorCode == "NOT_FOUND" ? 404 : result.ErrorCode == "DATABASE_ERROR" ? 500 : 400;
                    SendJson(resp, statusCode, ToJson(new Dictionary<string, object?> { ["success"] = false, ["message"] = result.Message, ["errorCode"] = result.ErrorCode ?? "UNKNOWN_ERROR", ["tagName"] = result.TagName }));
                    return;
                }

                // Audit trail
                if (userCtx != null)
                {
                    // The audit entry uses a fixed description and no old value, so it records
                    // that an update happened but not which fields changed.
                    _database.AddAuditTrail(userCtx.UserId, "TAG_UPDATE", "SiemensTag", itemId,
                        $"Siemens tag upraven", null, itemId, userCtx.ClientIp);
                }

                // Unit and ON/OFF texts are applied before the reload, as in create, so the
                // reloaded address space reads the stored values.
                ApplyUnitsFromBody(body, itemId, userCtx);

                // Reload AddressSpace
                _addressSpace.ReloadFromDatabase();

                if (_driverManager != null)
                {
                    // Same fire-and-forget reload as in create: the 200 reply does not wait for it
                    // and a reload failure is only logged.
                    _ = Task.Run(() =>
                    {
                        try { _driverManager.ReloadSiemensDriver(); }
                        catch (Exception rex) { ConsoleLogger.Exception("[RestAPI] ReloadSiemensDriver (bg)", rex); }
                    });
                }

                SendJson(resp, 200, ToJson(new Dictionary<string, object?> { ["success"] = true, ["message"] = result.Message, ["tagName"] = itemId, ["reloadedWithoutRestart"] = _driverManager != null }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] UpdateSiemensTag", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = ex.Message, ["errorCode"] = "INTERNAL_ERROR" }));
            }
        }

        // ==================== GET /api/tags/configs ====================

        private void HandleGetAllTagConfigs(ApiResponse resp)
        {
            try
            {
                // Returns whatever GetAllTagConfigs yields as JSON, with no filtering; a failure
                // gives 500 with only the exception message.
                var configs = _database.GetAllTagConfigs();
                SendJson(resp, 200, ToJson(configs));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetAllTagConfigs", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }
        
        // ==================== GET /api/connections ====================
        
        private void HandleGetAllConnections(ApiResponse resp)
        {
            try
            {
                // Použít unified metodu která sloučí oba systémy konfigurace
                var allConnections = _database.GetAllConnectionsUnified();
                
                // 🆕 PŘIDAT SKUTEČNÝ RUNTIME STATUS POKUD JSOU DRIVERY SPUŠTĚNY
                if (_driverManager != null)
                {
                    // Runtime statuses are looked up by a "host:port" key built from each
                    // connection, so a connection only gets a live status when its host and port
                    // text match the driver manager's key exactly.
                    var runtimeStatuses = _driverManager.GetConnectionRuntimeStatuses();
                    
                    foreach (var conn in allConnections)
                    {
                        // A missing or null host becomes an empty string and a missing port
                        // becomes 0; Convert.ToInt32 also turns a null port value into 0. For
                        // example host "plc1" with port 502 gives "plc1:502", and a row with
                        // neither gives ":0".
                        var host = conn.ContainsKey("host") ? conn["host"]?.ToString() ?? "" : "";
                        var port = conn.ContainsKey("port") ? Convert.ToInt32(conn["port"]) : 0;
                        var endpoint = $"{host}:{port}";
                        
                        if (runtimeStatuses.ContainsKey(endpoint))
                        {
                            var status = runtimeStatuses[endpoint];
                            conn["status"] = status;
                            // Only "running" and "connected" count as online; any other status is
                            // still copied into the row but isOnline is false. Connections with no
                            // matching key keep the status values from the database.
                            conn["isOnline"] = (status == "running" || status == "connected");
                        }
                    }
                }
                
                SendJson(resp, 200, ToJson(allConnections));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetAllConnections", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }
        
        // ==================== POST /api/connections/get ====================
        
        private void HandleGetConnections(ApiResponse resp)
        {
            try
            {
                // Returns the connection list from GetConnections as it is, without the runtime
                // status merge done for GET /api/connections.
                var connections = _database.GetConnections();
                SendJson(resp, 200, ToJson(connections));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetConnections", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }
        
        // ==================== POST /api/connections/upsert ====================
        
        private void HandleUpsertConnection(ApiResponse resp, string body)
        {
            try
            {
                // The body is read as a loose dictionary and passed on unchanged; only a null
                // parse result is refused here, and field checks are left to UpsertConnection.
                var request = FromJson<Dictionary<string, object?>>(body);
                if (request == null)
                {
                    SendJson(resp, 400, "{\"error\":\"Invalid request\"}");
                    return;
                }
                
                // UpsertConnection reports failure through its return value and an out message;
                // when the message is null the client gets a generic text with 400.
                if (_database.UpsertConnection(request, out string? message))
                {
                    // 🔥 CRITICAL: Reload Modbus drivers IMMEDIATELY after connection change
                    if (_driverManager != null)
                    {
                        // The Modbus reload runs synchronously, and its failure is only logged as
                        // a warning: the connection stays saved and the client still gets success.
                        try
                        {
                            _driverManager.ReloadModbusDriver();
                            ConsoleLogger.Ok($"[RestAPI] Spojení uloženo – Modbus driver znovu načten");
                        }
                        catch (Exception reloadEx)
                        {
                            ConsoleLogger.Warn($"[RestAPI] Nelze reloadovat Modbus driver: {reloadEx.Message}");
                        }
                    }
                    
                    SendJson(resp, 200, "{\"success\":true}");
                }
                else
                {
                    var errResponse = new Dictionary<string, object> { ["error"] = message ?? "Failed to save connection" };
                    SendJson(resp, 400, ToJson(errResponse));
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] UpsertConnection", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }
        
        // ==================== POST /api/connections/delete ====================
        
        private void HandleDeleteConnection(ApiResponse resp, string body)
        {
            try
            {
                // The body must parse and contain an "id" key, otherwise 400 is returned before
                // any database call.
                var request = FromJson<Dictionary<string, object?>>(body);
                if (request == null || !request.ContainsKey("id"))
                {
                    SendJson(resp, 400, "{\"error\":\"Missing connection id\"}");
                    return;
                }
                
                // Convert.ToInt32 accepts a number or numeric text such as "7"; a value it cannot
                // convert throws and ends in the outer catch as 500.
                int id = Convert.ToInt32(request["id"]);
                
                if (_database.DeleteConnection(id, out string? message))
                {
                    // After a successful delete the address space is reloaded before the driver,
                    // so tags of the removed connection disappear from memory even if the driver
                    // reload fails.
                    ConsoleLogger.Ok($"[RestAPI] Connection {id} fyzicky smazán včetně tagů");
                    
                    // 🔥 CRITICAL: Reload AddressSpace to remove deleted tags
                    ConsoleLogger.Info($"[RestAPI] Reloaduji AddressSpace kvůli smazání connection...");
                    _addressSpace.ReloadFromDatabase();
                    
                    // 🔥 CRITICAL: Reload Modbus drivers IMMEDIATELY after deletion of modbustcp/opcua connection
                    if (_driverManager != null)
                    {
                        ConsoleLogger.Info($"[RestAPI] Reloaduji Modbus driver...");
                        // As in upsert, a failed Modbus reload is logged only and does not turn
                        // the reply into an error.
                        try
                        {
                            _driverManager.ReloadModbusDriver();
                            ConsoleLogger.Ok($"[RestAPI] Modbus driver reloadován");
                        }
                        catch (Exception reloadEx)
                        {
                            ConsoleLogger.Warn($"[RestAPI] Nelze reloadovat Modbus driver: {reloadEx.Message}");
                        }
                    }
                    
                    SendJson(resp, 200, "{\"success\":true}");
                }
                else
                {
                    var errResponse = new Dictionary<string, object> { ["error"] = message ?? "Failed to delete connection" };
                    SendJson(resp, 400, ToJson(errResponse));
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] DeleteConnection", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }
        
        // ==================== POST /api/reload ====================
        
        private void HandleReload(ApiResponse resp)
        {
            // Reloads the address space from the database and reports success. There is no try
            // here, so an exception from the reload is not turned into a JSON error by this
            // method, and no driver is reloaded.
            _addressSpace.ReloadFromDatabase();
            SendJson(resp, 200, "{\"success\":true,\"message\":\"Configuration reloaded\"}");
        }
        
        // ==================== GET /api/status ====================
        
        private void HandleStatus(ApiResponse resp, UserContext? userCtx)
        {
            // Tag counts come from two sources: TotalTags from the in-memory address space, and
            // the per-driver counts from the database, so the two can differ until the next
            // reload.
            var status = new StatusResponse
            {
                Status = "running",
                TotalTags = _addressSpace.GetAllTags().Count,
                ActiveDrivers = 3,
                UptimeSeconds = GetUptimeSeconds(),
                TagsByDriver = new Dictionary<string, int>
                {
                    ["http"] = _database.GetHttpTags().Count,
                    ["modbus"] = _database.GetModbusTags().Count,
                    ["siemens"] = _database.GetSiemensTags().Count
                },
                Product = "INDUSTRY",
                Version = Branding.Version,   // sjednocená verze
                Vendor  = "brirevan",
                // Stav licence (INDUSTRY + CHARGE) pro okna v UI (stav/patička).
                LicenseMode     = LicenseService.Current.Mode.ToString(),
                LicenseStatus   = LicenseService.Current.ShortStatus
            };

            // Host details such as machine name, process id, executable path, database path and
            // network addresses are added only when a user context is present.
            if (userCtx != null)
            {
                status.ServerHost = Environment.MachineName;
                status.InContainer = DcomConfigurator.InContainer;
                status.RunMode = Environment.UserInteractive ? "console" : "service";
                // Each detail is read in its own try with an empty catch, so one failure leaves
                // just that field unset instead of failing the whole status reply.
                try { status.ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id; } catch { }
                try { status.ExePath = System.Reflection.Assembly.GetExecutingAssembly().Location; } catch { }
                try { status.DatabasePath = _database?.DbPath; } catch { }
                try { status.Addresses = ServerNetwork.List(); } catch { }
            }

            SendJson(resp, 200, ToJson(status));
        }

        // ==================== POST /api/stop — řízené ukončení REST API ====================
        private void HandleStop(ApiResponse resp, UserContext user, string clientIp)
        {
            // Only the Administrator role passes; any other user gets 403 and nothing is logged or
            // stopped.
            if (!IsAdmin(user)) { SendJson(resp, 403, "{\"error\":\"Forbidden\",\"message\":\"Jen správce.\"}"); return; }
            // The audit entry is written before the reply and before the shutdown, so a stop
            // request leaves a record even if stopping fails.
            _database.AddAuditTrail(user.UserId, "API_STOP", "Server", "RestApi", "REST API zastaveno přes /api/stop", null, null, clientIp);
            SendJson(resp, 200, "{\"status\":\"stopping\"}");   // klient dostane odpověď...
            // Stop runs on a separate thread, so this handler returns after sending the reply,
            // without waiting for the shutdown to finish.
            new System.Threading.Thread(() =>                    // ...a přes vlákno se spustí zastavení
            {
                Stop();
            }).Start();
        }
        
        // ==================== GET /api/licenses ====================

        /// <summary>
        /// Vrací seznam driverů s licenční funkcí, expirací licence a tím,
        /// zda je funkce povolena.
        /// </summary>
        private void HandleGetLicenses(ApiResponse resp)
        {
            try
            {
                // One license snapshot is read once and used for every driver in the list, so all
                // rows share the same mode and expiry.
                var lic = LicenseService.Current;
                bool isLicensed = lic.Mode == LicenseMode.Licensed;
                
                // Datum expirace licence; bez Expires platí natrvalo.
                string licenseExpiry;
                // With a full license the expiry is the Expires date, or "9999-12-31" when no
                // Expires is set. In Trial mode it is TrialEndsUtc, and in any other mode it is
                // tomorrow's UTC date. All dates use the invariant culture and the form
                // yyyy-MM-dd.
                if (isLicensed)
                {
                    licenseExpiry = lic.License.Expires.HasValue
                        ? lic.License.Expires.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                        : "9999-12-31";
                }
                else
                {
                    // Trial → konec zkušební doby, jinak zítřejší datum.
                    licenseExpiry = (lic.Mode == LicenseMode.Trial
                        ? lic.TrialEndsUtc
                        : DateTime.UtcNow.AddDays(1))
                        .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                }

                var list = new List<Dictionary<string, object?>>();
                foreach (var drv in _database.GetAllDriversWithStats())
                {
                    // Drivers whose type code has no license feature are skipped, so the list
                    // holds only licensable drivers.
                    var feature = LicenseFeatures.ForDriverType(drv.TypeCode);
                    if (feature == null) continue;
                    
                    // Id and DriverId carry the same driver id, and CreatedAt is always an empty
                    // string.
                    list.Add(new Dictionary<string, object?>
                    {
                        ["Id"]        = drv.Id,
                        ["DriverId"]  = drv.Id,
                        ["TypeCode"]  = drv.TypeCode,
                        ["DisplayName"] = drv.DisplayName,
                        ["Feature"]   = feature,
                        ["Mode"]      = lic.Mode.ToString(),
                        ["Expiry"]    = licenseExpiry,
                        ["Active"]    = lic.IsFeatureAllowed(feature) && !lic.IsRuntimeExpired,
                        ["CreatedAt"] = ""
                    });
                }
                SendJson(resp, 200, ToJson(list));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetLicenses", ex);
                var errResponse = new Dictionary<string, object> { ["error"] = ex.Message };
                SendJson(resp, 500, ToJson(errResponse));
            }
        }

        // ==================== GET /api/machineid ====================
        
        /// <summary>
        /// Vrací Machine ID serveru pro generování licencí
        /// </summary>
        private void HandleGetMachineId(ApiResponse resp)
        {
            // The timestamp is the current UTC time with milliseconds and a literal Z suffix.
            var response = new Dictionary<string, object?>
            {
                ["machineId"] = MachineFingerprint.Current,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            SendJson(resp, 200, ToJson(response));
        }

        // ==================== GET /api/license ====================

        /// <summary>
        /// Stav licence (INDUSTRY + CHARGE) pro okno licence v UI. GET /api/license.
        /// </summary>
        private void HandleGetLicense(ApiResponse resp)
        {
            // The total passed to ToStatus is licensed plus unlicensed tags taken from the address
            // space; for example 120 licensed and 5 unlicensed give a total of 125, with 5
            // unlicensed.
            var status = LicenseService.Current.ToStatus(
                _addressSpace.LicensedTagCount + _addressSpace.UnlicensedTagCount,
                _addressSpace.UnlicensedTagCount);
            // A fixed portal link field is added to the status map before it is serialized.
            status["portalUrl"] = "https://brirevan.example/licence";
            SendJson(resp, 200, ToJson(status));
        }

        // ==================== Authorization ====================
        private static bool IsAdmin(UserContext? u)
            => u != null && string.Equals(u.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null user has no permissions; otherwise the check is passed to RolePermissions.Has
        /// using the user's role name.
        /// </summary>
        private static bool Can(UserContext? u, string perm)
            => u != null && RolePermissions.Has(u.RoleName, perm);

        // Která role smí endpoint daného method+LOWERCASE path.
        private static bool IsRoleAllowed(UserContext u, string path, string method)
        {
            // These paths are allowed for any signed-in user, whatever the method, and are checked
            // before every other rule.
            if (path == "/api/me" || path == "/api/me/password" || path == "/api/logout") return true;

            // --- Alarmy s granulárními oprávněními ---
            if (path.StartsWith("/api/alarms/") || path == "/api/settings/alarms")
            {
                // Every path in the alarm branch returns inside it, so alarm paths never reach the
                // rules below. GET needs alarms.view; other methods need the permission for that
                // exact path and method, and anything else, such as DELETE on /api/alarms/ack, is
                // refused.
                if (method == "GET") return Can(u, "alarms.view");
                if (path == "/api/settings/alarms" && method == "PUT") return Can(u, "alarms.limits");
                if (path == "/api/alarms/enable" && method == "PUT") return Can(u, "alarms.enable");
                if (path == "/api/alarms/ack" && method == "POST") return Can(u, "alarms.ack");
                return path == "/api/alarms/comment" && method == "POST" && Can(u, "alarms.comment");
            }
            // --- Vizualizace: jen čtení hodnot ---
            if (path.StartsWith("/api/visu/") && method == "GET") return Can(u, "values.view");
            // --- Push registrace (mobilní klient) ---
            if (path == "/api/push/register" || path == "/api/push/unregister") {
                // POST to the push register or unregister paths is allowed for anyone signed in;
                // other methods on them go on to the checks below, so a GET is allowed by the
                // general GET rule.
                if (method == "POST") return true;
            }

            // --- Ostatní správa: jen administrátor ---
            if (path.StartsWith("/api/settings/") || path.StartsWith("/api/users") || path.StartsWith("/api/audit")
                || path == "/api/archive/export" || path == "/api/license/request" || path == "/api/machineid") return false;

            // Every remaining GET is allowed for any signed-in user; the checks from here on only
            // see POST, PUT, DELETE and other methods.
            if (method == "GET") return true;     // vše načítat smí každý přihlášený

            // --- Zápisy tagů ---
            string? itemId = null;
            // Only PUT under /api/tags/ and POST under /api/drivers/write/ count as value writes;
            // each takes its item id from a different path segment through GetPathSegment.
            if (method == "PUT" && path.StartsWith("/api/tags/")) itemId = GetPathSegment(path, 2);
            else if (method == "POST" && path.StartsWith("/api/drivers/write/")) itemId = GetPathSegment(path, 3);
            // A write to an item whose id ends in "_unit" is refused here, whatever the
            // permissions. values.write allows any other item, and without it calib.write allows
            // only items that RolePermissions.IsCalibrationItem accepts.
            if (itemId != null)
            {
                // Jméno jednotky dodává Server sám v kanonickém formátu.
                if (itemId.EndsWith("_unit", StringComparison.OrdinalIgnoreCase)) return false;
                if (Can(u, "values.write")) return true;
                return Can(u, "calib.write") && RolePermissions.IsCalibrationItem(itemId);
            }
            // All other mutating requests, and value writes whose item id could not be read,
            // return false.
            return false;                          // zbytek (POST/PUT/DELETE mutací) jen admin
        }

        /// <summary>
        /// Jednotka (units) a ON/OFF popisky bool tagu (boolOn/boolOff) z těla Create/Update
        /// požadavku se uloží do DB i do paměti ještě před reloadem AddressSpace a driveru.
        /// Chyby se jen zalogují, volajícímu se nepředávají.
        /// </summary>
        private void ApplyUnitsFromBody(string? body, string itemId, RestApiServer.UserContext? userCtx)
        {
            // A null or empty body, or a blank item id, means there is nothing to apply. All
            // errors below are caught and logged as a warning, so the calling handler's reply does
            // not depend on this step.
            if (string.IsNullOrEmpty(body) || string.IsNullOrWhiteSpace(itemId)) return;
            try
            {
                // The body is parsed a second time as a plain dictionary because units, boolOn and
                // boolOff are read straight from the request keys.
                var d = SimpleJson.DeserializeObject<Dictionary<string, object>>(body);
                if (d == null) return;
                object? units = null, boolOn = null, boolOff = null;
                bool hasUnit = d.TryGetValue("units", out units);
                bool hasOn = d.TryGetValue("boolOn", out boolOn);
                bool hasOff = d.TryGetValue("boolOff", out boolOff);
                // If the body has none of the three keys, stored units and texts are left as they
                // are. A key that is present with an empty value is still applied, which clears
                // the stored value.
                if (!hasUnit && !hasOn && !hasOff) return;
                // Tag identita u Modbus/Siemens je (ConnectionId + Address …). Address je obvykle bez prefixu,
                // proto ho sladíme s vloženým tagem a pokud se liší od id v těle, doplníme prefix.
                if (itemId.IndexOf('.') < 0
                    && d.TryGetValue("ConnectionId", out var cid) && cid != null
                    && int.TryParse(Convert.ToString(cid, System.Globalization.CultureInfo.InvariantCulture), out int cidInt)
                    && _database.ConnectionItemPrefix(cidInt) is string pfx)
                {
                    itemId = pfx + "." + itemId;
                }
                // Units and ON/OFF texts are handled apart: a body with only boolOn updates the
                // texts and leaves the unit untouched.
                if (hasUnit) ApplyUnits(itemId, units, userCtx);
                if (hasOn || hasOff) ApplyBoolText(itemId, boolOn, boolOff, userCtx);
            }
            catch (Exception ex) { ConsoleLogger.Warn($"[RestAPI] Jednotka {itemId}: {ex.Message}"); }
        }

        /// <summary>Očistí navázaný text ON/OFF stejně jako jméno jednotky (1 řádek, bez „|").</summary>
        private static string CleanBoolText(object? v)
        {
            // '|' nesmí zůstat: jako oddělovač ON/OFF by rozbil rozdělení, proto se nahradí '/'.
            return Sig.CleanUnit(v).Replace("|", "/").Trim();
        }

        /// <summary>Popisky ON/OFF (boolOn/boolOff) uloží do DB i do paměti.</summary>
        private void ApplyBoolText(string itemId, object? on, object? off, RestApiServer.UserContext? userCtx)
        {
            string on2 = CleanBoolText(on);
            string off2 = CleanBoolText(off);
            // Stores the pair as "ON|OFF", for example on "Run" and empty off give "Run|". When
            // both are empty the stored text is an empty string, not a lone "|".
            string raw = (on2.Length == 0 && off2.Length == 0) ? "" : on2 + "|" + off2;
            // SetTagBoolText returns the previous text; null or an unchanged value ends the method
            // with no memory update and no audit entry.
            string? old = _database.SetTagBoolText(itemId, raw);
            if (old == null || old == raw) return;      // nezměněno
            var t = _addressSpace.GetTag(itemId);
            // The tag in memory is updated directly so the new text shows before the next reload;
            // a tag not yet in the address space is skipped.
            if (t != null) t.BoolText = raw;            // ukázat TEĎ, bez čekání na reload
            if (userCtx != null)
                _database.AddAuditTrail(userCtx.UserId, "TAG_BOOLTEXT", "Tag", itemId, "Změna textů ON/OFF",
                    old, raw, userCtx.ClientIp);
        }

        /// <summary>Rozdělí '|'-kódované ON/OFF na kóty (0=ON, 1=OFF).</summary>
        internal static string[] SplitBoolText(string? s)
        {
            // Only the first '|' splits the text: "Run|Stop" gives ["Run","Stop"], "A|B|C" gives
            // ["A","B|C"], "Run" gives ["Run",""], and null or empty gives two empty strings. The
            // result always has two entries.
            if (string.IsNullOrEmpty(s)) return new[] { "", "" };
            int i = s.IndexOf('|');
            return i >= 0 ? new[] { s[..i], s[(i + 1)..] } : new[] { s, "" };
        }

        private void ApplyUnits(string itemId, object? units, RestApiServer.UserContext? userCtx)
        {
            string unit = Sig.CleanUnit(units);  // jeden způsob čištění
            // SetTagUnits returns the previous unit; null or the same unit means no change, so
            // nothing is updated in memory and no audit entry is written.
            string? old = _database.SetTagUnits(itemId, unit);
            if (old == null || old == unit) return;            // nezměněno
            // The in-memory unit is set right away so readers see it before the address space and
            // driver are reloaded.
            _addressSpace.SetUnitsInMemory(itemId, unit);      // ukázat OKAMŽITĚ, bez čekání na reload DriverManageru
            // Log do auditu pokud userCtx
            if (userCtx != null)
                _database.AddAuditTrail(userCtx.UserId, "TAG_UNIT", "Tag", itemId + "_unit", "Změna jednotky", old, unit, userCtx.ClientIp);
        }

        // ==================== PUT /api/tags/modbus/update ====================

        private void HandleUpdateModbusTag(ApiResponse resp, string body, RestApiServer.UserContext? userCtx = null)
        {
            try
            {
                // Only OpcItemId is checked here; unlike the Siemens update, no ItemId alias is
                // used, so a body that sends only itemId is refused with 400.
                var config = FromJson<DormeLor.Api.Models.ModbusTagConfig>(body);
                if (config == null || string.IsNullOrWhiteSpace(config.OpcItemId))
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = "Neplatná konfigurace nebo prázdné OpcItemId", ["errorCode"] = "VALIDATION_ERROR" }));
                    return;
                }

                var username = userCtx?.Username ?? "anonymous";
                ConsoleLogger.Info($"[RestAPI] 👤 {username} → UPDATE Modbus Tag: {config.OpcItemId}");

                var result = _database.UpdateModbusTag(config);
                if (!result.Success)
                {
                    // Error codes map the same way as the Siemens update: NOT_FOUND gives 404,
                    // DATABASE_ERROR gives 500, and anything else gives 400.
                    int statusCode = result.ErrorCode == "NOT_FOUND" ? 404 : result.ErrorCode == "DATABASE_ERROR" ? 500 : 400;
                    SendJson(resp, statusCode, ToJson(new Dictionary<string, object?> { ["success"] = false, ["message"] = result.Message, ["errorCode"] = result.ErrorCode ?? "UNKNOWN_ERROR", ["tagName"] = result.TagName }));
                    return;
                }

                // Audit trail
                if (userCtx != null)
                    _database.AddAuditTrail(userCtx.UserId, "TAG_UPDATE", "ModbusTag", config.OpcItemId, "Modbus tag upraven", null, config.OpcItemId, userCtx.ClientIp);

                // Jednotka/ON-OFF v těle, nejdřív do paměti+DB, pak reload.
                ApplyUnitsFromBody(body, config.OpcItemId, userCtx);
                // The Modbus driver is reloaded synchronously after the address space, so the
                // reply waits for it. If the reload throws, the outer catch sends 500 even though
                // the database update has already been saved.
                _addressSpace.ReloadFromDatabase();
                if (_driverManager != null) _driverManager.ReloadModbusDriver();

                // reloadedWithoutRestart here means the Modbus reload finished, because a failing
                // reload would have thrown before this line.
                SendJson(resp, 200, ToJson(new Dictionary<string, object?> { ["success"] = true, ["message"] = result.Message, ["tagName"] = config.OpcItemId, ["reloadedWithoutRestart"] = _driverManager != null }));
            }
            catch (Exception ex)
            {
                // Parsing, database, unit, reload and driver failures all end here as 500 with
                // INTERNAL_ERROR and the exception message.
                ConsoleLogger.Exception("[RestAPI] UpdateModbusTag", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object?> { ["success"] = false, ["error"] = ex.Message, ["errorCode"] = "INTERNAL_ERROR" }));
            }
        }
    }
}
