/*
 * Serves the REST endpoints for the SMS gateway, alarms, the alarm archive, and HTTP, Modbus and
 * Siemens tags and connections. Each handler reads the JSON body or query string, validates it,
 * writes through `_database` and then asks `_driverManager` or `_addressSpace` to reload so
 * running drivers pick up the change. Alarm endpoints honour `_scope`: out-of-scope tags are
 * refused or filtered, and counts are recomputed from the tags that remain. Successful changes
 * made by a known user are written to the audit trail before the reply goes out. Most handlers
 * turn an exception into a 500 reply carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Processing;
using DormeLor.Drivers.Output;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using DormeLor.Api.Models;
using System.Text.Json;

namespace DormeLor.Api
{
    /// <summary>
    /// REST API Server pro konfiguraci serveru ALVARIO.
    /// Poskytuje CRUD operace pro tagy, připojení, alarmy atd.
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Reports SMS modem state in one of two ways. When `live` is false and a notification
        /// driver exists, it returns the driver's cached result, with `age` set to the seconds
        /// since that check. Otherwise it queries the gateway now, using the SMS configuration
        /// loaded from the database, and `age` becomes 0 on success.
        /// </summary>
        private void HandleGetSmsModemStatus(ApiResponse resp, bool live)
        {
            try
            {
                // Without a driver manager or notification driver, `drv` is null, so even a
                // non-live request falls through to the live gateway query.
                var drv = _driverManager?.GetNotificationDriver();
                bool ok;
                string raw, err;
                SmsModemStatus info;
                double? age = null;
                if (!live && drv != null)
                {
                    info = drv.SmsModem;
                    raw = drv.SmsModemRaw;
                    err = drv.SmsModemError;
                    // The cached result counts as ok only if a parsed status exists and no error
                    // was recorded. A null status with no error means the driver has not checked
                    // yet, which the next lines report as an error text.
                    ok = info != null && string.IsNullOrEmpty(err);
                    var at = drv.SmsModemCheckedAt;
                    // Example: a check made 12.34 s ago gives age 12.3. A missing timestamp leaves
                    // age null.
                    if (at.HasValue) age = Math.Round((DateTime.UtcNow - at.Value).TotalSeconds, 1);
                    if (!ok && string.IsNullOrEmpty(err)) err = "Zatím neověřeno";
                }
                else
                {
                    // `FetchGatewayStatus` returns success and hands back the raw status text and
                    // any error. Only a successful reply is parsed, so a failed query leaves
                    // `info` null and age null.
                    ok = NotificationSender.FetchGatewayStatus(
                        NotificationSender.LoadSms(_database), out raw, out err);
                    info = ok ? SmsModemStatus.Parse(raw) : null;
                    if (ok) age = 0;
                }
                // These five keys are present in every reply; null raw text or error is sent as an
                // empty string.
                var body = new Dictionary<string, object>
                {
                    ["ok"] = ok, ["status"] = raw ?? "", ["error"] = err ?? "",
                    ["live"] = live, ["age"] = age
                };
                // Signal, operator, network and SIM fields are added only when a parsed status
                // exists, so clients must treat them as optional.
                if (info != null)
                {
                    body["healthy"] = info.IsHealthy;
                    body["signalDbm"] = info.Dbm;
                    body["signalBars"] = info.SignalBars;
                    body["operator"] = info.OperatorName ?? "";
                    body["network"] = info.NetworkType ?? "";
                    body["simState"] = info.SimState ?? "";
                    body["simReady"] = info.SimReady;
                }
                SendJson(resp, 200, ToJson(body));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetSmsModemStatus", ex);
                // Even on failure the reply keeps the `ok` and `error` keys, so clients can read
                // both the same way.
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }));
            }
        }

        /// <summary>
        /// Tests whether the SMS gateway is reachable. If the body holds an `sms` object, that
        /// unsaved URL and TLS fingerprint are probed directly, and the certificate fingerprint and
        /// trust result come back. Otherwise the driver's last known online state is used, or,
        /// without a driver, the stored configuration is probed. In those cases `tlsFingerprint` is
        /// empty and `tlsTrusted` is false.
        /// </summary>
        private void HandleProbeSms(ApiResponse resp, string body)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                bool online;
                string status;
                string tlsFp = null;
                bool tlsOk = false;
                // The nested object must deserialize as a `Dictionary<string, object>`. Any other
                // shape takes the stored-config branch.
                if (data != null && data.ContainsKey("sms") && data["sms"] is Dictionary<string, object> s)
                {
                    online = NotificationSender.ProbeSmsGateway(new SmsGatewayConfig
                    {
                        Url = NotifyStr(s, "url"),
                        TlsFingerprint = NotifyStr(s, "tlsFingerprint"),
                    }, out status, out tlsFp, out tlsOk);
                }
                else
                {
                    var nd = _driverManager?.GetNotificationDriver();
                    // With a running notification driver, no network call is made here; the reply
                    // shows whatever state the driver last recorded.
                    if (nd != null) { online = nd.SmsGatewayOnline; status = nd.SmsGatewayStatus; }
                    else online = NotificationSender.ProbeSmsGateway(
                        NotificationSender.LoadSms(_database), out status);
                }
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["online"] = online,
                    ["status"] = status ?? "",
                    ["tlsFingerprint"] = tlsFp ?? "",
                    ["tlsTrusted"] = tlsOk,
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] ProbeSms", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["online"] = false, ["status"] = ex.Message }));
            }
        }

        /// <summary>
        /// Returns the value's `ToString()` when the key exists and is non-null; otherwise it
        /// returns `def`, which is an empty string unless given.
        /// </summary>
        private static string NotifyStr(Dictionary<string, object> d, string key, string def = "")
        {
            return d != null && d.ContainsKey(key) && d[key] != null ? d[key].ToString() : def;
        }
        /// <summary>
        /// Parses the value as an invariant-culture number and rounds it. For example, " 30 " gives
        /// 30 and "7.6" gives 8, while `Math.Round` sends midpoints to even, so "2.5" gives 2. A
        /// missing, null or non-numeric value yields `def`.
        /// </summary>
        private static int NotifyInt(Dictionary<string, object> d, string key, int def)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null) return def;
            return double.TryParse(v.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? (int)Math.Round(n) : def;
        }
        /// <summary>
        /// A JSON boolean is used as is. Any other value is true only for "true" (any case,
        /// surrounding spaces ignored) or "1", so "yes" and a missing key both give false.
        /// </summary>
        private static bool NotifyBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            var v = d[key];
            if (v is bool b) return b;
            var s = d[key].ToString().Trim().ToLowerInvariant();
            return s == "true" || s == "1";
        }

        // =====================================================================
        // ALARM MANAGEMENT (AlarmStatus / AlarmEnable)
        // =====================================================================

        private void HandleGetAlarmStatus(ApiResponse resp)
        {
            // Returns global out-of-range, alert and alarm counts plus one item per
            // alarm-monitored tag. Without an alarm driver, the reply has zero counts and an empty
            // item list.
            try
            {
                var alarm = _driverManager?.GetAlarmDriver();
                var items = new List<Dictionary<string, object>>();
                int oor = 0, alerts = 0, alarms = 0;

                if (alarm != null)
                {
                    oor = alarm.OutOfRangeCount;
                    alerts = alarm.AlertCount;
                    alarms = alarm.AlarmCount;
                    var infoMap = SignalInfoMap();

                    // Globální počty se počítají přes všechny tagy → při omezeném
                    // rozsahu se spočítají znovu jen z povolených tagů.
                    if (_scope != null) { oor = alerts = alarms = 0; }
                    // Each snapshot entry is one tag's current alarm state. Level 0 means within
                    // limits; when counting below, level 1 counts as an alert and level 2 or
                    // higher as an alarm.
                    foreach (var kv in alarm.GetStatusSnapshot())
                    {
                        var info = kv.Value;
                        if (_scope != null)
                        {
                            // Tags outside the scope are left out of both the items and the
                            // recomputed counts. Example: scoped, enabled tags at levels 1, 2 and
                            // 3, plus a disabled tag at level 2, give outOfRange 3, alerts 1 and
                            // alarms 2.
                            if (!InScope(info.OpcItemId)) continue;
                            if (info.Enabled && info.Level > 0)
                            {
                                oor++; if (info.Level >= 2) alarms++; else alerts++;
                            }
                        }
                        // Status is "OFF" for a disabled tag whatever its level, "OK" at level 0,
                        // and otherwise the alarm type. A NaN value is sent as null because JSON
                        // has no NaN.
                        var entry = new Dictionary<string, object>
                        {
                            ["opcItemId"] = info.OpcItemId,
                            ["level"] = info.Level,
                            ["status"] = !info.Enabled ? "OFF" : (info.Level == 0 ? "OK" : info.Type),
                            ["enabled"] = info.Enabled,
                            ["value"] = double.IsNaN(info.Value) ? (object)null : info.Value,
                            ["valueText"] = info.ValueText ?? "",
                            ["units"] = _addressSpace?.UnitsOf(info.OpcItemId) ?? ""
                        };
                        // The format appends a literal Z and converts nothing, so the stored value
                        // is written out unchanged.
                        if (info.Since.HasValue)
                            entry["since"] = info.Since.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                        if (info.Limit.HasValue) entry["limit"] = info.Limit.Value;
                        // Acknowledgement fields appear only for an active level. Who acknowledged
                        // and when appear only once the alarm has been acknowledged.
                        if (info.Level > 0)
                        {
                            entry["acked"] = info.Acked;
                            if (info.Acked)
                            {
                                entry["ackedBy"] = info.AckedBy ?? "";
                                if (info.AckedAt.HasValue)
                                    entry["ackedAt"] = info.AckedAt.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                            }
                        }
                        // The signal-info map is built once before the loop, so every item is
                        // enriched from the same lookup.
                        AddSignalInfo(entry, info.OpcItemId, infoMap);
                        items.Add(entry);
                    }
                }

                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["outOfRange"] = oor,
                    ["alerts"] = alerts,
                    ["alarms"] = alarms,
                    ["items"] = items
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetAlarmStatus", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private void HandleSetAlarmEnable(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                // A missing or blank `opcItemId` is rejected with 400 before the scope check and
                // before any database write.
                string opcItemId = data != null && data.ContainsKey("opcItemId") ? data["opcItemId"]?.ToString() : null;
                if (string.IsNullOrWhiteSpace(opcItemId))
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = "Missing opcItemId" }));
                    return;
                }
                if (!InScope(opcItemId)) { SendOutOfScope(resp); return; }

                // Parsed like `NotifyBool`. A body without `enable` therefore turns the alarm off
                // rather than leaving it unchanged.
                bool enabled = false;
                if (data.ContainsKey("enable") && data["enable"] != null)
                {
                    var v = data["enable"];
                    if (v is bool b) enabled = b;
                    else
                    {
                        var s = v.ToString().Trim().ToLowerInvariant();
                        enabled = s == "true" || s == "1";
                    }
                }

                // The database write comes first. The alarm driver reloads its configuration only
                // when the write reports success, and a false result is returned to the client as
                // 404.
                bool ok = _database.SetAlarmEnabled(opcItemId, enabled);
                if (ok) _driverManager?.GetAlarmDriver()?.RequestConfigReload();

                // Chybějící signály alarmu doplní server sám.
                string extra = (ok && enabled) ? EnsureAlarmSignals(opcItemId, userCtx) : null;

                // The audit entry records "1" or "0" as the new value and no old value.
                if (ok && userCtx != null)
                {
                    _database.AddAuditTrail(userCtx.UserId, "ALARM_CONFIG", "AlarmSettings", opcItemId,
                        $"Alarm {(enabled ? "zapnut" : "vypnut")} pro tag {opcItemId}",
                        null, enabled ? "1" : "0", userCtx.ClientIp, true);
                }
                // `warning` carries the text returned when missing alarm signals were added, or
                // null when nothing was added or the alarm was disabled.
                SendJson(resp, ok ? 200 : 404, ToJson(new Dictionary<string, object>
                {
                    ["success"] = ok, ["opcItemId"] = opcItemId, ["enable"] = enabled,
                    ["warning"] = extra
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SetAlarmEnable", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        // =====================================================================
        // ALARM ARCHIVE
        // =====================================================================

        private void HandleGetAlarmArchiveSettings(ApiResponse resp)
        {
            try
            {
                // The archive statistics are read by the keys rows, oldest and newest. The enabled
                // flag and retention period come from system settings, with their defaults
                // applied.
                var stats = _database.GetAlarmHistoryStats();
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["enabled"]       = AlarmArchiveEnabled(),
                    ["retentionDays"] = AlarmArchiveRetentionDays(),
                    ["rows"]          = stats["rows"],
                    ["oldest"]        = stats["oldest"],
                    ["newest"]        = stats["newest"],
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetAlarmArchiveSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private void HandleSetAlarmArchiveSettings(ApiResponse resp, string body, UserContext userCtx)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null) { SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = "Invalid JSON" })); return; }

                // A body without `enabled` switches archiving off, while the reader in
                // `AlarmArchiveEnabled` treats a missing stored setting as on.
                bool enabled = NotifyBool(data, "enabled");
                // A missing or non-numeric retention period falls back to the driver default; a
                // negative one is clamped to 0 on the next line.
                int retDays = NotifyInt(data, "retentionDays", AlarmDriver.DefaultRetentionDays);
                if (retDays < 0) retDays = 0;

                // Both settings are stored under the Alarms category before the driver reload, so
                // the reload reads the new values.
                _database.SetSystemSetting("alarms.archive.enabled", enabled ? "true" : "false", "Alarms");
                _database.SetSystemSetting("alarms.archive.retentionDays", retDays.ToString(CultureInfo.InvariantCulture), "Alarms");
                _driverManager?.GetAlarmDriver()?.RequestConfigReload();

                // The audit entry's new value has the form "true/30", meaning enabled and a 30-day
                // retention.
                if (userCtx != null)
                    _database.AddAuditTrail(userCtx.UserId, "ALARM_CONFIG", "AlarmArchive", "alarms.archive",
                        $"Archiv alarmů: {(enabled ? "zapnut" : "vypnut")}, retence {retDays} dní",
                        null, (enabled ? "true" : "false") + "/" + retDays, userCtx.ClientIp, true);

                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["success"] = true, ["enabled"] = enabled, ["retentionDays"] = retDays
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SetAlarmArchiveSettings", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private void HandleGetAlarmHistory(ApiResponse resp, ApiRequest req)
        {
            try
            {
                // `tag`, `level`, `from` and `to` are optional filters passed to the history
                // query. A missing or non-integer `limit` uses the default limit.
                string tag = req.QueryString["tag"];
                string level = req.QueryString["level"];
                var from = ParseUtc(req.QueryString["from"]);
                var to = ParseUtc(req.QueryString["to"]);
                if (!int.TryParse(req.QueryString["limit"],
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit))
                    limit = ConfigDatabaseExtensions.AlarmHistoryDefaultLimit;

                // An explicitly requested tag outside the scope is refused. Without a tag, rows
                // are filtered after the query, so the limit applies before filtering and a scoped
                // caller may receive fewer rows than the limit.
                if (_scope != null && !string.IsNullOrWhiteSpace(tag) && !InScope(tag))
                { SendOutOfScope(resp); return; }

                var rows = _database.GetAlarmHistory(tag, from, to, level, limit);
                if (_scope != null)
                    rows = rows.FindAll(r =>
                        r.TryGetValue("opcItemId", out var t) && InScope(t?.ToString()));

                // The statistics describe the whole archive. Under a scope, `rows` is replaced by
                // the filtered count, while `oldest` and `newest` still describe the whole
                // archive.
                var stats = _database.GetAlarmHistoryStats();
                var infoMap = SignalInfoMap();
                // Rows are enriched in place with signal info; rows without an item id are left as
                // they are.
                foreach (var r in rows)
                    if (r.TryGetValue("opcItemId", out var t) && t != null)
                        AddSignalInfo(r, t.ToString(), infoMap);

                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["count"]         = rows.Count,
                    ["rows"]          = _scope != null ? rows.Count : stats["rows"],
                    ["oldest"]        = stats["oldest"],
                    ["newest"]        = stats["newest"],
                    ["enabled"]       = AlarmArchiveEnabled(),
                    ["retentionDays"] = AlarmArchiveRetentionDays(),
                    ["items"]         = rows
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetAlarmHistory", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private void HandleDeleteAlarmHistory(ApiResponse resp, ApiRequest req, UserContext userCtx)
        {
            try
            {
                // A missing, non-integer or negative `olderThanDays` becomes 0, which purges the
                // entire archive.
                if (!int.TryParse(req.QueryString["olderThanDays"],
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var olderDays) || olderDays < 0)
                    olderDays = 0;   // 0 = smaž celý archiv

                // The number of deleted records is returned in the reply and recorded in the audit
                // text.
                int removed = _database.PurgeAlarmHistory(olderDays);

                if (userCtx != null)
                    _database.AddAuditTrail(userCtx.UserId, "ALARM_CONFIG", "AlarmArchive", "history",
                        olderDays > 0
                            ? $"Archiv alarmů: smazáno {removed} záznamů starších než {olderDays} dní"
                            : $"Archiv alarmů: smazán celý ({removed} záznamů)",
                        null, null, userCtx.ClientIp, true);

                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["success"] = true, ["removed"] = removed, ["olderThanDays"] = olderDays
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] DeleteAlarmHistory", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private bool AlarmArchiveEnabled()
        {
            // A missing setting counts as enabled. Only "false" (any case) or "0" disables
            // archiving, so a value such as "no" leaves it enabled.
            var v = (_database.GetSystemSetting("alarms.archive.enabled", "true") ?? "true").Trim();
            return !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) && v != "0";
        }
        private int AlarmArchiveRetentionDays()
        {
            // A missing, non-integer or negative stored value falls back to the driver's default
            // retention period.
            return int.TryParse((_database.GetSystemSetting("alarms.archive.retentionDays", null) ?? "").Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : AlarmDriver.DefaultRetentionDays;
        }

        // --- HTTP Tags ---

        private void HandleGetHttpTags(ApiResponse resp)
        {
            var tags = _database.GetHttpTags();
            SendJson(resp, 200, ToJson(tags));
        }

        private void HandleCreateHttpTag(ApiResponse resp, string body, UserContext userCtx)
        {
            // A body that fails to deserialize gets a 400 with a fixed JSON error text.
            var config = FromJson<HttpTagConfig>(body);
            if (config == null) { SendJson(resp, 400, "{\"error\":\"Invalid config\"}"); return; }

            var username = userCtx?.Username ?? "anonymous";
            var clientIp = userCtx?.ClientIp ?? "unknown";
            ConsoleLogger.Info($"[RestAPI] 👤 {username} ({clientIp}) → CREATE HTTP Tag: ItemId={config.OpcItemId ?? "?"}, Url={config.Url ?? "?"}");

            // The tag is saved first, then the HTTP gateway reload is requested so the new tag is
            // polled without a restart.
            _database.CreateHttpTag(config);
            GwReload("Http", true);

            if (userCtx != null)
            {
                // The audit entry records the item id as the new value; "?" stands in when the id
                // is missing.
                _database.AddAuditTrail(userCtx.UserId, "TAG_CREATE", "HttpTag", config.OpcItemId ?? "?",
                    $"HTTP tag vytvořen: {config.OpcItemId} → {config.Url}", null, config.OpcItemId, clientIp, true);
            }

            SendJson(resp, 201, "{\"success\":true}");
        }

        // --- MODBUS TAGS ---

        private void HandleGetModbusTags(ApiResponse resp)
        {
            var tags = _database.GetModbusTags();
            SendJson(resp, 200, ToJson(tags));
        }

        /// <summary>
        /// Creates a Modbus tag in this order: parse, clear `TypeSpecific` for non-Bool types,
        /// require item id and host, save, audit, apply units, reload the address space and then
        /// reload the Modbus driver. Each early failure returns before anything is written.
        /// </summary>
        private void HandleCreateModbusTag(ApiResponse resp, string body, UserContext userCtx = null)
        {
            try
            {
                ConsoleLogger.Header("[RestAPI] CreateModbusTag: Začátek vytváření tagu");
                ConsoleLogger.Debug($"[RestAPI] Request body = {body}");

                // The raw body is deserialized again later for units, so it must stay available
                // after parsing.
                var config = FromJson<ModbusTagConfig>(body);
                if (config == null)
                {
                    ConsoleLogger.Warn("[RestAPI] CreateModbusTag: Config is NULL - parsing failed");
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> {
                        ["success"] = false,
                        ["error"] = "Invalid config - JSON parsing failed"
                    }));
                    return;
                }

                // TypeSpecific se uchovává jen u datového typu Bool.
                if (!string.Equals(config.DataType, "Bool", StringComparison.OrdinalIgnoreCase))
                    config.TypeSpecific = null;

                // Validace
                if (string.IsNullOrWhiteSpace(config.OpcItemId))
                {
                    ConsoleLogger.Warn("[RestAPI] CreateModbusTag: OpcItemId je prázdný");
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> {
                        ["success"] = false,
                        ["error"] = "OpcItemId je povinné pole",
                        ["errorCode"] = "VALIDATION_ERROR"
                    }));
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.Host))
                {
                    ConsoleLogger.Warn("[RestAPI] CreateModbusTag: Host je prázdný");
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> {
                        ["success"] = false,
                        ["error"] = "Host je povinné pole",
                        ["errorCode"] = "VALIDATION_ERROR"
                    }));
                    return;
                }

                var username = userCtx?.Username ?? "anonymous";
                var clientIp = userCtx?.ClientIp ?? "unknown";
                ConsoleLogger.Info($"[RestAPI] 👤 {username} ({clientIp}) → CREATE Modbus Tag: {config.OpcItemId ?? "NULL"} @ {config.Host ?? "NULL"}:{config.Port} (SlaveId={config.SlaveId})");
                ConsoleLogger.Info($"[RestAPI]   RegisterType={config.RegisterType ?? "NULL"}, Address={config.Address}, DataType={config.DataType ?? "NULL"}");
                ConsoleLogger.Info($"[RestAPI]   ByteOrder={config.ByteOrder ?? "NULL"}, WordOrder={config.WordOrder ?? "NULL"}, RegisterCount={config.RegisterCount}");

                // Uložení tagu do databáze pomocí ConfigDatabase
                var result = _database.CreateModbusTag(config);

                // A failed save maps its error code to an HTTP status: DUPLICATE_TAG gives 409,
                // DATABASE_ERROR gives 500, and any other code or no code gives 400.
                if (!result.Success)
                {
                    ConsoleLogger.Warn($"[RestAPI] CreateModbusTag: {result.Message}");

                    // Určení correct HTTP status code podle error code
                    int statusCode = 400; // Default Bad Request
                    if (result.ErrorCode == "DUPLICATE_TAG") statusCode = 409; // Conflict
                    else if (result.ErrorCode == "DATABASE_ERROR") statusCode = 500; // Internal Server Error

                    SendJson(resp, statusCode, ToJson(new Dictionary<string, object> {
                        ["success"] = false,
                        ["message"] = result.Message,
                        ["errorCode"] = result.ErrorCode ?? "UNKNOWN_ERROR",
                        ["tagName"] = result.TagName
                    }));
                    return;
                }

                ConsoleLogger.Ok($"[RestAPI] Tag '{config.OpcItemId}' uložen do databáze");

                // Audit trail
                if (userCtx != null)
                {
                    _database.AddAuditTrail(userCtx.UserId, "TAG_CREATE", "ModbusTag", config.OpcItemId,
                        $"Modbus tag vytvořen: {config.OpcItemId} @ {config.Host}:{config.Port} reg={config.Address} type={config.DataType}",
                        null, config.OpcItemId, userCtx.ClientIp, true);
                }

                // Invalidace AddressSpace cache
                ConsoleLogger.Info("[RestAPI] Reloaduji AddressSpace kvůli novému tagu...");
                // Units are applied before ReloadFromDatabase. If they are stored in the database,
                // applying them after the reload would leave the reloaded address space without
                // them until the next reload.
                // The stored tag's item id is its connection's prefix plus the name.
                ApplyUnitsFromBody(body, result.ConnectionId is int cid && config.OpcItemId.IndexOf('.') < 0
                    && _database.ConnectionItemPrefix(cid) is string pfx ? pfx + "." + config.OpcItemId : config.OpcItemId, userCtx);
                // The units call above uses the stored item id. For example, connection prefix
                // "PLC1" and name "Temp" give "PLC1.Temp", while a name that already contains a
                // dot, or a tag without a connection id or prefix, keeps its id as given.
                _addressSpace.ReloadFromDatabase();

                // Reload Modbus driveru s novým tagem
                if (_driverManager != null)
                {
                    ConsoleLogger.Info("[RestAPI] Volám DriverManager.ReloadModbusDriver()...");
                    _driverManager.ReloadModbusDriver();
                    ConsoleLogger.Ok("[RestAPI] Modbus driver znovunačten - server nemusel restartovat!");
                }
                else
                {
                    ConsoleLogger.Warn("[RestAPI] DriverManager je NULL - restart serveru bude potřeba");
                }

                ConsoleLogger.Ok("[RestAPI] CreateModbusTag: SUCCESS");
                // `connectionId` comes from the save result and can identify the connection the
                // tag was attached to.
                SendJson(resp, 201, ToJson(new Dictionary<string, object> {
                    ["success"] = true,
                    ["message"] = result.Message,
                    ["tagName"] = config.OpcItemId,
                    ["connectionId"] = result.ConnectionId,
                    ["reloadedWithoutRestart"] = _driverManager != null
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] CreateModbusTag", ex);
                ConsoleLogger.Debug(ex.StackTrace);

                // Failures reply 500 with the message, the code INTERNAL_ERROR and the exception's
                // stack trace.
                SendJson(resp, 500, ToJson(new Dictionary<string, object> {
                    ["success"] = false,
                    ["error"] = ex.Message,
                    ["errorCode"] = "INTERNAL_ERROR",
                    ["stackTrace"] = ex.StackTrace  // Debug info
                }));
            }
        }

        // =====================================================================
        // SIEMENS TAGS + CONNECTIONS
        // =====================================================================

        private void HandleGetSiemensTags(ApiResponse resp)
        {
            var tags = _database.GetSiemensTags();
            SendJson(resp, 200, ToJson(tags));
        }

        private void HandleGetSiemensConnections(ApiResponse resp)
        {
            try
            {
                var conns = _database.GetSiemensConnections();
                SendJson(resp, 200, ToJson(conns));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetSiemensConnections", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }

        private void HandleUpsertSiemensConnection(ApiResponse resp, string body)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null) { SendJson(resp, 400, "{\"error\":\"Invalid JSON\"}"); return; }

                // Validation happens inside the upsert. Its error text is returned as a 400 when
                // the connection is not saved.
                bool ok = _database.UpsertSiemensConnection(data, out string error);
                if (ok)
                {
                    ConsoleLogger.Ok($"[RestAPI] Siemens connection upserted: {(data.ContainsKey("instanceName") ? data["instanceName"] : "?")}");
                    // Siemens driver se znovunačte na pozadí, odpověď na něj nečeká.
                    if (_driverManager != null)
                    {
                        // The driver manager is copied to a local before the background task
                        // starts, and exceptions are logged inside the task because nothing awaits
                        // it.
                        var dm = _driverManager;
                        Task.Run(() =>
                        {
                            try { dm.ReloadSiemensDriver(); }
                            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] ReloadSiemensDriver (connection)", ex); }
                        });
                    }
                    // The reply is sent right away, so success means the connection is stored, not
                    // that the Siemens driver has reconnected.
                    SendJson(resp, 200, ToJson(new Dictionary<string, object> { ["success"] = true, ["message"] = "Connection uložen" }));
                }
                else
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["success"] = false, ["error"] = error }));
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] UpsertSiemensConnection", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
            }
        }
    }
}
