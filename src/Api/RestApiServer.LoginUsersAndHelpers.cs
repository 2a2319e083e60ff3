/*
 * Handles REST requests for license install and removal, update checks, product info, driver
 * pause, resume, start and stop, login, password changes and user account management. It also
 * holds the JSON, body, path and CORS helpers these handlers share. Each handler checks its
 * preconditions first, such as the admin role, a present driver manager or required body fields,
 * and answers early with a JSON error. Replies are string-keyed dictionaries serialized by ToJson
 * and written by SendJson, which closes the output stream, so nothing can be written to a response
 * after it. Login combines a throttle keyed by client address and username with the database
 * credential check, and login, password and user changes each write an audit-trail record of
 * success or failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DormeLor.Config;
using DormeLor.Json;

namespace DormeLor.Api
{
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Only an administrator may install. The body may be the raw key or a JSON object that
        /// carries it in a "license" field.
        /// </summary>
        private void HandleInstallLicense(ApiResponse resp, string body, UserContext userCtx)
        {
            if (!IsAdmin(userCtx))
            {
                SendJson(resp, 403, ToJson(new Dictionary<string, object>
                {
                    { "success", false },
                    { "message", "Licenci může nahrát jen Administrator." }
                }));
                return;
            }

            // A null body becomes an empty key. If the body starts with '{' after leading
            // whitespace, it is parsed as JSON; otherwise the whole body is the key. For example,
            // {"license":"X1"} gives "X1", and a body of X1 also gives "X1".
            string key = body ?? "";
            if (key.TrimStart().StartsWith("{"))
            {
                var obj = FromJson<Dictionary<string, object>>(key);
                // An unparsable object, a missing "license" field or a null value all give an
                // empty key. That key still goes to Install, which decides the outcome and reports
                // it through message.
                key = obj != null && obj.TryGetValue("license", out object v) && v != null ? v.ToString() : "";
            }
            string message;
            bool ok = DormeLor.Config.Licensing.LicenseService.Current.Install(key, out message);
            ConsoleLogger.Info(string.Format("[RestAPI] Instalace licence ({0}): {1} – {2}",
                userCtx.Username, ok ? "OK" : "ODMÍTNUTO", message));

            // restartRequired simply mirrors ok. The status field is read after Install, so it
            // reflects the state the install attempt produced.
            SendJson(resp, ok ? 200 : 400, ToJson(new Dictionary<string, object>
            {
                { "success", ok },
                { "message", message },
                { "restartRequired", ok },
                { "status", DormeLor.Config.Licensing.LicenseService.Current.ShortStatus }
            }));
        }

        /// <summary>
        /// Admin-only. Mode and ShortStatus are read after Remove, so the message names the mode
        /// the server falls back to once restarted.
        /// </summary>
        private void HandleRemoveLicense(ApiResponse resp, UserContext userCtx)
        {
            if (!IsAdmin(userCtx))
            {
                SendJson(resp, 403, ToJson(new Dictionary<string, object>
                { { "success", false }, { "message", "Licenci může odebrat jen Administrator." } }));
                return;
            }
            DormeLor.Config.Licensing.LicenseService.Current.Remove();
            ConsoleLogger.Warn("[RestAPI] Licence odebrána uživatelem " + userCtx.Username);
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                { "success", true },
                { "message", "Licence odebrána. Po restartu služby poběží server v režimu " +
                             DormeLor.Config.Licensing.LicenseService.Current.Mode + "." },
                { "status", DormeLor.Config.Licensing.LicenseService.Current.ShortStatus }
            }));
        }

        /// <summary>
        /// The install flag chooses between a full check, download and install and a check only.
        /// The admin requirement applies only to installing.
        /// </summary>
        private void HandleUpdateAction(ApiResponse resp, UserContext userCtx, bool install)
        {
            var svc = DormeLor.Config.Update.UpdateService.Current;
            // A plain update check passes through without this role check.
            if (install && !IsAdmin(userCtx))
            {
                SendJson(resp, 403, ToJson(new Dictionary<string, object>
                { { "success", false }, { "message", "Aktualizaci může nainstalovat jen Administrator." } }));
                return;
            }

            bool ok;
            string msg;
            if (install)
            {
                ConsoleLogger.Info("[RestAPI] Instalace aktualizace vyžádána uživatelem " + userCtx.Username);
                // This blocks the request thread until the async work finishes.
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, and nothing here catches it. Key carries success and Value
                // carries the message.
                var result = svc.CheckDownloadInstallAsync().GetAwaiter().GetResult();
                ok = result.Key;
                msg = result.Value;
            }
            else
            {
                svc.CheckAsync(false).GetAwaiter().GetResult(); // synchronně dočkat výsledku
                // A check-only request counts as successful unless the service ends in the Error
                // state. For example, a state meaning "no update" still gives 200.
                ok = svc.State != DormeLor.Config.Update.UpdateState.Error;
                msg = svc.Message;
            }

            // The status object from ToStatus is reused as the reply, and success and message are
            // written into it last, so they override any keys of the same name.
            var payload = svc.ToStatus();
            payload["success"] = ok;
            payload["message"] = msg;
            SendJson(resp, ok ? 200 : 400, ToJson(payload));
        }

        /// <summary>Pokud uživatel nemá funkci v licenci → 403 + licenční hláška a vrací true.</summary>
        private static bool FeatureMissing(ApiResponse resp, string feature)
        {
            // When the feature is licensed, this returns false and writes nothing. When it returns
            // true, the 403 reply has already been sent and the stream closed, so the caller must
            // stop handling the request.
            if (DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed(feature))
                return false;
            // The error value "LicenseFeature" together with the feature id lets a client tell
            // this 403 apart from the role-based 403 replies elsewhere.
            SendJson(resp, 403, ToJson(new Dictionary<string, object>
            {
                { "success", false },
                { "error", "LicenseFeature" },
                { "feature", feature },
                { "message", string.Format("Funkce „{0}“ není v licenci. Rozšíření licence: {1}",
                    DormeLor.Config.Licensing.LicenseFeatures.DisplayName(feature),
                    "https://brirevan.com/licence") }
            }));
            return true;
        }

        /// <summary>
        /// Combines fixed product data with live endpoint settings. The TLS fingerprint is filled
        /// only while an HTTPS port is active, and httpMode reports "off" when HTTP is disabled.
        /// </summary>
        private void HandleAbout(ApiResponse resp)
        {
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                { "product", "INDUSTRY" },
                { "productFull", "INDUSTRY — Industrial Connectivity Server" },
                { "version", Branding.Version },
                { "releaseDate", Branding.ReleaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "vendor", "brirevan" },
                { "vendorUrl", "https://brirevan.com" },
                { "productUrl", "https://brirevan.com/industry" },
                { "licensePortal", "https://brirevan.com/licence" },
                { "supportEmail", "support@brirevan.com" },
                { "copyright", "© 2026 brirevan. Všechna práva vyhrazena." },
                { "platform", Environment.Is64BitProcess ? "x64" : "x86" },
                { "httpsPort", ActiveHttpsPort },
                { "tlsFingerprint", ActiveHttpsPort > 0 ? RestTls.Sha256Fingerprint : null },
                { "httpMode", _endpoints.HttpEnabled ? _endpoints.HttpMode : "off" },
                { "visuPort", ActiveVisuPort }
            }));
        }

        /// <summary>
        /// Works like SendJson but sends plain text, and a null text gives an empty body.
        /// ContentLength64 must be set before writing, and closing the stream completes the
        /// response.
        /// </summary>
        private static void SendText(ApiResponse resp, int statusCode, string text)
        {
            resp.StatusCode = statusCode;
            resp.ContentType = "text/plain; charset=utf-8";
            AddCors(resp);
            byte[] b = Encoding.UTF8.GetBytes(text ?? "");
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.OutputStream.Close();
        }

        /// <summary>
        /// Returns 503 when no driver manager exists; otherwise it serializes whatever
        /// GetDriversStatus returns. Any exception is logged and answered with 500 and the
        /// exception message.
        /// </summary>
        void HandleGetDriverControl(ApiResponse resp)
        {
            try
            {
                if (_driverManager == null)
                {
                    ConsoleLogger.Warn("[RestAPI] ERROR: DriverManager is NULL");
                    var err = new Dictionary<string, object>();
                    err["error"] = "DriverManager not available";
                    SendJson(resp, 503, ToJson(err));
                    return;
                }
                
                var status = _driverManager.GetDriversStatus();
                
                string json = ToJson(status);
                SendJson(resp, 200, json);
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] GetDriverControl", ex);
                var error = new Dictionary<string, object>();
                error["error"] = ex.Message;
                SendJson(resp, 500, ToJson(error));
            }
        }

        /// <summary>
        /// Pause, resume, start and stop share one shape: 503 without a manager, 400 when the body
        /// is not an object or has no "name" key, and otherwise 200 with success set to the
        /// manager's boolean result.
        /// </summary>
        void HandlePauseDriver(ApiResponse resp, string body)
        {
            try
            {
                if (_driverManager == null)
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "DriverManager not available";
                    SendJson(resp, 503, ToJson(err));
                    return;
                }

                var data = FromJson<Dictionary<string, object>>(body);
                // Only the presence of the key is checked here, not its value.
                if (data == null || !data.ContainsKey("name"))
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "Missing driver name";
                    SendJson(resp, 400, ToJson(err));
                    return;
                }

                // A "name" key whose value is null yields a null name, which is passed to the
                // manager as is.
                string name = data["name"]?.ToString();
                bool result = _driverManager.PauseDriver(name);

                var response = new Dictionary<string, object>();
                response["success"] = result;
                // A false result still returns HTTP 200; only success and the message tell the
                // client the driver was not found.
                response["message"] = result ? "Driver paused" : "Driver not found";
                SendJson(resp, 200, ToJson(response));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] PauseDriver", ex);
                var error = new Dictionary<string, object>();
                error["error"] = ex.Message;
                SendJson(resp, 500, ToJson(error));
            }
        }

        /// <summary>
        /// Same flow as pause, calling ResumeDriver instead.
        /// </summary>
        void HandleResumeDriver(ApiResponse resp, string body)
        {
            try
            {
                if (_driverManager == null)
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "DriverManager not available";
                    SendJson(resp, 503, ToJson(err));
                    return;
                }

                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null || !data.ContainsKey("name"))
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "Missing driver name";
                    SendJson(resp, 400, ToJson(err));
                    return;
                }

                string name = data["name"]?.ToString();
                bool result = _driverManager.ResumeDriver(name);

                var response = new Dictionary<string, object>();
                response["success"] = result;
                response["message"] = result ? "Driver resumed" : "Driver not found";
                SendJson(resp, 200, ToJson(response));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] ResumeDriver", ex);
                var error = new Dictionary<string, object>();
                error["error"] = ex.Message;
                SendJson(resp, 500, ToJson(error));
            }
        }

        /// <summary>
        /// Same flow as pause, calling StartDriver instead.
        /// </summary>
        void HandleStartDriver(ApiResponse resp, string body)
        {
            try
            {
                if (_driverManager == null)
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "DriverManager not available";
                    SendJson(resp, 503, ToJson(err));
                    return;
                }

                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null || !data.ContainsKey("name"))
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "Missing driver name";
                    SendJson(resp, 400, ToJson(err));
                    return;
                }

                string name = data["name"]?.ToString();
                bool result = _driverManager.StartDriver(name);

                var response = new Dictionary<string, object>();
                response["success"] = result;
                // The false message covers two cases, an unknown driver or one that is already
                // running, because the manager's boolean does not separate them.
                response["message"] = result ? "Driver started" : "Driver not found or already running";
                SendJson(resp, 200, ToJson(response));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] StartDriver", ex);
                var error = new Dictionary<string, object>();
                error["error"] = ex.Message;
                SendJson(resp, 500, ToJson(error));
            }
        }

        /// <summary>
        /// Same flow as pause, calling StopDriver instead.
        /// </summary>
        void HandleStopDriver(ApiResponse resp, string body)
        {
            try
            {
                if (_driverManager == null)
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "DriverManager not available";
                    SendJson(resp, 503, ToJson(err));
                    return;
                }

                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null || !data.ContainsKey("name"))
                {
                    var err = new Dictionary<string, object>();
                    err["error"] = "Missing driver name";
                    SendJson(resp, 400, ToJson(err));
                    return;
                }

                string name = data["name"]?.ToString();
                bool result = _driverManager.StopDriver(name);

                var response = new Dictionary<string, object>();
                response["success"] = result;
                response["message"] = result ? "Driver stopped" : "Driver not found";
                SendJson(resp, 200, ToJson(response));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] StopDriver", ex);
                var error = new Dictionary<string, object>();
                error["error"] = ex.Message;
                SendJson(resp, 500, ToJson(error));
            }
        }

        /// <summary>
        /// Empty entries are dropped, so leading, trailing and doubled slashes do not shift the
        /// index. For example, "/api/users/42/password" with index 2 gives "42", and with index 4
        /// gives null because only 4 segments exist.
        /// </summary>
        private static string GetPathSegment(string path, int index)
        {
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= index) return null;
            // The segment is percent-decoded before returning, so "a%20b" comes back as "a b".
            return Uri.UnescapeDataString(parts[index]);
        }

        // ==================================================================
        // Helper methods
        // ==================================================================

        private static string ReadBody(ApiRequest req)
        {
            // The whole body is read using the request's declared encoding. Disposing the
            // StreamReader also closes the input stream, so the body can be read only once per
            // request.
            using (var reader = new System.IO.StreamReader(req.InputStream, req.ContentEncoding))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Extracts a simple "field": value pair from a compact single-level JSON object without an external library.
        /// Supports string values (with quotes), numbers and booleans. Returns
        /// null when the field is missing.
        /// </summary>
        private static string ExtractJsonField(string json, string field)
        {
            // Matching is ordinal and case-sensitive, and it takes the first occurrence of the
            // quoted name anywhere in the text.
            string key = "\"" + field + "\"";
            int keyPos = json.IndexOf(key, StringComparison.Ordinal);
            if (keyPos < 0) return null;

            // The value starts after the first colon that follows the key.
            int colon = json.IndexOf(':', keyPos + key.Length);
            if (colon < 0) return null;

            // Example: for {"id": 7, "name":"pump"} and field "id", rest is "7, "name":"pump"}".
            // That is not quoted, so the cut at the comma yields "7".
            string rest = json.Substring(colon + 1).Trim();
            if (rest.Length == 0) return null;

            if (rest[0] == '"')
            {
                // Example: for field "name", rest is "\"pump\"}". The closing quote is at index 5,
                // so "pump" is returned. Escaped quotes inside a value are not treated specially.
                int end = rest.IndexOf('"', 1);
                // With no closing quote, the rest is returned including its opening quote.
                if (end <= 0) return rest;
                return rest.Substring(1, end - 1); // "content" (bez uvozovek)
            }

            // A space also ends an unquoted value, just like a comma or a closing brace.
            int stop = rest.IndexOfAny(new[] { ',', '}', ' ' });
            // A stop of -1 means no delimiter was found, and 0 means one came first. In both cases
            // the whole rest is returned; for example {"a":true gives "true".
            if (stop <= 0) return rest;
            return rest.Substring(0, stop);
        }

        private static long GetUptimeSeconds()
        {
            // Both times are local clock values. The cast drops the fractional part, so 12.9
            // seconds reports as 12.
            return (long)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds;
        }

        private static string ToJson(object obj)
        {
            // Every handler here serializes through this single wrapper.
            return SimpleJson.Serialize(obj);
        }

        private static T FromJson<T>(string json)
        {
            // Every handler here parses bodies through this wrapper. The callers treat a null
            // result as an invalid or missing body.
            return SimpleJson.DeserializeObject<T>(json);
        }

        private static void SendJson(ApiResponse resp, int statusCode, string json)
        {
            // Status and headers are set before any bytes are written, so a caller that needs
            // extra headers, such as Retry-After, must add them before calling this.
            resp.StatusCode = statusCode;
            resp.ContentType = "application/json; charset=utf-8";
            AddCors(resp);

            // The length is the UTF-8 byte count, not the character count. For example, "é" is 1
            // character but 2 bytes.
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            resp.ContentLength64 = buffer.Length;
            resp.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the stream ends the response, so this must be the last operation on resp.
            resp.OutputStream.Close();
        }

        private static string ReadCorsOrigin()
        {
            // A missing setting and any exception while reading the configuration both give an
            // empty string. The value is trimmed.
            try { return (System.Configuration.ConfigurationManager.AppSettings["Rest.CorsOrigin"] ?? "").Trim(); }
            catch { return ""; }
        }

        private static void AddCors(ApiResponse resp)
        {
            // With an empty origin, no CORS header is added at all.
            if (CorsOrigin.Length > 0)
                resp.AddHeader("Access-Control-Allow-Origin", CorsOrigin);
        }

        #region Client Management Endpoints

        /// <summary>
        /// The visu flag relaxes the rule that only users allowed to manage the server may log in.
        /// Any exception becomes a 500 reply carrying the exception message.
        /// </summary>
        private void HandleLogin(ApiRequest req, ApiResponse resp, string body, bool visu = false)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                // Both keys must be present, but either may be null; a null value becomes an empty
                // string below.
                if (data == null || !data.ContainsKey("username") || !data.ContainsKey("password"))
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object>
                    {
                        {"success", false}, {"message", "Missing username or password"}
                    }));
                    return;
                }

                string username = data["username"] != null ? data["username"].ToString() : "";
                string password = data["password"] != null ? data["password"].ToString() : "";
                // clientIp is used only for logging and audit records. The throttle key is built
                // from ClientAddress instead.
                string clientIp = req.RemoteEndPoint?.ToString() ?? "unknown";

                // Zámek po opakovaných neúspěších (per IP|uživatel)
                string lockKey = ClientAddress(req) + "|" + username.Trim().ToLowerInvariant();
                // The username is trimmed and lower-cased for the key, so "Admin " and "admin"
                // from the same address share one counter. The block is checked before
                // credentials, so a blocked key gets 429 even with the right password, and the
                // database is not queried.
                int blocked = _loginThrottle.SecondsBlocked(lockKey);
                if (blocked > 0)
                {
                    ConsoleLogger.Warn(string.Format("[RestAPI] ⛔ Login blocked (too many attempts): {0} from {1}", username, clientIp));
                    // This header is added before SendJson writes the body and closes the stream.
                    resp.AddHeader("Retry-After", blocked.ToString(CultureInfo.InvariantCulture));
                    SendJson(resp, 429, ToJson(new Dictionary<string, object>
                    {
                        {"success", false}, {"error", "TooManyAttempts"},
                        {"retryAfter", blocked},
                        {"message", string.Format(CultureInfo.InvariantCulture,
                            "Too many failed login attempts. Try again in {0} s.", blocked)}
                    }));
                    return;
                }

                string apiKey, fullName, roleName;
                // Uživatelské jméno NENÍ citlivé (chodí s každým requestem) → logování povoleno,
                // heslo se NIKDY nezapisuje.
                bool valid = _database.ValidateUser(username, password, out apiKey, out fullName, out roleName);
                // A valid password is reported as a success for this key even if the request is
                // refused further down. A failure writes LOGIN_BLOCKED only when Failure returns
                // true, and that record is in addition to the LOGIN_FAILED record written below.
                if (valid) _loginThrottle.Success(lockKey);
                else if (_loginThrottle.Failure(lockKey))
                {
                    // zámek právě skočil → záznam do auditu
                    _database.AddAuditTrail(null, "LOGIN_BLOCKED", "User", username,
                        "Too many failed attempts – blocked for " + 5 + " min", null, null, clientIp, false);
                }

                if (!valid)
                {
                    ConsoleLogger.Warn(string.Format("[RestAPI] ⛔ Failed login attempt: {0} from {1}", username, clientIp));
                    _database.AddAuditTrail(null, "LOGIN_FAILED", "User", username, "Invalid username or password", null, null, clientIp, false);
                    SendJson(resp, 401, ToJson(new Dictionary<string, object>
                    {
                        {"success", false}, {"message", "Invalid username or password."}
                    }));
                    return;
                }

                // Valid credentials without an API key end here with 500 and no audit record.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    SendJson(resp, 500, ToJson(new Dictionary<string, object>
                    {
                        {"success", false}, {"message", "User does not have an assigned API key."}
                    }));
                    return;
                }

                // If no id is found, manageAllowed is false, the idle settings keep their defaults
                // and mustChangePassword is false.
                int? loggedUserId = _database.GetUserIdByUsername(username);

                // Ke správě serveru (a k tomu se vydá API klíč) se smí jen Administrator s právem
                // "Spravovat server" – ostatní se přihlašují do Vizualizace (visu=true má projít i bez něj).
                bool manageAllowed = loggedUserId.HasValue &&
                    _database.CanManageServer(loggedUserId.Value, roleName);
                // A visu login skips this check. A management login without the right is refused
                // with 403 and logged as LOGIN_DENIED.
                if (!visu && !manageAllowed)
                {
                    ConsoleLogger.Warn(string.Format("[RestAPI] ⛔ {0} ({1}) – ke správě serveru se přihlásí jen Administrator se správou serveru",
                        username, roleName));
                    _database.AddAuditTrail(loggedUserId, "LOGIN_DENIED", "User", username,
                        "Role " + RolePermissions.Normalize(roleName) + " – server management is for Administrator with 'Manage server' only",
                        null, null, clientIp, false);
                    SendJson(resp, 403, ToJson(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "AdminOnly" },
                        { "message", AdminOnlyMessage }
                    }));
                    return;
                }

                // These defaults (off, 15 minutes) are reported when no user id is available.
                bool idleLogout = false;
                int idleMinutes = 15;
                if (loggedUserId.HasValue)
                    _database.GetUserIdleLogout(loggedUserId.Value, out idleLogout, out idleMinutes);

                ConsoleLogger.Ok(string.Format("[RestAPI] ✓ User connected: {0} ({1}) from {2}", username, roleName ?? "User", clientIp));
                _database.AddAuditTrail(loggedUserId, "LOGIN", "User", username,
                    "Successful login", null, null, clientIp, true);
                // The reply includes the API key the client uses afterwards, the role's permission
                // set, and whether a password change is required.
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    {"success", true},
                    {"username", username},
                    {"fullName", fullName ?? ""},
                    {"roleName", roleName ?? ""},
                    {"permissions", RolePermissions.Of(roleName)},
                    {"manageServer", manageAllowed},
                    {"visu", visu},
                    {"apiKey", apiKey},
                    {"mustChangePassword", loggedUserId.HasValue && _database.MustChangePassword(loggedUserId.Value)},
                    {"minPasswordLength", ConfigDatabase.MinPasswordLength},
                    {"idleLogout", idleLogout},
                    {"idleMinutes", idleMinutes}
                }));
            }
            catch (Exception ex)
            {
                SendJson(resp, 500, ToJson(new Dictionary<string, object>
                {
                    {"success", false}, {"message", ex.Message}
                }));
            }
        }

        /// <summary>POST /auth/change-password – uživatel změní sobě heslo (vyžaduje staré)</summary>
        private void HandleChangeOwnPassword(ApiResponse resp, string body, UserContext userCtx)
        {
            // A missing or unparsable body becomes an empty dictionary. An absent field gives "",
            // while a field present with a null value gives null.
            var data = FromJson<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            string oldPwd = data.ContainsKey("oldPassword") ? data["oldPassword"]?.ToString() : "";
            string newPwd = data.ContainsKey("newPassword") ? data["newPassword"]?.ToString() : "";

            string newApiKey;
            // A null return means success, with the new key in newApiKey; any other return is the
            // error text shown to the user.
            string err = _database.ChangeOwnPassword(userCtx.UserId, oldPwd, newPwd, out newApiKey);

            // The audit record is written before the reply for both outcomes, using the error text
            // or a fixed success text as the detail.
            _database.AddAuditTrail(userCtx.UserId, err == null ? "PASSWORD_CHANGE" : "PASSWORD_CHANGE_FAILED",
                "User", userCtx.Username, err ?? "Password changed", null, null, userCtx.ClientIp, err == null);

            if (err != null)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object>
                { { "success", false }, { "message", err } }));
                return;
            }

            ConsoleLogger.Ok(string.Format("[RestAPI] 🔑 {0} změnil heslo", userCtx.Username));
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                { "success", true },
                { "apiKey", newApiKey }   // změna rotuje API klíč → klient musí převzít nový
            }));
        }

        /// <summary>POST /api/users/{id}/password – admin nastaví heslo uživateli</summary>
        private void HandleAdminSetPassword(ApiResponse resp, string path, string body, UserContext userCtx)
        {
            // The response bodies here are literal JSON strings rather than ToJson output.
            if (!IsAdmin(userCtx))
            {
                SendJson(resp, 403, "{\"success\":false,\"message\":\"Jen pro správce.\"}");
                return;
            }

            // The path must start with "/api/users/" and end with "/password". For example,
            // "/api/users/42/password" gives a tail of "42/password", which is cut to "42" and
            // parsed as 42.
            string tail = path.Substring("/api/users/".Length);                  // "{id}/password"
            int targetId;
            if (!int.TryParse(tail.Substring(0, tail.Length - "/password".Length), out targetId))
            {
                SendJson(resp, 400, "{\"success\":false,\"message\":\"Neplatné ID uživatele.\"}");
                return;
            }
            // An administrator cannot reset their own password here; they are pointed to the
            // own-password change, which requires the old password.
            if (targetId == userCtx.UserId)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object>
                { { "success", false },
                  { "message", "Vlastní heslo změňte přes „Změnit moje heslo“." } }));
                return;
            }

            var data = FromJson<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            string newPwd = data.ContainsKey("password") ? data["password"]?.ToString() : null; // null/prázdné = default

            // A null error means success. The audit detail tells a reset to the default password
            // apart from a temporary one, based on whether newPwd was empty.
            string err = _database.AdminSetPassword(targetId, newPwd);
            _database.AddAuditTrail(userCtx.UserId, err == null ? "PASSWORD_RESET" : "PASSWORD_RESET_FAILED",
                "User", targetId.ToString(),
                err ?? (string.IsNullOrEmpty(newPwd) ? "Reset to default password" : "Temporary password set"),
                null, null, userCtx.ClientIp, err == null);

            if (err != null)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object>
                { { "success", false }, { "message", err } }));
                return;
            }
            // The client is told whether the default password was applied, which is true when
            // newPwd was null or empty.
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                { "success", true },
                { "defaultPassword", string.IsNullOrEmpty(newPwd) }   // true = nastaveno výchozí heslo
            }));
        }

        /// <summary>Správa uživatelských účtů (jen Administrator)</summary>
        private void HandleUserManagement(ApiResponse resp, string path, string method, string body, UserContext userCtx)
        {
            // This shared failure reply always has success set to false plus the given message and
            // status.
            Action<int, string> deny = (code, msg) =>
                SendJson(resp, code, ToJson(new Dictionary<string, object>
                { { "success", false }, { "message", msg } }));

            if (!IsAdmin(userCtx))
            {
                deny(403, "Jen pro správce.");
                return;
            }

            // An empty or unparsable body becomes an empty dictionary, so S and B fall back to
            // their defaults.
            var data = string.IsNullOrEmpty(body) ? new Dictionary<string, object>()
                : (FromJson<Dictionary<string, object>>(body) ?? new Dictionary<string, object>());
            // A missing key or null value gives "", so a missing username is trimmed to "" and
            // passed to CreateUser, which decides.
            Func<string, string> S = k => data.ContainsKey(k) && data[k] != null ? data[k].ToString() : "";
            // The value text goes through Boolean.TryParse, which ignores case. A JSON true gives
            // "True" and parses, "false" parses, and anything else such as "yes" or 1 returns the
            // default.
            Func<string, bool, bool> B = (k, def) =>
                data.ContainsKey(k) && data[k] != null && Boolean.TryParse(data[k].ToString(), out bool bv) ? bv : def;

            string err;
            string op;
            int targetId;

            // POST creates a user. manageServer defaults to true when absent.
            if (method == "POST")
            {
                string username = S("username").Trim();
                int newUserId;
                err = _database.CreateUser(username, S("fullName"), S("email"), S("roleName"), S("password"), out newUserId, B("manageServer", true));
                op = "USER_CREATE";
                string extra = "";
                if (err == null && data.ContainsKey("idleLogout"))
                {
                    bool idleLogout = B("idleLogout", false);
                    // The minutes are parsed as an invariant float, rounded and clamped, with 15
                    // used when parsing fails. For example, "7.6" gives 8. Math.Round rounds
                    // halves to even, so "2.5" gives 2.
                    double minutes; int idleMinutes = double.TryParse(S("idleMinutes"), NumberStyles.Float, CultureInfo.InvariantCulture, out minutes) ? (int)Math.Round(minutes) : 15;
                    // A failure here does not change err, so the create still reports success. The
                    // idle settings are only added to the audit detail when they were stored.
                    if (_database.SetUserIdleLogout(newUserId, idleLogout, ConfigDatabase.ClampIdle(idleMinutes)) == null)
                        extra = string.Format(CultureInfo.InvariantCulture, ", idleLogout={0}, idleMinutes={1}", idleLogout, ConfigDatabase.ClampIdle(idleMinutes));
                }
                // The approver flag is applied only when the request sends it and
                // GmpStore.SchemaOk is true; otherwise it is ignored.
                if (err == null && data.ContainsKey("gmpApprover") && DormeLor.Data.GmpStore.SchemaOk)
                {
                    bool gmpApprover = B("gmpApprover", false);
                    DormeLor.Data.GmpStore.SetApprover(_database, newUserId, gmpApprover);
                    extra += ", gmpApprover=" + gmpApprover;
                }
                // The operation name gets a "_FAILED" suffix on error, and the failure is audited
                // before the 400 reply.
                _database.AddAuditTrail(userCtx.UserId, err == null ? op : op + "_FAILED", "User", username,
                    err ?? "Created with role " + S("roleName") + extra, null, null, userCtx.ClientIp, err == null);
                if (err != null) { deny(400, err); return; }
                ConsoleLogger.Ok(string.Format("[RestAPI] 👤 {0} založil uživatele {1} ({2})", userCtx.Username, username, S("roleName")));
                SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true }, { "id", newUserId } }));
                return;
            }

            // PUT / DELETE → zbytek cesty = ID
            if (!int.TryParse(path.Substring("/api/users/".Length), out targetId))
            {
                // PUT and DELETE need the whole rest of the path to be an integer. For example,
                // "/api/users/42" works, but "/api/users/42/x" gives 400.
                deny(400, "Neplatné ID uživatele.");
                return;
            }
            // When the username lookup returns null, the id text is used, and it serves as the
            // target in the audit record and the log.
            string leftName = _database.GetUsernameById(targetId) ?? targetId.ToString();

            if (method == "DELETE")
            {
                // Self-deletion is refused before any database call.
                if (targetId == userCtx.UserId) { deny(400, "Vlastní účet nelze smazat."); return; }
                bool alreadyRetired;
                // DeleteUser reports whether the account was retired rather than removed. The body
                // variable is reused to hold the audit detail text.
                err = _database.DeleteUser(targetId, out alreadyRetired);
                op = alreadyRetired ? "USER_RETIRE" : "USER_DELETE";
                if (err == null) body = alreadyRetired ? "Retired (has audit records – account kept, sign-in disabled)" : "Deleted (no records)";
            }
            else
            {
                string role = S("roleName");
                bool active = B("active", true);
                bool locked = B("locked", false);
                // An admin editing their own account must keep the Administrator role
                // (case-insensitive), stay active and unlocked, and not turn off manageServer. An
                // absent roleName reads as "", so a self-edit that omits the role is refused.
                if (targetId == userCtx.UserId && (!string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase) || !active || locked || !B("manageServer", true)))
                { deny(400, "Vlastnímu účtu nelze odebrat roli správce ani správu serveru, ani ho deaktivovat či zamknout."); return; }

                // An absent manageServer key is passed as null rather than a default value.
                bool? manageServer = data.ContainsKey("manageServer") ? (bool?)B("manageServer", true) : null;
                err = _database.UpdateUser(targetId, S("fullName"), S("email"), role, active, locked, manageServer);
                op = "USER_UPDATE";
                if (err == null)
                    body = string.Format("role={0}, active={1}, locked={2}", role, active, locked)
                         + (manageServer.HasValue ? ", manageServer=" + manageServer.Value : "");

                // Odhlášení po nečinnosti (když ho formulář posílá)
                if (err == null && data.ContainsKey("idleLogout"))
                {
                    bool idleLogout = B("idleLogout", false);
                    int idleMinutes;
                    // An integer parse is tried first, then an invariant float rounded to the
                    // nearest integer, and then 15. The value goes to SetUserIdleLogout as parsed.
                    if (!int.TryParse(S("idleMinutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out idleMinutes))
                    {
                        double d;
                        idleMinutes = double.TryParse(S("idleMinutes"), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)Math.Round(d) : 15;
                    }
                    // Here an idle-setting error becomes err, which fails the whole request after
                    // the user update has already been made.
                    err = _database.SetUserIdleLogout(targetId, idleLogout, idleMinutes);
                    if (err == null)
                        body += string.Format(CultureInfo.InvariantCulture, ", idleLogout={0}, idleMinutes={1}", idleLogout, idleMinutes);
                }
                // The approver flag is applied only when the request sends it and
                // GmpStore.SchemaOk is true, and it is then added to the audit detail.
                if (err == null && data.ContainsKey("gmpApprover") && DormeLor.Data.GmpStore.SchemaOk)
                {
                    bool gmpApprover = B("gmpApprover", false);
                    DormeLor.Data.GmpStore.SetApprover(_database, targetId, gmpApprover);
                    body += ", gmpApprover=" + gmpApprover;
                }
            }

            // For DELETE, body holds the retire or delete text; for PUT, it holds the changed
            // fields with an "Updated: " prefix.
            _database.AddAuditTrail(userCtx.UserId, err == null ? op : op + "_FAILED", "User", leftName,
                err ?? (method == "DELETE" ? body : "Updated: " + body), null, null, userCtx.ClientIp, err == null);

            // Only the database's specific not-found error text gives 404; every other error gives
            // 400.
            if (err != null) { deny(err == "Uživatel neexistuje." ? 404 : 400, err); return; }

            // Runs only after a successful update or delete, never on a refusal or an error.
            PushCleanupUser(targetId);
            ConsoleLogger.Ok(string.Format("[RestAPI] 👤 {0}: {1} {2}", userCtx.Username,
                method == "DELETE" ? "smazán uživatel" : "upraven uživatel", leftName));
            SendJson(resp, 200, "{\"success\":true}");
        }
        #endregion
    }
}
