/*
 * Routes every HTTP request of the REST API server and produces the tag list the web interface
 * shows. HandleRequest runs a fixed chain of gates: transport, visualisation-only restrictions,
 * static files, login, authentication, server-management right, idle timeout, forced password
 * change, GMP routes, role permission, scope and the GMP gate. Only a request that passes all of
 * them reaches the path-and-method dispatch to the handler methods. The shared fields _scope and
 * the GMP context are reset at the start of each request, and the GMP context again at the end,
 * except while _replaying is set. HandleGetTags loads alarm settings, signal configuration and
 * visualisation membership once, then joins them onto each tag by its id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Config.Update;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Input;
using static IndustryServer.Com.Sig;
namespace DormeLor.Api
{
    /// <summary>
    /// REST API server - Kestrel host.
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Every gate below either sends a complete response and returns, or falls through to the
        /// next one, so their order decides which error a client sees. For example, an
        /// unauthenticated POST to /api/tags gets 401 before any role or scope check runs. The visu
        /// flag marks the visualisation-only listener: it limits which paths are served, skips the
        /// server-management check, and is passed on to login and the GMP handlers. Any exception
        /// becomes a 500 response in the catch block, so the method itself does not throw to its
        /// caller.
        /// </summary>
        private void HandleRequest(ApiContext ctx, bool visu = false)
        {
            // Declared outside the try so the catch block can still answer the client; it stays
            // null only if reading ctx.Request throws before the next assignment.
            ApiResponse resp = null;
            // Rozsah tohoto požadavku - fail-closed, nepřebírá se mezi požadavky.
            _scope = null;
            // Paired with the same call in finally, so GMP context from an earlier request cannot
            // leak into this one. While _replaying is set the context is kept at both points.
            if (!_replaying) GmpStore.ClearContext();
            try
            {
                var req = ctx.Request;
                resp = ctx.Response;
                // The path is lower-cased once, so every route comparison below is
                // case-insensitive: "/API/Tags" matches "/api/tags". As a result, ids cut from
                // this path (tags, users, roles, result files) arrive in lower case. The one
                // exception is the device-write route, which reads the raw path.
                string path = req.Url.AbsolutePath.ToLowerInvariant();
                string method = req.HttpMethod;
                // The remote address is used only in log lines and passed to HandleStop. When the
                // endpoint is unavailable, the text "unknown" is used instead.
                string remote = req.RemoteEndPoint?.ToString() ?? "unknown";
                // The transport check is skipped during replay. A rejected request receives 403
                // with the active HTTPS port in the body, so the client can tell where the API is
                // reachable.
                if (!_replaying && !IsAllowedTransport(req))
                {
                    ConsoleLogger.Warn($"[RestAPI] ⛔ Nešifrovaný požadavek ze sítě odmítnut: {remote} {method} {path}");
                    SendJson(resp, 403, ToJson(new Dictionary<string, object>
                    {
                        ["error"] = "HttpsRequired",
                        ["message"] = $"Ze sítě je REST API dostupné jen přes HTTPS.",
                        ["httpsPort"] = ActiveHttpsPort
                    }));
                    return;
                }

                // On the visualisation listener, non-API paths are tried as visualisation static
                // files only. There is no not-found page here, just a JSON 404.
                if (visu && !path.StartsWith("/api/", StringComparison.Ordinal))
                {
                    // Visu-only režim: statika vizualizace, vše ostatní 404.
                    if (WebUi.TryServe(req, resp, path, method, true)) return;
                    SendJson(resp, 404, ToJson(new Dictionary<string, object> { ["error"] = "Not Found" }));
                    return;
                }

                // On the visualisation listener, API paths are limited to IsVisuPath, and this
                // check runs before login is handled. IsVisuPath must therefore accept /api/login,
                // or visualisation users could not sign in at all.
                if (visu && !IsVisuPath(path))
                {
                    SendJson(resp, 404, ToJson(new Dictionary<string, object> { ["error"] = "Not Found" }));
                    return;
                }

                // Statické soubory webového rozhraní.
                if (!path.StartsWith("/api/", StringComparison.Ordinal))
                {
                    // A static file is served only when the web UI endpoint is enabled. A GET that
                    // finds nothing gets an HTML not-found page, told whether the UI is disabled
                    // and given the client's Accept-Language header. Any other method gets JSON.
                    if (_endpoints.WebUi && WebUi.TryServe(req, resp, path, method, false)) return;
                    if (method == "GET") WebUi.ServeNotFound(resp, !_endpoints.WebUi,
                        req.Headers?["Accept-Language"]);
                    else SendJson(resp, 404, ToJson(new Dictionary<string, object> { ["error"] = "Not Found" }));
                    return;
                }

                // Přihlášení (bez autentizace)
                if (path == "/api/login" && method == "POST")
                {
                    // Login is dispatched before GetUserContext, so it is the one API route that
                    // needs no prior session. The body is read here and the visu flag decides
                    // which kind of login is handled.
                    HandleLogin(req, resp, ReadBody(req), visu);
                    return;
                }

                // A null user means the request carries no valid session. "anonymous" then appears
                // in log lines for the two public GET routes, the only ones that get this far
                // without a user.
                var user = GetUserContext(req);
                string who = user?.Username ?? "anonymous";

                // Veřejné GET /api/status a /api/about - jediné /api/ mimo přihlášení.
                bool exempt = (path == "/api/status" || path == "/api/about") && method == "GET";

                // Kontrola autentizace
                if (!exempt && user == null)
                {
                    // Unauthenticated requests to any non-public API path are logged with address,
                    // method and path and refused with a bare 401.
                    ConsoleLogger.Warn($"[RestAPI] ⛔ Unauthorized access attempt from {remote} to {method} {path}");

                    var unauthorized = new Dictionary<string, object>
                    {
                        ["error"] = "Unauthorized"
                    };
                    SendJson(resp, 401, ToJson(unauthorized));
                    return;
                }

                // Ke správě serveru smí jen uživatel s právem „Spravovat server“, ostatní se
                // přihlašují do Vizualizace. /api/logout je vyňatý, aby se mohl odhlásit kdokoli.
                if (!visu && user != null && !user.ManageServer && path != "/api/logout")
                {
                    // This check ignores exempt. A signed-in user without the server-management
                    // right who calls GET /api/status on the main listener therefore gets 403
                    // AdminOnly. A caller with no session reaches /api/status normally, because
                    // user is null.
                    SendJson(resp, 403, ToJson(new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["error"] = "AdminOnly",
                        ["message"] = AdminOnlyMessage
                    }));
                    return;
                }

                // Nečinnostní odhlášení; při přehrávání se nehlídá.
                if (!_replaying && user != null && path != "/api/logout" && IsIdleExpired(req, user))
                {
                    // Idle expiry answers 401, the same status as a missing session, with error
                    // IdleTimeout to tell the two apart. Logout is excluded, so an idle user can
                    // still end the session.
                    SendJson(resp, 401, ToJson(new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["error"] = "IdleTimeout",
                        ["message"] = "Odhlášeno pro nečinnost."
                    }));
                    return;
                }

                // Dočasné heslo je skutečné omezení, ne jen prominutá zpráva. Vynucuje se na serveru,
                // nejen ve webovém rozhraní, takže ho nejde obejít voláním API přímo z příkazové řádky.
                if (user != null && user.MustChangePassword && !exempt
                    && path != "/api/me" && path != "/api/me/password" && path != "/api/logout")
                {
                    // Only /api/me, /api/me/password, /api/logout and the two public GET routes
                    // stay open while the password is temporary. Every other path is refused with
                    // 403 PasswordChangeRequired until the change is made.
                    SendJson(resp, 403, ToJson(new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["error"] = "PasswordChangeRequired",
                        ["message"] = "Před pokračováním je nutné změnit dočasné heslo."
                    }));
                    return;
                }

                // GMP audit trail - vlastní obsluha.
                if (user != null && IsGmpPath(path))
                {
                    // GMP routes return here, before the role check, the scope and GmpGate. Any
                    // permission checking for them has to happen inside HandleGmpApi.
                    HandleGmpApi(req, resp, path, method, user, visu);
                    return;
                }

                // Role: správce smí vše, omezená role dostane na nepovolenou operaci 403.
                if (user != null && !exempt && !IsAdmin(user) && !IsRoleAllowed(user, path, method))
                {
                    // Administrators skip the per-role table entirely. Everyone else needs
                    // IsRoleAllowed to accept this exact path and method, or gets 403 with the
                    // normalised role name in the message. This applies to /api/logout too, so
                    // restricted roles must be allowed it for logout to work.
                    ConsoleLogger.Warn($"[RestAPI] ⛔ {who} ({remote}, role {user.RoleName ?? "-"}) nemá oprávnění: {method} {path}");
                    SendJson(resp, 403, ToJson(new Dictionary<string, object>
                    {
                        ["success"] = false, ["error"] = "RoleForbidden",
                        ["message"] = "Na tuto operaci nemáte oprávnění (role " + RolePermissions.Normalize(user.RoleName) + ")."
                    }));
                    return;
                }

                // Rozsah pro obsluhu TOHOTO požadavku.
                _scope = exempt ? null : ScopeFor(user);
                // Public routes run with no scope. CheckScope returning false means it has already
                // sent the refusal, so nothing more may be written to the response.
                if (!CheckScope(req, resp, path, method)) return;

                // GMP brána: false = odpověď už byla odeslána.
                if (!exempt && !GmpGate(req, resp, path, method, user, visu)) return;

                // Account, user, audit and role routes are dispatched in this first chain. They
                // are not write-logged and not subject to the tag-limit check in the else branch
                // below.
                if (path == "/api/me" && method == "GET")
                {
                    // Přihlášený zjistí sám, co může.
                    string fullName = "";
                    try
                    {
                        // Finds the caller's full name by comparing each user row's "id",
                        // converted to int, with the session's user id. Any failure or a missing
                        // row leaves the name empty rather than failing the request.
                        foreach (var u in _database.GetUsers())
                            if (Convert.ToInt32(u["id"]) == user.UserId) { fullName = u["fullName"] as string ?? ""; break; }
                    }
                    catch { /* jméno není povinné */ }

                    bool gmpApprover = false;
                    // Reports false when the GMP schema is not ready or the lookup throws, so
                    // /api/me keeps working without the GMP tables.
                    try { gmpApprover = GmpStore.SchemaOk && GmpStore.IsApprover(_database, user.UserId); }
                    catch { /* bez schématu approver je nedostupný */ }

                    // This lets the client decide what to show from the role's permissions, the
                    // server-management right, the password state, the minimum password length and
                    // the idle settings. All of these describe the signed-in caller.
                    SendJson(resp, 200, ToJson(new Dictionary<string, object>
                    {
                        ["username"] = user.Username,
                        ["fullName"] = fullName,
                        ["gmpApprover"] = gmpApprover,
                        ["roleName"] = user.RoleName ?? "",
                        ["permissions"] = RolePermissions.Of(user.RoleName),
                        ["manageServer"] = user.ManageServer,
                        ["mustChangePassword"] = user.MustChangePassword,
                        ["minPasswordLength"] = ConfigDatabase.MinPasswordLength,
                        ["idleLogout"] = user.IdleLogout,
                        ["idleMinutes"] = user.IdleMinutes
                    }));
                }
                else if (path == "/api/me/password" && method == "POST")
                {
                    HandleChangeOwnPassword(resp, ReadBody(req), user);
                }
                else if (path == "/api/users" && method == "GET")
                {
                    // This administrator check is independent of IsRoleAllowed, so no role
                    // permission can expose the user list.
                    if (!IsAdmin(user)) { SendJson(resp, 403, "{\"success\":false,\"message\":\"Jen pro správce.\"}"); return; }
                    var users = _database.GetUsers();
                    // Doplní každému uživateli příznak schvalovatele GMP.
                    var approvers = GmpStore.Approvers(_database);
                    // Every user row gets a gmpApprover flag, found by looking its int id up in
                    // the approver set.
                    foreach (var u in users) u["gmpApprover"] = approvers.Contains(Convert.ToInt32(u["id"]));
                    SendJson(resp, 200, ToJson(users));
                }
                else if (path.StartsWith("/api/users/") && path.EndsWith("/password") && method == "POST")
                {
                    // Matches paths such as /api/users/7/password. Nested paths like this are also
                    // kept out of the plain user PUT/DELETE branch further down by its slash
                    // check.
                    HandleAdminSetPassword(resp, path, ReadBody(req), user);
                }
                else if (path == "/api/audit" && method == "GET")
                {
                    // Audit je jen pro správce.
                    if (!IsAdmin(user)) { SendJson(resp, 403, "{\"success\":false,\"message\":\"Jen pro správce.\"}"); return; }
                    var q = req.QueryString;
                    // A missing or non-numeric limit or beforeId leaves 0 in lim or before, which
                    // is passed to QueryAudit as is, together with the fixed value 1000.
                    int.TryParse(q["limit"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lim);
                    long.TryParse(q["beforeId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long before);
                    // Filtr času se převádí na UTC, ne porovnává jako prostý řetězec.
                    Func<string, string> utc = k =>
                    {
                        // Each time bound is parsed to UTC and re-formatted as "yyyy-MM-dd
                        // HH:mm:ss" in the invariant culture. A bound that is absent or does not
                        // parse becomes null, so that side of the range is not filtered.
                        DateTime? t = ParseUtc(q[k]);
                        return t.HasValue ? t.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
                    };
                    // Only the exact query value failed=1 turns on the failed-only filter. Any
                    // other value, or none, turns it off.
                    SendJson(resp, 200, ToJson(_database.QueryAudit(q["user"], q["q"], q["failed"] == "1",
                        utc("from"), utc("to"), before, lim, 1000)));
                }
                else if ((path == "/api/audit/report" || path == "/api/audit/export") && method == "GET")
                {
                    if (!IsAdmin(user)) { SendJson(resp, 403, "{\"success\":false,\"message\":\"Jen pro správce.\"}"); return; }
                    // The last argument is true for /api/audit/report and false for
                    // /api/audit/export.
                    HandleAuditDocument(resp, req, user, path.EndsWith("/report"));
                }
                else if (path == "/api/roles" && method == "GET")
                {
                    // Listing roles has no administrator check of its own here, so access depends
                    // only on the role check above.
                    SendJson(resp, 200, ToJson(_database.GetRoles()));
                }
                else if (path == "/api/roles" && method == "POST"
                         || path.StartsWith("/api/roles/") && (method == "PUT" || method == "DELETE"))
                {
                    if (!IsAdmin(user)) { SendJson(resp, 403, "{\"success\":false,\"message\":\"Role spravuje jen Administrator.\"}"); return; }
                    // DELETE does not read the body and passes null. POST and PUT pass the request
                    // body text.
                    HandleRoleChange(resp, path, method, method == "DELETE" ? null : ReadBody(req), user);
                }
                else if ((path == "/api/users" && method == "POST"
                          || path.StartsWith("/api/users/") && path.IndexOf('/', "/api/users/".Length) < 0
                          && (method == "PUT" || method == "DELETE")))
                {
                    // && binds tighter than ||, so this matches POST /api/users, or PUT/DELETE on
                    // a single id. IndexOf searches for a slash after the "/api/users/" prefix:
                    // "/api/users/7" matches, while "/api/users/7/password" does not. DELETE
                    // passes an empty body string, not null.
                    HandleUserManagement(resp, path, method, method == "DELETE" ? "" : ReadBody(req), user);
                }
                else
                {
                    // Loguje se jen zapisující operace.
                    if (method == "POST" || method == "PUT" || method == "DELETE")
                    {
                        // Only POST, PUT and DELETE are logged, with a readable operation name
                        // from GetOperationName, the user and the address.
                        string what = GetOperationName(path, method);
                        ConsoleLogger.Info($"[RestAPI] 👤 {who} ({remote}) → {what}");
                    }

                    // Licenční strop aktivních tagů při zakládání HTTP/Modbus/Siemens tagu.
                    if (method == "POST")
                    {
                        // The tag limit applies only to creating HTTP, Modbus and Siemens tags.
                        // Updates and other drivers are not counted against it here.
                        bool newTag = path == "/api/drivers/http/tags"
                                   || path == "/api/drivers/modbus/tags"
                                   || path == "/api/drivers/siemens/tags";
                        if (newTag)
                        {
                            // A limit of zero or less means no cap, and the count is not even
                            // queried. The count adds active database tags to the address space's
                            // signal tags. For example, limit 100 with 90 database tags and 10
                            // signal tags gives 100 >= 100, so the create is refused. If counting
                            // throws, active stays 0 and the create is allowed.
                            int limit = LicenseService.Current.TagLimit;
                            int active = 0;
                            if (limit > 0)
                            {
                                try { active = _database.GetActiveTagCount()
                                          + (_addressSpace != null ? _addressSpace.SignalTagCount : 0); }
                                catch { /* když nejde spočítat, nebráním */ }
                            }
                            if (limit > 0 && active >= limit)
                            {
                                // The refusal is a 403 with error LicenseTagLimit and the licensed
                                // count in the message. The tag is not created.
                                SendJson(resp, 403, ToJson(new Dictionary<string, object>
                                {
                                    ["success"] = false,
                                    ["error"] = "LicenseTagLimit",
                                    ["message"] = $"Dosažen licencovaný počet tagů ({limit}). " +
                                                  $"Rozšíření licence: {"https://vendor.example/licence"}"
                                }));
                                return;
                            }
                        }
                    }
                    // The public /api/status reaches this point, possibly with no user, so
                    // HandleStatus receives a user that may be null.
                    if (path == "/api/status" && method == "GET")
                    {
                        HandleStatus(resp, user);
                    }
                    else if (path == "/api/tags" && method == "GET")
                    {
                        HandleGetTags(resp);
                    }
                    else if (path.StartsWith("/api/tags/") && method == "GET")
                    {
                        // A missing id segment becomes an empty string for GET. PUT and DELETE
                        // pass GetPathSegment's result on unchanged.
                        string tagId = GetPathSegment(path, 2) ?? "";
                        HandleGetTag(resp, tagId);
                    }
                    else if (path.StartsWith("/api/tags/") && method == "PUT")
                    {
                        string tagId = GetPathSegment(path, 2);
                        string body = ReadBody(req);
                        HandleUpdateTag(resp, tagId, body, user);
                    }
                    else if (path.StartsWith("/api/tags/") && method == "DELETE")
                    {
                        string tagId = GetPathSegment(path, 2);
                        HandleDeleteTag(resp, tagId, user);
                    }
                    else if (path.StartsWith("/api/drivers/write/") && method == "POST")
                    {
                        // The segment is taken from the raw AbsolutePath rather than the
                        // lower-cased path, so the tag name keeps its original letter case for the
                        // device write.
                        string tagName = GetPathSegment(req.Url.AbsolutePath, 3);
                        HandleWriteTagToDevice(resp, tagName, ReadBody(req), user);
                    }
                    // === Drivers ===
                    else if (path == "/api/drivers" && method == "GET")
                    {
                        HandleGetDrivers(resp);
                    }
                    else if (path == "/api/drivers/activate" && method == "POST")
                    {
                        HandleDriverActivate(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/opcua" && method == "GET")
                    {
                        HandleGetOpcUaSettings(resp);
                    }
                    else if (path == "/api/settings/opcua" && method == "PUT")
                    {
                        HandleSetOpcUaSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/opcda" && method == "GET")
                    {
                        HandleGetOpcDaSettings(resp);
                    }
                    else if (path == "/api/settings/opcda" && method == "PUT")
                    {
                        HandleSetOpcDaSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/ntp" && method == "GET")
                    {
                        // Časová synchronizace.
                        HandleGetNtpSettings(resp);
                    }
                    else if (path == "/api/settings/ntp" && method == "PUT")
                    {
                        HandleSetNtpSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/ntp/test" && method == "POST")
                    {
                        HandleTestNtp(resp, ReadBody(req));
                    }
                    else if (path == "/api/settings/opcda/script" && method == "GET")
                    {
                        HandleGetOpcDaScript(resp);
                    }
                    else if (path == "/api/settings/alarms" && method == "GET")
                    {
                        HandleGetAlarmSettings(resp);
                    }
                    else if (path == "/api/settings/alarms" && method == "PUT")
                    {
                        HandleSetAlarmSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/notifications" && method == "GET")
                    {
                        HandleGetNotificationSettings(resp);
                    }
                    else if (path == "/api/settings/notifications" && method == "PUT")
                    {
                        HandleSetNotificationSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/notifications/test-sms" && method == "POST")
                    {
                        HandleTestSms(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/notifications/test-mail" && method == "POST")
                    {
                        HandleTestMail(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/notifications/sms-probe" && method == "POST")
                    {
                        HandleProbeSms(resp, ReadBody(req));
                    }
                    else if (path == "/api/settings/notifications/sms-modem" && method == "GET")
                    {
                        // ?live=1 = okamžité změření, ne poslední známý stav.
                        HandleGetSmsModemStatus(resp, req.QueryString["live"] == "1");
                    }
                    else if (path == "/api/settings/notifications/sms-credit" && method == "GET")
                    {
                        HandleGetSmsCredit(resp);
                    }
                    else if (path == "/api/settings/archive" && method == "GET")
                    {
                        HandleGetArchiveSettings(resp);
                    }
                    else if (path == "/api/settings/archive" && method == "PUT")
                    {
                        HandleSetArchiveSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/archive/test" && method == "POST")
                    {
                        // Ověř navržené připojení archivu.
                        HandleTestArchiveTarget(resp, ReadBody(req));
                    }
                    else if (path == "/api/settings/archive/tags" && method == "GET")
                    {
                        HandleGetArchiveTags(resp);
                    }
                    else if (path == "/api/settings/archive/tags" && method == "PUT")
                    {
                        HandleSetArchiveTags(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/archive/status" && method == "GET")
                    {
                        HandleGetArchiveStatus(resp);
                    }
                    else if (path == "/api/archive/enable" && method == "PUT")
                    {
                        HandleSetArchiveEnable(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/archive/history" && method == "GET")
                    {
                        HandleGetArchiveHistory(resp, req);
                    }
                    else if (path == "/api/archive/chart" && method == "GET")
                    {
                        HandleGetArchiveChart(resp, req);
                    }
                    else if (path == "/api/archive/export" && method == "GET")
                    {
                        HandleExportArchive(resp, req);
                    }
                    else if (path == "/api/archive/tags" && method == "GET")
                    {
                        HandleGetArchivedTagNames(resp);
                    }
                    // === Alarmy ===
                    else if (path == "/api/alarms/status" && method == "GET")
                    {
                        HandleGetAlarmStatus(resp);
                    }
                    else if (path == "/api/alarms/enable" && method == "PUT")
                    {
                        HandleSetAlarmEnable(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/alarms/archive" && method == "GET")
                    {
                        HandleGetAlarmArchiveSettings(resp);
                    }
                    else if (path == "/api/settings/alarms/archive" && method == "PUT")
                    {
                        HandleSetAlarmArchiveSettings(resp, ReadBody(req), user);
                    }
                    // === Webová vizualizace ===
                    else if (path == "/api/visu/snapshot" && method == "GET")
                    {
                        HandleVisuSnapshot(resp, user);
                    }
                    else if (path == "/api/settings/visu" && method == "GET")
                    {
                        HandleGetVisuSettings(resp);
                    }
                    else if (path == "/api/settings/visu" && method == "PUT")
                    {
                        HandleSetVisuSettings(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/visu/tags" && method == "PUT")
                    {
                        HandleSetVisuTag(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/visu/blocks" && method == "GET")
                    {
                        HandleGetVisuBlocks(resp);
                    }
                    else if (path == "/api/visu/blocks" && method == "PUT")
                    {
                        HandleSetVisuBlocks(resp, ReadBody(req), user);
                    }
                    // === Mobilní alarmy: push ===
                    else if (path == "/api/push/register" && method == "POST")
                    {
                        HandlePushRegister(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/push/unregister" && method == "POST")
                    {
                        HandlePushUnregister(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/settings/push" && method == "GET")
                    {
                        HandleGetPushSettings(resp);
                    }
                    else if (path == "/api/settings/push" && method == "PUT")
                    {
                        HandleSetPushSettings(resp, ReadBody(req), user);
                    }
                    else if (path.StartsWith("/api/settings/push/devices/") && method == "DELETE")
                    {
                        HandleDeletePushDevice(resp, path, user);
                    }
                    else if (path == "/api/settings/push/test" && method == "POST")
                    {
                        HandleTestPush(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/alarms/ack" && method == "POST")
                    {
                        HandleAlarmAck(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/alarms/comment" && method == "POST")
                    {
                        HandleAlarmComment(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/alarms/comments" && method == "GET")
                    {
                        HandleGetAlarmComments(resp, req);
                    }
                    else if (path == "/api/alarms/history" && method == "GET")
                    {
                        HandleGetAlarmHistory(resp, req);
                    }
                    else if (path == "/api/alarms/history" && method == "DELETE")
                    {
                        HandleDeleteAlarmHistory(resp, req, user);
                    }
                    // === Driver HTTP tags CRUD ===
                    else if (path == "/api/drivers/http/tags" && method == "GET")
                    {
                        HandleGetHttpTags(resp);
                    }
                    else if (path == "/api/drivers/http/tags" && method == "POST")
                    {
                        HandleCreateHttpTag(resp, ReadBody(req), user);
                    }
                    // === Driver Modbus CRUD ===
                    else if (path == "/api/drivers/modbus/tags" && method == "GET")
                    {
                        HandleGetModbusTags(resp);
                    }
                    else if (path == "/api/drivers/modbus/tags" && method == "POST")
                    {
                        HandleCreateModbusTag(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/drivers/modbus/tags" && method == "PUT")
                    {
                        HandleUpdateModbusTag(resp, ReadBody(req), user);
                    }
                    // === Driver Siemens CRUD ===
                    else if (path == "/api/drivers/siemens/tags" && method == "GET")
                    {
                        HandleGetSiemensTags(resp);
                    }
                    else if (path == "/api/drivers/siemens/tags" && method == "POST")
                    {
                        HandleCreateSiemensTag(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/drivers/siemens/tags" && method == "PUT")
                    {
                        HandleUpdateSiemensTag(resp, ReadBody(req), user);
                    }
                    // === Siemens spojení, proxy a vyhledávání PLC ===
                    else if (path == "/api/drivers/siemens/connections" && method == "GET")
                    {
                        HandleGetSiemensConnections(resp);
                    }
                    else if (path == "/api/drivers/siemens/connections" && method == "POST")
                    {
                        // The Siemens connection, proxy and the generic connection routes below
                        // receive only the body, with no user.
                        HandleUpsertSiemensConnection(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/siemens/connections" && method == "DELETE")
                    {
                        HandleDeleteSiemensConnection(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/siemens/proxy/test" && method == "POST")
                    {
                        HandleSiemensProxyTest(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/siemens/proxy/read-bytes" && method == "POST")
                    {
                        HandleSiemensProxyReadBytes(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/siemens/scan" && method == "POST")
                    {
                        HandleSiemensScan(resp, ReadBody(req), user);
                    }
                    // === Config read (HTTP/Modbus) ===
                    else if (path == "/api/config/tags" && method == "GET")
                    {
                        HandleGetAllTagConfigs(resp);
                    }
                    else if (path == "/api/config/connections" && method == "GET")
                    {
                        HandleGetConnections(resp);
                    }
                    else if (path == "/api/config/connections" && method == "POST")
                    {
                        HandleUpsertConnection(resp, ReadBody(req));
                    }
                    else if (path == "/api/config/connections" && method == "DELETE")
                    {
                        HandleDeleteConnection(resp, ReadBody(req));
                    }
                    else if (path == "/api/reload" && method == "POST")
                    {
                        HandleReload(resp);
                    }
                    else if (path == "/api/stop" && method == "POST")
                    {
                        HandleStop(resp, user, remote);
                    }
                    // === Licence ===
                    else if (path == "/api/licenses" && method == "GET")
                    {
                        HandleGetLicenses(resp);
                    }
                    else if (path == "/api/machineid" && method == "GET")
                    {
                        HandleGetMachineId(resp);
                    }
                    else if (path == "/api/license" && method == "GET")
                    {
                        HandleGetLicense(resp);
                    }
                    else if (path == "/api/license" && method == "POST")
                    {
                        HandleInstallLicense(resp, ReadBody(req), user);
                    }
                    else if (path == "/api/license" && method == "DELETE")
                    {
                        HandleRemoveLicense(resp, user);
                    }
                    else if (path == "/api/license/request" && method == "GET")
                    {
                        // The activation request is returned as plain text, not JSON.
                        SendText(resp, 200, LicenseService.Current.BuildActivationRequest());
                    }
                    else if (path == "/api/about" && method == "GET")
                    {
                        HandleAbout(resp);
                    }
                    // === Online aktualizace ===
                    else if (path == "/api/update" && method == "GET")
                    {
                        // The update status comes straight from the update service's current
                        // state, with no separate handler.
                        SendJson(resp, 200, ToJson(UpdateService.Current.ToStatus()));
                    }
                    else if (path == "/api/update/check" && method == "POST")
                    {
                        // The check and install routes share one handler, which is told which
                        // action to take by the install flag.
                        HandleUpdateAction(resp, user, install: false);
                    }
                    else if (path == "/api/update/install" && method == "POST")
                    {
                        HandleUpdateAction(resp, user, install: true);
                    }
                    else if (path == "/api/logout" && method == "POST")
                    {
                        // Logout was let through the server-management, idle and password-change
                        // gates above. It still passes the role check, scope check and GmpGate
                        // before arriving here.
                        HandleLogout(req, resp);
                    }
                    // === Driver Control: pause / resume / start / stop ===
                    else if (path == "/api/drivers/control" && method == "GET")
                    {
                        HandleGetDriverControl(resp);
                    }
                    else if (path == "/api/drivers/pause" && method == "POST")
                    {
                        HandlePauseDriver(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/resume" && method == "POST")
                    {
                        HandleResumeDriver(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/start" && method == "POST")
                    {
                        HandleStartDriver(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/stop" && method == "POST")
                    {
                        HandleStopDriver(resp, ReadBody(req));
                    }
                    // === Modbus live test + read test protokol ===
                    else if (path == "/api/drivers/modbus/test" && method == "POST")
                    {
                        HandleModbusTest(resp, ReadBody(req));
                    }
                    else if (path == "/api/drivers/modbus/test/results" && method == "GET")
                    {
                        HandleGetModbusTestResults(resp);
                    }
                    else if (path.StartsWith("/api/drivers/modbus/test/results/") && method == "GET")
                    {
                        // The result file name is the segment after
                        // /api/drivers/modbus/test/results/, already lower-cased with the rest of
                        // the path.
                        string filename = GetPathSegment(path, 5);
                        HandleGetModbusTestResult(resp, filename);
                    }
                    // === Signals ===
                    else if (path == "/api/signals")
                    {
                        // Every method on /api/signals goes to one handler. Only PUT reads the
                        // body; other methods get an empty string, and HandleSignals decides what
                        // each method does.
                        HandleSignals(resp, method, method == "PUT" ? ReadBody(req) : "", user);
                    }
                    // === Modbus Gateway (server) ===
                    else if (path.StartsWith("/api/gateway/"))
                    {
                        // All methods under the gateway prefix are delegated, with the raw
                        // request, to HandleGateway, which does its own sub-routing and 404s.
                        HandleGateway(req, resp, path, method, user);
                    }
                    // === Connection bulk view ===
                    else if (path == "/api/connections/all" && method == "GET")
                    {
                        HandleGetAllConnections(resp);
                    }
                    else if (path == "/api/system/serialports" && method == "GET")
                    {
                        // Sériové porty serveru, ne prohlížeče.
                        SendJson(resp, 200, ToJson(new Dictionary<string, object>
                        {
                            ["ports"] = SerialBus.PortNames(),
                            ["os"] = OperatingSystem.IsWindows() ? "windows" : "linux"
                        }));
                    }
                    else
                    {
                        // Any API path and method pair not matched above ends here with a JSON
                        // 404.
                        var notFound = new Dictionary<string, object>
                        {
                            ["error"] = "Not Found"
                        };
                        SendJson(resp, 404, ToJson(notFound));
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and its stack trace, then tries to answer with 500 and the
                // exception message.
                ConsoleLogger.Exception("[RestAPI] KRITICKÁ CHYBA", ex);
                ConsoleLogger.Debug(ex.StackTrace);

                // Vždy zkus odpovědět klientovi, i když nastala výjimka
                try
                {
                    if (resp != null)
                    {
                        var error = new Dictionary<string, object>
                        {
                            ["error"] = "Internal Server Error",
                            ["message"] = ex.Message
                        };
                        SendJson(resp, 500, ToJson(error));
                    }
                }
                catch
                {
                    // A failure while sending the 500 is only logged, so HandleRequest still
                    // returns normally. The finally block still clears the GMP context.
                    ConsoleLogger.Warn("[RestAPI] Nelze odeslat error response");
                }
            }
            finally
            {
                // Při přehrávání se GMP kontext nemaže.
                if (!_replaying) GmpStore.ClearContext();
            }
        }

        /// <summary>
        /// Builds the full tag list with extra fields for each tag. Alarm settings, signal
        /// configuration and visualisation membership are each read once into case-insensitive
        /// lookups keyed by tag id, and each read is guarded on its own. If one source fails, it is
        /// logged and just its fields are missing, while the rest of the list is still sent. Live
        /// alarm level and state come from the alarm driver's snapshot when that driver exists.
        /// Signal output tags take a shorter path, as the loop explains.
        /// </summary>
        private void HandleGetTags(ApiResponse resp)
        {
            var tags = _addressSpace.GetAllTags();
            var result = new List<Dictionary<string, object>>();

            // Alarm settings (DB) - jedna query pro whole batch; match na opcItemId.
            Dictionary<string, Dictionary<string, object>> alarmSettingsByOpcId = null;
            try
            {
                // The dictionary is keyed by opcItemId without regard to case. When two rows have
                // the same id, the later row wins, and rows with no id are skipped.
                alarmSettingsByOpcId = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in ConfigDatabaseExtensions.GetAlarmSettings(_database))
                {
                    string id = r.ContainsKey("opcItemId") ? r["opcItemId"]?.ToString() : null;
                    if (!string.IsNullOrEmpty(id)) alarmSettingsByOpcId[id] = r;
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] HandleGetTags alarm join", ex);
            }

            // Aktuální stav alarmů z driveru (per-tag).
            var driverAlarm = _driverManager?.GetAlarmDriver();
            // With no alarm driver the snapshot is null. Every tag then reports level 0, with
            // status "OK" if its alarm is enabled and "OFF" if not.
            var alarmSnapshot = driverAlarm?.GetStatusSnapshot();

            // Konfigurace signálů - jedna query pro batch.
            var sigByOpcId = new Dictionary<string, SignalStore.Row>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Signal rows are keyed by ItemId without regard to case, and a later row replaces
                // an earlier one with the same id.
                foreach (var row in SignalStore.GetTagSignals(_database))
                    sigByOpcId[row.ItemId] = row;
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] HandleGetTags signals", ex);
            }

            // Tagy ve webové vizualizaci - jedna query.
            var visuSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Holds the ids of tags placed in the web visualisation, used only to set the visu
                // flag below.
                foreach (string key in VisuStore.GetVisuTags(_database)) visuSet.Add(key);
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] HandleGetTags visu", ex);
            }
            foreach (var tag in tags)
            {
                // TagToDictionary supplies the base fields, and the "id" it produces is the key
                // used for every lookup below.
                var dict = TagToDictionary(tag);

                string id = dict.ContainsKey("id") ? dict["id"]?.ToString() : null;

                // Výstupní tag signálu: základ signálu a sufix.
                string sigBase = _addressSpace.SignalBaseOf(id, out var sigSuffix);
                // A non-null base means this tag is an output of another tag's signal. It gets the
                // signal fields and is added at once, so it carries no alarm limits, alarm status,
                // signals block or visu flag.
                if (sigBase != null)
                {
                    dict["signalOf"] = sigBase;
                    dict["signalSuffix"] = sigSuffix;
                    // signalOrder is derived from the suffix, and the client can use it to order a
                    // signal's output tags.
                    dict["signalOrder"] = Sig.OrderOf(sigSuffix);

                    // Stavový tag signálu: druh stavu pro klienta.
                    string stateKind = Sig.StateKind(sigSuffix);
                    // signalState is added only for suffixes that Sig.StateKind maps to a state;
                    // other outputs leave the key out.
                    if (stateKind != null) dict["signalState"] = stateKind;

                    // Desetinná místa signálu platí JEN pro číselný tag: Bool a String je nemají.
                    if (sigByOpcId.TryGetValue(sigBase, out var rowD)
                        && tag.DataType != System.Runtime.InteropServices.VarEnum.VT_BOOL
                        && tag.DataType != System.Runtime.InteropServices.VarEnum.VT_BSTR)
                    {
                        // Decimals are looked up from the signal row of the base tag, not this
                        // output's id. They are computed per suffix, and only for tags that are
                        // neither Bool nor String.
                        dict["signalDecimals"] = Sig.DecimalsOf(sigSuffix, rowD.Decimals);
                    }
                    result.Add(dict);
                    continue;
                }

                // Konfigurace signálu tagu.
                if (id != null && sigByOpcId != null && sigByOpcId.TryGetValue(id, out var row))
                {
                    // A tag that owns signal configuration gets its settings as a nested "signals"
                    // object.
                    dict["signals"] = new Dictionary<string, object>
                    {
                        ["alias"] = row.Alias,
                        ["raw"] = row.Raw,
                        ["calib"] = row.Calib,
                        ["mon"] = row.Mon,
                        ["warn"] = row.Warn,
                        ["alarm"] = row.Alarm,
                        ["dly"] = row.Dly,
                        ["decimals"] = row.Decimals
                    };
                }

                // Alarmové meze vždy (null = nenastaveno).
                bool hasAlarmRow = false;
                object alarmLow = null, alarmHigh = null, alertLow = null, alertHigh = null;
                if (id != null && alarmSettingsByOpcId != null
                    && alarmSettingsByOpcId.TryGetValue(id, out var as_))
                {
                    // The alarm counts as enabled only when isEnable is a bool true. The four
                    // limits are still copied whenever a settings row exists, so a disabled alarm
                    // can report its stored limits. A missing key leaves null.
                    hasAlarmRow = (as_.ContainsKey("isEnable") && as_["isEnable"] is bool e && e);
                    as_.TryGetValue("alarmLow", out alarmLow);
                    as_.TryGetValue("alarmHigh", out alarmHigh);
                    as_.TryGetValue("alertLow", out alertLow);
                    as_.TryGetValue("alertHigh", out alertHigh);
                }
                dict["alarmEnabled"] = hasAlarmRow;
                dict["alarmLow"] = alarmLow;
                dict["alarmHigh"] = alarmHigh;
                dict["alertLow"] = alertLow;
                dict["alertHigh"] = alertHigh;

                // Live alarm status z driveru - driver drží stav, GUI se jen zrcadlí.
                int alarmLvl = 0;
                // Status is "OFF" without an enabled alarm. With an enabled alarm it is "OK",
                // unless the driver snapshot has this tag at a non-zero level, in which case the
                // snapshot's Type is used. For example, a tag at level 2 shows its Type, while a
                // tag at level 0 or absent from the snapshot shows "OK".
                string alarmStatus = hasAlarmRow ? "OK" : "OFF";
                if (hasAlarmRow && id != null && alarmSnapshot != null
                    && alarmSnapshot.TryGetValue(id, out var info))
                {
                    alarmLvl = info.Level;
                    alarmStatus = alarmLvl == 0 ? "OK" : info.Type;
                }
                dict["alarmLevel"] = alarmLvl;
                dict["alarmStatus"] = alarmStatus;

                // The visu key is added only for tags in the visualisation. For all other tags it
                // is absent rather than false.
                if (id != null && visuSet.Contains(id))
                    dict["visu"] = true;

                result.Add(dict);
            }

            // The whole list is serialised in one response, in the order the address space
            // returned the tags.
            SendJson(resp, 200, ToJson(result));
        }
    }
}
