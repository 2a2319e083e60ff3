/*
 * Enforces GMP rules on changing API requests, lets users and approvers work with pending changes,
 * signatures and reviews, and manages the GMP settings. GmpGate runs ahead of a change handler. It
 * may demand a reason and an electronic signature, and under dual approval it stores the whole
 * request as a pending item instead of letting it run. GmpDecide later approves, rejects or
 * withdraws that item, and an approval re-runs the stored request through GmpReplay and
 * HandleRequest under the author's identity. The shared replay fields `_replaying`, `_replayUser`
 * and `_scope` and the GmpStore context hold per-request state: the context is set around
 * audit-trail writes and the replay, and cleared afterwards. HandleGmpApi routes the GMP endpoints
 * and applies the admin, QA and author permission tiers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers.Gateway;


namespace DormeLor.Api
{
	public partial class RestApiServer : IDisposable
	{
        /// <summary>
        /// Returns true when the caller may go on and run the change. Returns false when this
        /// method has already written the response (428, 400 or 202), and the caller must then
        /// stop. A null category means the path and method are not governed by GMP, so the request
        /// passes.
        /// </summary>
        private bool GmpGate(ApiRequest req, ApiResponse resp, string path, string method, UserContext u, bool visu)
        {
            // A replayed request was already signed and approved when it was stored, so it is not
            // gated a second time. A request with no user context also passes.
            if (_replaying || u == null)
                return true;

            // A null result means GMP is not in force, and then every request passes.
            GmpStore.Settings settings = GmpActive();
            if (settings == null)
                return true;

            string category = GmpCategory(path, method);
            if (category == null)
                return true;

            // Acknowledgements never need a reason. The signature flag is picked per category, and
            // any category not listed falls through to SignAck.
            bool needReason = settings.Reason && category != "ack";
            bool needSignature = category == "config" ? settings.SignConfig
                : category == "limits" ? settings.SignLimits
                : category == "users" ? settings.SignUsers
                : category == "write" ? settings.SignWrite
                : settings.SignAck;
            // Example: category "limits" with Dual on forces a signature even when SignLimits is
            // off, because the second person's approval is tied to a signed request.
            bool dual = settings.Dual && (category == "limits" || category == "users");
            if (dual)
                needSignature = true;
            // GMP is active but this category needs neither a reason nor a signature, so the
            // request passes unchanged.
            if (!needReason && !needSignature)
                return true;

            string reason = GmpHeader(req, "X-Gmp-Reason");
            bool hasPassword = !string.IsNullOrEmpty(req.Headers["X-Gmp-Password"]);
            // Only the presence of the password header is checked here; GmpSign verifies the
            // password itself. The 428 body gives the client the category, the allowed reasons and
            // the signature meanings, so it can prompt the user and retry.
            if ((needReason && reason == null) || (needSignature && !hasPassword))
            {
                GwSend(resp, 428, new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "GmpRequired" },
                    { "category", category },
                    { "categoryText", GmpCategoryText(category) },
                    { "needReason", needReason },
                    { "needSignature", needSignature },
                    { "dual", dual },
                    { "reasons", settings.Reasons },
                    { "meanings", GmpStore.Meanings },
                    { "operation", GetOperationName(path, method) },
                    { "message", needSignature
                        ? "Tato změna vyžaduje důvod změny a elektronický podpis (GMP)."
                        : "Tato změna vyžaduje důvod změny (GMP)." }
                });
                return false;
            }

            // Reasons longer than 500 characters are refused before anything is signed or stored.
            if (reason != null && reason.Length > 500)
            {
                GwError(resp, 400, "Důvod změny může mít nejvýš 500 znaků.");
                return false;
            }

            // The body is decoded with the request's own encoding so that it can be hashed for the
            // signature and, under dual approval, stored as text for the replay.
            byte[] bodyBytes = req.BufferBody();
            string body = req.ContentEncoding.GetString(bodyBytes);
            string query = req.Url.Query;
            string operation = GetOperationName(path, method);
            long signatureId = 0L;
            // If the client sends no meaning, the signature meaning defaults to "performed".
            string meaning = GmpHeader(req, "X-Gmp-Meaning") ?? "performed";

            if (needSignature)
            {
                // The content hash covers method, path, query and body, so the signature is bound
                // to this exact request. A null result means GmpSign has already written an error
                // response.
                GmpStore.Signature signature = GmpSign(req, resp, u, meaning, operation, req.Url.AbsolutePath, reason,
                    GmpContentHash(method, req.Url.AbsolutePath, query, body));
                if (signature == null)
                    return false;
                signatureId = signature.Id;
            }

            // Under dual approval the change is not applied now. The request is stored with its
            // signature id, an audit entry is written, and the client gets 202 with the pending
            // id.
            if (dual)
            {
                long pendingId = GmpStore.AddPending(_database, new GmpStore.Pending
                {
                    UserId = u.UserId,
                    Username = u.Username,
                    Method = method,
                    Path = req.Url.AbsolutePath,
                    Query = query,
                    Body = body,
                    Visu = visu,
                    Category = category,
                    Summary = operation,
                    Reason = reason,
                    SignatureId = signatureId
                });

                // The reason and signature id are set as context only around this audit write. The
                // finally block clears the context even if the write throws.
                GmpStore.SetContext(reason, signatureId);
                try
                {
                    _database.AddAuditTrail(u.UserId, "GMP_PENDING", "GmpPending",
                        pendingId.ToString(CultureInfo.InvariantCulture),
                        "Změna čeká na schválení (" + GmpCategoryText(category) + "): " + operation,
                        null, Cut(body, 4000), u.ClientIp, true, null);
                }
                finally
                {
                    GmpStore.ClearContext();
                }

                // Only the first 4000 characters of the body go into the audit entry; the pending
                // record above keeps the full body for the replay.
                ConsoleLogger.Info(string.Format("[GMP] {0}: změna č. {1} čeká na schválení – {2}", u.Username, pendingId, operation));
                GwSend(resp, 202, new Dictionary<string, object>
                {
                    { "success", true },
                    { "pending", true },
                    { "id", pendingId },
                    { "message", string.Format(CultureInfo.InvariantCulture, "Změna čeká na schválení druhou osobou (QA) – žádost č. {0}.", pendingId) }
                });
                // Returning false stops the caller's handler. The stored change runs later,
                // through GmpReplay, once a QA user approves it.
                return false;
            }

            // The context is not cleared here, so the reason and signature id stay in effect for
            // the handler that runs after this method returns true.
            GmpStore.SetContext(reason, signatureId);
            // A signature audit entry is written only when a signature was actually made.
            if (signatureId > 0L)
            {
                _database.AddAuditTrail(u.UserId, "GMP_SIGNATURE", "GmpSignature",
                    signatureId.ToString(CultureInfo.InvariantCulture),
                    "Elektronický podpis (" + meaning + "): " + operation,
                    null, null, u.ClientIp, true, null);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds a user context for the author of a pending change from the current user list.
        /// Returns null when the user is not found, is inactive or is locked, and that null makes
        /// the approval fail with 409.
        /// </summary>
        private UserContext GmpAuthorContext(int userId)
        {
            foreach (Dictionary<string, object> user in _database.GetUsers())
            {
                if (Convert.ToInt32(user["id"]) != userId)
                    continue;

                if (!(bool)user["active"] || (bool)user["locked"])
                    return null;

                // The client address is replaced by a fixed label, so audit entries made during
                // the replay show the change came from an approval rather than from a network
                // client.
                return new UserContext
                {
                    UserId = userId,
                    Username = (string)user["username"],
                    RoleName = (string)user["roleName"],
                    ClientIp = "GMP (schváleno)",
                    MustChangePassword = false,
                    ManageServer = (bool)user["manageServer"]
                };
            }
            return null;
        }

        /// <summary>
        /// Re-runs a stored request through the normal request pipeline, using an in-memory
        /// HttpContext and the author's identity. Returns the resulting status code and response
        /// body text.
        /// </summary>
        private KeyValuePair<int, string> GmpReplay(GmpStore.Pending p)
        {
            UserContext author = GmpAuthorContext(p.UserId);
            if (author == null)
                return new KeyValuePair<int, string>(409, "{\"message\":\"Autor změny už nemá aktivní účet – změnu nelze provést.\"}");

            DefaultHttpContext context = new DefaultHttpContext();
            context.Request.Method = p.Method;
            context.Request.Scheme = "https";
            context.Request.Host = new HostString("localhost");
            context.Request.Path = p.Path;
            // A stored query without a leading "?" gets one added, e.g. "a=1" becomes "?a=1".
            if (!string.IsNullOrEmpty(p.Query))
                context.Request.QueryString = new QueryString(p.Query.StartsWith("?") ? p.Query : "?" + p.Query);

            // The stored body text is re-encoded as UTF-8, matching the content type set below. A
            // null body becomes an empty body of length 0.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(p.Body ?? "");
            context.Request.Body = new MemoryStream(bodyBytes);
            context.Request.ContentLength = bodyBytes.Length;
            context.Request.ContentType = "application/json; charset=utf-8";
            // The synthetic request uses the loopback address because there is no real client
            // connection.
            context.Connection.RemoteIpAddress = IPAddress.Loopback;

            // The handler writes its response into this memory stream, so the reply can be read
            // back afterwards.
            MemoryStream responseBody = new MemoryStream();
            context.Response.Body = responseBody;

            // The replay flags and the tag scope are saved and restored in the finally block, so a
            // handler that throws cannot leave the server in replay mode or with the author's
            // scope.
            TagScope previousScope = _scope;
            bool previousReplaying = _replaying;
            UserContext previousUser = _replayUser;
            try
            {
                // With `_replaying` set, GmpGate lets the replayed request through, and
                // `_replayUser` supplies the author as the acting user. The context carries the
                // original reason and signature id into the replayed writes.
                _replaying = true;
                _replayUser = author;
                GmpStore.SetContext(p.Reason, p.SignatureId);
                HandleRequest(new ApiContext(context), p.Visu);
            }
            finally
            {
                _replaying = previousReplaying;
                _replayUser = previousUser;
                _scope = previousScope;
                GmpStore.ClearContext();
            }

            // A status of 0 is read as 200.
            int status = context.Response.StatusCode == 0 ? 200 : context.Response.StatusCode;
            return new KeyValuePair<int, string>(status, Encoding.UTF8.GetString(responseBody.ToArray()));
        }

        /// <summary>
        /// Matches the exact settings path, or any path under "/api/gmp/" compared ordinally, e.g.
        /// "/api/gmp/status".
        /// </summary>
        private bool IsGmpPath(string path)
        {
            return path == "/api/settings/gmp" || path.StartsWith("/api/gmp/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the settings view for clients, including whether a periodic review is due.
        /// Example: with ReviewDays 30 and the last review period ending 40 days ago, reviewDue is
        /// true. A missing or unparseable end date also makes the review due, while a disabled GMP
        /// mode or ReviewDays 0 leaves it false.
        /// </summary>
        private Dictionary<string, object> GmpSettingsDict(GmpStore.Settings s)
        {
            string lastReviewTo = GmpStore.LastReviewedTo(_database);
            bool reviewDue = false;
            if (s.Enabled && s.ReviewDays > 0)
            {
                DateTime lastTo;
                reviewDue = lastReviewTo == null
                    || !DateTime.TryParse(lastReviewTo, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastTo)
                    || DateTime.UtcNow - lastTo > TimeSpan.FromDays(s.ReviewDays);
            }

            return new Dictionary<string, object>
            {
                { "enabled", s.Enabled },
                { "reason", s.Reason },
                { "signConfig", s.SignConfig },
                { "signLimits", s.SignLimits },
                { "signUsers", s.SignUsers },
                { "signWrite", s.SignWrite },
                { "signAck", s.SignAck },
                { "dual", s.Dual },
                { "reviewDays", s.ReviewDays },
                { "reasons", s.Reasons },
                { "licensed", DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed("GMP") },
                { "schemaOk", GmpStore.SchemaOk },
                { "active", GmpActive() != null },
                { "lastReviewTo", lastReviewTo ?? "" },
                { "reviewDue", reviewDue },
                { "pending", GmpStore.CountPending(_database) },
                { "meanings", GmpStore.Meanings }
            };
        }

        /// <summary>
        /// The settings GET and the pending-request routes are open to any user who reaches this
        /// method, though non-approvers only see their own requests. Every route after the
        /// permission check needs admin or QA rights. Any exception becomes a 500 with its message,
        /// and the finally block clears the GMP context on every path.
        /// </summary>
        private void HandleGmpApi(ApiRequest req, ApiResponse resp, string path, string method, UserContext u, bool visu)
        {
            try
            {
                // Admin rights here need both the admin role and the ManageServer flag.
                bool admin = IsAdmin(u) && u.ManageServer;
                bool qa = GmpStore.IsApprover(_database, u.UserId);

                if (path == "/api/settings/gmp" && method == "GET")
                {
                    GwSend(resp, 200, GmpSettingsDict(GmpStore.Load(_database)));
                    return;
                }
                if (path == "/api/settings/gmp" && method == "PUT")
                {
                    GmpSaveSettings(req, resp, u, admin);
                    return;
                }
                if (path == "/api/gmp/status" && method == "GET")
                {
                    GmpStore.Settings settings = GmpStore.Load(_database);
                    Dictionary<string, object> status = GmpSettingsDict(settings);
                    status["approver"] = qa;
                    status["admin"] = admin;
                    GwSend(resp, 200, status);
                    return;
                }
                if (path == "/api/gmp/pending" && method == "GET")
                {
                    // The query parameter all=1 passes false as the second argument of
                    // ListPending, and 200 is passed as the limit. Users who are neither admin nor
                    // QA get only the items they authored.
                    bool all = req.QueryString["all"] == "1";
                    List<Dictionary<string, object>> items = GmpStore.ListPending(_database, !all, 200)
                        .Where(p => admin || qa || p.UserId == u.UserId)
                        .Select(p => GmpStore.PendingToDict(_database, p, true))
                        .ToList();
                    GwSend(resp, 200, new Dictionary<string, object> { { "items", items } });
                    return;
                }
                if (path.StartsWith("/api/gmp/pending/", StringComparison.Ordinal))
                {
                    // Example: "/api/gmp/pending/12/approve" splits into idText "12" and action
                    // "approve". Without a slash, the action stays empty.
                    string idText = path.Substring("/api/gmp/pending/".Length);
                    string action = "";
                    int slash = idText.IndexOf('/');
                    if (slash >= 0)
                    {
                        action = idText.Substring(slash + 1);
                        idText = idText.Substring(0, slash);
                    }

                    long pendingId;
                    if (!long.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out pendingId))
                    {
                        GwError(resp, 400, "Neplatné číslo žádosti.");
                        return;
                    }

                    GmpStore.Pending pending = GmpStore.GetPending(_database, pendingId);
                    // Another user's request gets the same 404 as a missing id when the caller is
                    // neither admin nor QA.
                    if (pending == null || (!(admin || qa) && pending.UserId != u.UserId))
                    {
                        GwError(resp, 404, "Žádost neexistuje.");
                        return;
                    }
                    if (action == "" && method == "GET")
                    {
                        GwSend(resp, 200, GmpStore.PendingToDict(_database, pending, true));
                        return;
                    }
                    // Both actions go to GmpDecide. It decides whether a reject by the author is a
                    // withdrawal, and whether the caller may approve at all.
                    if ((action == "approve" || action == "reject") && method == "POST")
                    {
                        GmpDecide(req, resp, u, qa, pending, action == "approve");
                        return;
                    }
                    GwError(resp, 404, "Not Found");
                    return;
                }

                // Every route below is for administrators and QA approvers only.
                if (!admin && !qa)
                {
                    GwError(resp, 403, "Jen pro správce nebo schvalovatele (QA).");
                    return;
                }

                if (path == "/api/gmp/verify" && method == "GET")
                {
                    GwSend(resp, 200, GmpStore.VerifyChain(_database));
                    return;
                }
                if (path == "/api/gmp/signatures" && method == "GET")
                {
                    int limit;
                    // A missing or unparseable limit defaults to 100.
                    if (!int.TryParse(req.QueryString["limit"], out limit))
                        limit = 100;
                    GwSend(resp, 200, new Dictionary<string, object> { { "items", GmpStore.RecentSignatures(_database, limit) } });
                    return;
                }
                if (path == "/api/gmp/review/draft" && method == "GET")
                {
                    GmpReviewDraft(req, resp);
                    return;
                }
                if (path == "/api/gmp/reviews" && method == "GET")
                {
                    List<Dictionary<string, object>> reviews = GmpStore.ListReviews(_database, 200)
                        .Select(r => GmpStore.ReviewToDict(_database, r))
                        .ToList();
                    GwSend(resp, 200, new Dictionary<string, object> { { "items", reviews } });
                    return;
                }
                if (path == "/api/gmp/reviews" && method == "POST")
                {
                    GmpSaveReview(req, resp, u, qa);
                    return;
                }
                if (path.StartsWith("/api/gmp/reviews/", StringComparison.Ordinal) && method == "GET")
                {
                    string idText = path.Substring("/api/gmp/reviews/".Length);
                    // Example: "7/pdf" becomes idText "7" with pdf set, so a review is served
                    // either as a dictionary or as a PDF.
                    bool pdf = idText.EndsWith("/pdf", StringComparison.Ordinal);
                    if (pdf)
                        idText = idText.Substring(0, idText.Length - 4);

                    long reviewId;
                    // An id that does not parse leaves the review null, which gives the same 404
                    // as an unknown id.
                    GmpStore.Review review = long.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out reviewId)
                        ? GmpStore.GetReview(_database, reviewId)
                        : null;
                    if (review == null)
                    {
                        GwError(resp, 404, "Přezkum neexistuje.");
                        return;
                    }

                    if (pdf)
                        GmpReviewPdf(req, resp, u, review);
                    else
                        GwSend(resp, 200, GmpStore.ReviewToDict(_database, review));
                    return;
                }

                GwError(resp, 404, "Not Found");
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[GMP] " + method + " " + path, ex);
                GwError(resp, 500, ex.Message);
            }
            finally
            {
                GmpStore.ClearContext();
            }
        }

        /// <summary>
        /// Saves GMP settings for admins only. Keys missing from the JSON keep their current
        /// values, so a client can send a partial update.
        /// </summary>
        private void GmpSaveSettings(ApiRequest req, ApiResponse resp, UserContext u, bool admin)
        {
            if (!admin)
            {
                GwError(resp, 403, "Režim GMP nastavuje jen správce.");
                return;
            }
            if (!GmpStore.SchemaOk)
            {
                GwError(resp, 500, "Databáze nemá schéma GMP – zkontrolujte log serveru.");
                return;
            }

            string body = ReadBody(req);
            Dictionary<string, object> json = GatewayJson.Object(body);
            if (json == null)
            {
                GwError(resp, 400, "Neplatný JSON.");
                return;
            }

            GmpStore.Settings current = GmpStore.Load(_database);
            GmpStore.Settings updated = new GmpStore.Settings
            {
                Enabled = GatewayJson.Bool(json, "enabled", current.Enabled),
                Reason = GatewayJson.Bool(json, "reason", current.Reason),
                SignConfig = GatewayJson.Bool(json, "signConfig", current.SignConfig),
                SignLimits = GatewayJson.Bool(json, "signLimits", current.SignLimits),
                SignUsers = GatewayJson.Bool(json, "signUsers", current.SignUsers),
                SignWrite = GatewayJson.Bool(json, "signWrite", current.SignWrite),
                SignAck = GatewayJson.Bool(json, "signAck", current.SignAck),
                Dual = GatewayJson.Bool(json, "dual", current.Dual),
                ReviewDays = GatewayJson.Int(json, "reviewDays", current.ReviewDays),
                Reasons = current.Reasons
            };

            object reasons;
            // The reasons list is replaced only when "reasons" is a non-string enumerable. Null
            // items are dropped and the rest are converted with ToString, e.g. ["A", null, 3]
            // becomes ["A", "3"].
            if (json.TryGetValue("reasons", out reasons) && reasons is IEnumerable && !(reasons is string))
            {
                updated.Reasons = new List<string>();
                foreach (object item in (IEnumerable)reasons)
                {
                    if (item != null)
                        updated.Reasons.Add(item.ToString());
                }
            }

            // The licence is checked only when GMP is being switched on, so a mode that is already
            // on can still be changed or switched off.
            if (updated.Enabled && !current.Enabled && !DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed("GMP"))
            {
                GwError(resp, 403, "Režim GMP není v licenci.");
                return;
            }
            // Dual approval is refused unless at least one user holds the approver right;
            // otherwise pending changes could never be approved.
            if (updated.Dual && GmpStore.Approvers(_database).Count == 0)
            {
                GwError(resp, 400, "Schválení druhou osobou potřebuje alespoň jednoho uživatele s právem „Smí schvalovat a přezkoumávat (QA)“.");
                return;
            }

            // A signature is required whenever GMP is on before or after the change, so switching
            // it off also needs one. Only when it stays off is no reason or signature asked for.
            bool needSignature = current.Enabled || updated.Enabled;
            string reason = GmpHeader(req, "X-Gmp-Reason");
            if (needSignature && (reason == null || string.IsNullOrEmpty(req.Headers["X-Gmp-Password"])))
            {
                GwSend(resp, 428, new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "GmpRequired" },
                    { "category", "config" },
                    { "categoryText", "Nastavení režimu GMP" },
                    { "needReason", true },
                    { "needSignature", true },
                    { "dual", false },
                    { "reasons", current.Reasons },
                    { "meanings", GmpStore.Meanings },
                    { "operation", "Nastavení režimu GMP" },
                    { "message", "Změna nastavení GMP vyžaduje důvod změny a elektronický podpis." }
                });
                return;
            }

            long signatureId = 0L;
            if (needSignature)
            {
                // Without a meaning header the meaning defaults to "approved". The hash uses a
                // fixed method and path with an empty query, plus the body.
                GmpStore.Signature signature = GmpSign(req, resp, u, GmpHeader(req, "X-Gmp-Meaning") ?? "approved",
                    "Nastavení režimu GMP", "gmp", reason, GmpContentHash("PUT", "/api/settings/gmp", "", body));
                if (signature == null)
                    return;
                signatureId = signature.Id;
            }

            // Flattens settings into JSON for the audit old and new values, with the reasons
            // joined by " | ".
            Func<GmpStore.Settings, string> snapshot = x => ToJson(new Dictionary<string, object>
            {
                { "enabled", x.Enabled },
                { "reason", x.Reason },
                { "signConfig", x.SignConfig },
                { "signLimits", x.SignLimits },
                { "signUsers", x.SignUsers },
                { "signWrite", x.SignWrite },
                { "signAck", x.SignAck },
                { "dual", x.Dual },
                { "reviewDays", x.ReviewDays },
                { "reasons", string.Join(" | ", x.Reasons) }
            });

            string oldValue = snapshot(current);
            GmpStore.Save(_database, updated);
            // The settings are reloaded after saving, so the audit entry and the response show
            // what the store actually holds.
            GmpStore.Settings saved = GmpStore.Load(_database);

            GmpStore.SetContext(reason, signatureId);
            // Example: if GMP was off and the saved settings are on, the text reads "Režim GMP
            // zapnut". If the flag is unchanged, a generic "changed" text is used.
            _database.AddAuditTrail(u.UserId, "GMP_SETTINGS", "Gmp", "gmp",
                saved.Enabled == current.Enabled ? "Nastavení režimu GMP změněno"
                    : saved.Enabled ? "Režim GMP zapnut" : "Režim GMP vypnut",
                oldValue, snapshot(saved), u.ClientIp, true, null);
            GmpStore.ClearContext();

            ConsoleLogger.Ok(string.Format("[GMP] {0}: nastavení GMP uloženo (zapnuto={1})", u.Username, saved.Enabled));
            GwSend(resp, 200, GmpSettingsDict(saved));
        }

        /// <summary>
        /// Decides a pending request. A reject by the author is a withdrawal, which needs neither
        /// QA rights, a note nor a signature. Approving needs QA rights and may not be done by the
        /// author. A reject by anyone else needs QA rights, a note and a signature.
        /// </summary>
        private void GmpDecide(ApiRequest req, ApiResponse resp, UserContext u, bool qa, GmpStore.Pending p, bool approve)
        {
            // The note comes from an optional JSON body. A missing or invalid body gives an empty
            // note.
            string note = (GatewayJson.Str(GatewayJson.Object(ReadBody(req)) ?? new Dictionary<string, object>(), "note") ?? "").Trim();
            if (note.Length > 1000)
            {
                GwError(resp, 400, "Poznámka může mít nejvýš 1000 znaků.");
                return;
            }
            // This early status check avoids asking for a signature on a request that is already
            // decided. The status is checked again inside the lock.
            if (p.Status != "pending")
            {
                GwError(resp, 409, "Žádost už je vyřízená.");
                return;
            }

            bool withdraw = !approve && p.UserId == u.UserId;
            if (!withdraw && !qa)
            {
                GwError(resp, 403, "Schvalovat a zamítat smí jen uživatel s právem „Smí schvalovat a přezkoumávat (QA)“.");
                return;
            }
            if (approve && p.UserId == u.UserId)
            {
                GwError(resp, 403, "Vlastní změnu nemůže schválit tentýž uživatel (oddělení povinností).");
                return;
            }
            if (!approve && !withdraw && note.Length == 0)
            {
                GwError(resp, 400, "Při zamítnutí uveďte důvod.");
                return;
            }
            // Only the presence of the password header is checked before the 428 reply; GmpSign
            // checks the password itself.
            if (!withdraw && string.IsNullOrEmpty(req.Headers["X-Gmp-Password"]))
            {
                GwSend(resp, 428, new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "GmpRequired" },
                    { "category", p.Category ?? "" },
                    { "categoryText", approve ? "Schválení změny" : "Zamítnutí změny" },
                    { "needReason", false },
                    { "needSignature", true },
                    { "dual", false },
                    { "reasons", new List<string>() },
                    { "meanings", GmpStore.Meanings },
                    { "operation", p.Summary ?? "" },
                    { "message", approve ? "Schválení vyžaduje elektronický podpis." : "Zamítnutí vyžaduje elektronický podpis." }
                });
                return;
            }

            // The lock lets only one decision proceed at a time. The status is re-read from the
            // store, so two concurrent approvals cannot both replay the same change.
            lock (_gmpDecideLock)
            {
                GmpStore.Pending current = GmpStore.GetPending(_database, p.Id);
                if (current == null || current.Status != "pending")
                {
                    GwError(resp, 409, "Žádost už je vyřízená.");
                    return;
                }

                long signatureId = 0L;
                if (!withdraw)
                {
                    // The hash is built from the stored method, path, query and body, so the
                    // approver's signature covers the same content the author signed.
                    GmpStore.Signature signature = GmpSign(req, resp, u, approve ? "approved" : "reviewed",
                        (approve ? "Schválení: " : "Zamítnutí: ") + p.Summary, "GmpPending " + p.Id.ToString(),
                        note.Length > 0 ? note : null, GmpContentHash(p.Method, p.Path, p.Query, p.Body));
                    if (signature == null)
                        return;
                    signatureId = signature.Id;
                }

                string entityId = p.Id.ToString(CultureInfo.InvariantCulture);
                if (!approve)
                {
                    // A rejection or withdrawal only records the decision and an audit entry.
                    // Nothing is replayed.
                    GmpStore.DecidePending(_database, p.Id, withdraw ? "withdrawn" : "rejected", u.UserId, u.Username, signatureId, note, null, null);
                    GmpStore.SetContext(note.Length > 0 ? note : null, signatureId);
                    _database.AddAuditTrail(u.UserId, withdraw ? "GMP_WITHDRAWN" : "GMP_REJECTED", "GmpPending", entityId,
                        (withdraw ? "Žádost stažena autorem: " : "Změna zamítnuta: ") + p.Summary + " (autor " + p.Username + ")",
                        null, null, u.ClientIp, true, null);
                    GmpStore.ClearContext();
                    GwSend(resp, 200, GmpStore.PendingToDict(_database, GmpStore.GetPending(_database, p.Id), true));
                    return;
                }

                // The freshly read record is replayed. Any 2xx status counts as success, and the
                // stored reply is cut to 4000 characters.
                KeyValuePair<int, string> result = GmpReplay(current);
                bool ok = result.Key >= 200 && result.Key < 300;
                GmpStore.DecidePending(_database, p.Id, ok ? "approved" : "failed", u.UserId, u.Username, signatureId, note, result.Key, Cut(result.Value, 4000));

                GmpStore.SetContext(note.Length > 0 ? note : null, signatureId);
                // The audit entry's success flag follows the replay result, so an approved change
                // that failed to run is logged as unsuccessful.
                _database.AddAuditTrail(u.UserId, ok ? "GMP_APPROVED" : "GMP_APPROVE_FAILED", "GmpPending", entityId,
                    string.Format(CultureInfo.InvariantCulture, "{0}: {1} (autor {2}) → HTTP {3}",
                        ok ? "Schváleno a provedeno" : "Schváleno, ale provedení selhalo", p.Summary, p.Username, result.Key),
                    null, Cut(result.Value, MaxAlarmCommentLength), u.ClientIp, ok, null);
                GmpStore.ClearContext();

                ConsoleLogger.Info(string.Format("[GMP] {0}: žádost č. {1} schválena → HTTP {2}", u.Username, p.Id, result.Key));

                Dictionary<string, object> response = GmpStore.PendingToDict(_database, GmpStore.GetPending(_database, p.Id), true);
                response["success"] = ok;
                // For the failure message, "message" is preferred over "error" in the JSON reply.
                // If the reply does not parse or has neither field, the text falls back to "HTTP "
                // plus the status code.
                if (!ok)
                {
                    string error = null;
                    try
                    {
                        Dictionary<string, object> replyJson = GatewayJson.Object(result.Value);
                        error = replyJson != null
                            ? (GatewayJson.Str(replyJson, "message") ?? GatewayJson.Str(replyJson, "error"))
                            : null;
                    }
                    catch
                    {
                    }
                    response["message"] = "Změnu se nepodařilo provést: " + (error ?? "HTTP " + result.Key.ToString());
                }
                // A failed replay is answered with 409, even though the decision itself has been
                // recorded as "failed".
                GwSend(resp, ok ? 200 : 409, response);
            }
        }

        /// <summary>
        /// Formats the value as given, with invariant digits and no time-zone conversion.
        /// </summary>
        private static string UtcText(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works out the review period as text. "to" defaults to now, and "from" defaults to one
        /// second after the last reviewed end, so consecutive periods do not overlap. Example: a
        /// last review ending 10:00:00 makes the next period start 10:00:01. With no earlier
        /// review, "from" goes back ReviewDays days, or 30 days when ReviewDays is not positive.
        /// </summary>
        private bool GmpPeriod(ApiRequest req, out string from, out string to)
        {
            DateTime? fromParam = ParseUtc(req.QueryString["from"]);
            DateTime? toParam = ParseUtc(req.QueryString["to"]);
            GmpStore.Settings settings = GmpStore.Load(_database);

            DateTime end = toParam ?? DateTime.UtcNow;
            DateTime start;
            if (fromParam.HasValue)
            {
                start = fromParam.Value;
            }
            else
            {
                DateTime lastTo;
                string lastReviewTo = GmpStore.LastReviewedTo(_database);
                start = lastReviewTo != null
                    && DateTime.TryParse(lastReviewTo, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastTo)
                    ? lastTo.AddSeconds(1d)
                    : end.AddDays(-Math.Max(1, settings.ReviewDays > 0 ? settings.ReviewDays : 30));
            }

            from = UtcText(start);
            to = UtcText(end);
            // Returns false when the start lies after the end, e.g. for a "from" parameter later
            // than "to".
            return start <= end;
        }
	}
}
