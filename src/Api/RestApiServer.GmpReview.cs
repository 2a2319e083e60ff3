/*
 * Serves two groups of endpoints: GMP review of the audit trail, and iOS push notifications. Audit
 * review has three steps. GmpReviewDraft shows the auditor a summary of a period. GmpSaveReview
 * recomputes the period digest and chain check, asks for an electronic signature through a 428
 * reply, then stores the review and writes a GMP_REVIEW audit entry. GmpReviewPdf turns a stored
 * review into a PDF protocol. The push handlers register and remove device tokens tied to the
 * logged-in user and edit the APNs settings. Setting changes are validated, saved and audited,
 * then returned in the same form as the GET handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Output.Push;

namespace DormeLor.Api
{
	// GMP: přezkum audit trailu. Auditor zvolí období, systém posoudí rozsah, kontinuitu
	// i rozpis akcí; auditor uvede závěr (bez nálezu / s odchylkami, poznámky k odchylkám)
	// a potvrdí ho elektronickým podpisem – přibude kontrolní záznam GMP_REVIEW.
	// Hotový přezkum lze vytisknout jako PDF s otiskem obsahu.
	public partial class RestApiServer
	{
		// Co má systém před přezkumem ukázat auditorovi: rozsah, kontinuitu, akce.
		void GmpReviewDraft(ApiRequest req, ApiResponse resp)
		{
			// GmpPeriod fills the from/to strings. When it returns false, the error sent says the
			// start comes after the end.
			if (!GmpPeriod(req, out var from, out var to)) { GwError(resp, 400, "Začátek období je po jeho konci."); return; }
			var rows = _database.QueryAudit(null, null, false, from, to, 0L, 5001, 5001);
			// When more than 5000 rows come back, the last one is dropped and truncated is set, so
			// items never exceeds 5000.
			bool truncated = rows.Count > 5000;
			if (truncated) rows.RemoveAt(rows.Count - 1);
			// entries, firstId and lastId come from the digest over the whole period, not from the
			// rows kept. With truncation, count can exceed the number of items, while failed,
			// signed and gmpEvents below count only the kept rows.
			string hash = GmpStore.PeriodDigest(_database, from, to, out int entries, out long firstId, out long lastId);
			// The casts assume every row has a bool "success" and a string "event".
			int failed = rows.Count(r => !(bool)r["success"]);
			int signed = rows.Count(r => r.ContainsKey("signature"));
			int gmpEvents = rows.Count(r => ((string)r["event"]).StartsWith("GMP_", StringComparison.Ordinal));
			GwSend(resp, 200, new Dictionary<string, object?>
			{
				["from"] = from, ["to"] = to, ["count"] = entries, ["firstId"] = firstId, ["lastId"] = lastId,
				["failed"] = failed, ["signed"] = signed, ["gmpEvents"] = gmpEvents, ["truncated"] = truncated,
				// otisk obsahu období – tentýž se při podpisu přezkumu zapíše
				["contentHash"] = hash,
				["chain"] = GmpStore.VerifyChain(_database),
				["items"] = rows
			});
		}

		// Podepsání přezkumu: závěr + volba odchylek. Při výsledku „s odchylkami“
		// musí být označen aspoň jeden záznam.
		void GmpSaveReview(ApiRequest req, ApiResponse resp, UserContext u, bool qa)
		{
			// qa is checked before the body is read, so a user without the QA right gets 403
			// whatever the request contains.
			if (!qa) { GwError(resp, 403, "Přezkum audit trailu podepisuje jen uživatel s právem „Smí schvalovat a přezkoumávat (QA)“."); return; }
			var body = GatewayJson.Object(ReadBody(req));
			if (body == null) { GwError(resp, 400, "Neplatný JSON."); return; }
			var fromD = ParseUtc(GatewayJson.Str(body, "from"));
			var toD = ParseUtc(GatewayJson.Str(body, "to"));
			// A missing, unparsable or reversed period is rejected. Equal start and end times
			// pass.
			if (!fromD.HasValue || !toD.HasValue || fromD.Value > toD.Value) { GwError(resp, 400, "Zadejte platné období přezkumu (od – do)."); return; }
			// The end may lie up to five minutes after the server's current UTC time.
			if (toD.Value > DateTime.UtcNow.AddMinutes(5)) { GwError(resp, 400, "Konec období nesmí být v budoucnosti."); return; }
			var result = (GatewayJson.Str(body, "result") ?? "").Trim();
			if (result != "ok" && result != "deviations") { GwError(resp, 400, "Výsledek přezkumu: ok nebo deviations."); return; }
			var conclusion = (GatewayJson.Str(body, "conclusion") ?? "").Trim();
			if (conclusion.Length == 0) { GwError(resp, 400, "Napište závěr přezkumu."); return; }
			if (conclusion.Length > 4000) { GwError(resp, 400, "Závěr může mít nejvýš 4000 znaků."); return; }
			var devs = new List<KeyValuePair<long, string>>();
			// A string is excluded because it is itself enumerable and would otherwise be walked
			// character by character.
			if (body.TryGetValue("deviations", out var dv) && dv is System.Collections.IEnumerable list && dv is not string)
				foreach (object? item in list)
				{
					// Items that are not JSON objects are skipped without an error.
					if (!(item is Dictionary<string, object?> dv2)) continue;
					// The number is truncated to long, so 12.7 becomes 12. Ids of zero or below
					// are ignored, and each note is trimmed and cut to 1000 characters.
					long auditId = (long)GatewayJson.Dbl(dv2, "auditId");
					if (auditId > 0) devs.Add(new KeyValuePair<long, string>(auditId, Cut((GatewayJson.Str(dv2, "note") ?? "").Trim(), 1000)));
					// The count is checked after adding, so the list holds at most 500 deviations.
					if (devs.Count >= 500) break;
				}
			// Deviations are required only for the "deviations" result. With "ok", any deviations
			// sent are still stored.
			if (result == "deviations" && devs.Count == 0) { GwError(resp, 400, "Označte záznamy s odchylkou, nebo zvolte výsledek „bez nálezu“."); return; }
			// otisk a kontinuita se počítají znovu – podepisuje se obsah období v tuto chvíli
			string from = UtcText(fromD.Value), to = UtcText(toD.Value);
			// The digest and chain are recomputed here rather than reused from the draft. If
			// entries changed since the draft, the signed hash differs from the one the auditor
			// saw.
			string hash = GmpStore.PeriodDigest(_database, from, to, out int entries, out long firstId, out long lastId);
			var chain = GmpStore.VerifyChain(_database);
			// Without a password header nothing is stored. The 428 reply tells the client to
			// collect a signature and send the request again.
			if (string.IsNullOrEmpty(req.Headers["X-Gmp-Password"]))
			{
				// bez hesla se klient vyzve k elektronickému podpisu
				GwSend(resp, 428, new Dictionary<string, object?>
				{
					["success"] = false, ["error"] = "GmpRequired", ["category"] = "review",
					["categoryText"] = "Přezkum audit trailu", ["needReason"] = false, ["needSignature"] = true,
					["dual"] = false, ["reasons"] = new List<string>(), ["meanings"] = GmpStore.Meanings,
					["operation"] = "Přezkum audit trailu " + from + " – " + to,
					["message"] = "Přezkum se potvrzuje elektronickým podpisem."
				});
				return;
			}
			// The signature covers meaning "reviewed", the period, the audit id range
			// firstId–lastId, the conclusion and the content hash. A null result means GmpSign has
			// already written the response.
			var sig = GmpSign(req, resp, u, "reviewed", "Přezkum audit trailu " + from + " – " + to, "AuditTrail " + firstId + "–" + lastId, conclusion, hash);
			if (sig == null) return;
			// ChainOk is read from the "ok" entry of the chain result, which must be a bool.
			var rv = new GmpStore.Review
			{
				From = from, To = to, UserId = u.UserId, Username = sig.Username, FullName = sig.FullName,
				SignatureId = sig.Id, Result = result, Conclusion = conclusion, Entries = entries,
				FirstId = firstId, LastId = lastId, ChainOk = (bool)chain["ok"], ContentHash = hash, Deviations = devs
			};
			// The review is stored before the audit entry because its new id is the entity id of
			// that entry.
			long rid = GmpStore.AddReview(_database, rv);
			// kontrolní záznam přezkumu nese odkaz na podpis
			GmpStore.SetContext(null, sig.Id);
			// The message reads, for example, "Přezkum audit trailu A – B: bez nálezu (120
			// záznamů, odchylek 0, řetěz OK)". The conclusion, cut to MaxAlarmCommentLength, goes
			// in as the new value.
			_database.AddAuditTrail(u.UserId, "GMP_REVIEW", "GmpReview", rid.ToString(CultureInfo.InvariantCulture),
				string.Format(CultureInfo.InvariantCulture, "Přezkum audit trailu {0} – {1}: {2} ({3} záznamů, odchylek {4}, řetěz {5})",
					from, to, result == "ok" ? "bez nálezu" : "s odchylkami", entries, devs.Count, rv.ChainOk ? "OK" : "PORUŠEN"),
				null, Cut(conclusion, MaxAlarmCommentLength), u.ClientIp);
			// Clearing the context right after the entry keeps this signature id off later audit
			// entries.
			GmpStore.ClearContext();
			// The review is reloaded from the database, so the response shows the stored form, not
			// the in-memory object.
			GwSend(resp, 200, GmpStore.ReviewToDict(_database, GmpStore.GetReview(_database, rid)));
		}

		// Protokol přezkumu jako PDF – závěr, podpis a otisk se berou z uloženého přezkumu.
		void GmpReviewPdf(ApiRequest req, ApiResponse resp, UserContext u, GmpStore.Review rv)
		{
			// The language defaults to cs, and any value other than en or de also becomes cs.
			string lang = (req.QueryString["lang"] ?? "cs").ToLowerInvariant();
			if (lang != "en" && lang != "de") lang = "cs";
			// celé období přezkumu; příliš velké období se odmítne
			var rows = _database.QueryAudit(null, null, false, rv.From, rv.To, 0L, AuditDocumentMaxRows + 1, AuditDocumentMaxRows + 1);
			// One row more than AuditDocumentMaxRows is requested, so an extra row shows the
			// period is too large and the request ends with 413 instead of a partial protocol.
			if (rows.Count > AuditDocumentMaxRows) { GwError(resp, 413, "Období přezkumu má příliš mnoho záznamů pro jeden výpis."); return; }
			// Deviation notes are keyed by audit id so the report can attach each note to its row.
			var devMap = rv.Deviations.ToDictionary(x => x.Key, x => x.Value);
			// QueryAudit vrací od nejnovějších – do výpisu podle data vzestupně
			var recs = new List<Reports.AuditReport.Row>(rows.Count);
			// Each row is converted through AuditRow while the loop walks the list from its end.
			for (int i = rows.Count - 1; i >= 0; i--) recs.Add(AuditRow(rows[i]));
			// If the signature record is missing, the reviewer name, user and time fall back to
			// the values stored on the review, and the signature hash is empty.
			var sig = GmpStore.GetSignature(_database, rv.SignatureId);
			string printer = u.Username;
			// The printer's name is the full name of the matching user when one is set; otherwise
			// it stays the username.
			foreach (var user in _database.GetUsers())
				if (Convert.ToInt32(user["id"]) == u.UserId && !string.IsNullOrWhiteSpace((string?)user["fullName"])) printer = (string)user["fullName"]!;
			var meta = new Reports.AuditReport.Meta
			{
				Lang = lang, PrintedByUser = u.Username, PrintedByName = printer, PrintedByRole = u.RoleName,
				ServerName = Environment.MachineName, ProductName = "INDUSTRY", Version = Branding.Version,
				FilterText = rv.From + " – " + rv.To + " UTC", PrintedAt = DateTimeOffset.Now,
				Review = new Reports.AuditReport.ReviewInfo
				{
					Id = rv.Id, Result = rv.Result, Conclusion = rv.Conclusion, ChainOk = rv.ChainOk, ContentHash = rv.ContentHash,
					ReviewerName = sig != null ? sig.FullName : rv.FullName, ReviewerUser = sig != null ? sig.Username : rv.Username,
					SignedAtUtc = sig != null ? sig.SignedAt : rv.CreatedAt, SignatureId = rv.SignatureId,
					SignatureHash = sig != null ? sig.Hash : "", Deviations = devMap
				}
			};
			// Build returns the document id and a hash. The hash is recorded as the new value of
			// the GMP_REVIEW_PDF audit entry and sent in X-Document-Sha256, so a printed copy can
			// be matched to its log entry.
			byte[] pdf = Reports.AuditReport.Build(recs, meta, out string docId, out string hash);
			_database.AddAuditTrail(u.UserId, "GMP_REVIEW_PDF", "GmpReview", rv.Id.ToString(CultureInfo.InvariantCulture), "Protokol přezkumu vytištěn: " + docId, null, hash, u.ClientIp);
			resp.StatusCode = 200;
			resp.ContentType = "application/pdf";
			// The document id also serves as the download file name.
			resp.AddHeader("Content-Disposition", "attachment; filename=\"" + docId + ".pdf\"");
			resp.AddHeader("X-Document-Id", docId);
			resp.AddHeader("X-Document-Sha256", hash);
			resp.ContentLength64 = pdf.Length;
			resp.OutputStream.Write(pdf, 0, pdf.Length);
		}

		/// <summary>
		/// Maps one audit-row dictionary to a report row. The null-forgiving casts assume every
		/// listed key is present. Reason is optional. A signature becomes "name (username),
		/// meaning, time UTC", with the username used as name when the full name is empty.
		/// </summary>
		static Reports.AuditReport.Row AuditRow(Dictionary<string, object?> d)
		{
			var row = new Reports.AuditReport.Row
			{
				Id = Convert.ToInt64(d["id"]), TimestampUtc = (string)d["timestamp"]!, User = (string)d["username"]!,
				Event = (string)d["event"]!, EntityType = (string)d["entityType"]!, Entity = (string)d["entity"]!,
				Message = (string)d["message"]!, OldValue = (string)d["oldValue"]!, NewValue = (string)d["newValue"]!,
				ClientIp = (string)d["clientIp"]!, Success = (bool)d["success"]!
			};
			if (d.TryGetValue("reason", out var reason)) row.Reason = reason as string;
			if (d.TryGetValue("signature", out var s) && s is Dictionary<string, object?> sig)
				row.Signature = string.Format(CultureInfo.InvariantCulture, "{0} ({1}), {2}, {3} UTC",
					string.IsNullOrEmpty((string?)sig["fullName"]) ? sig["username"] : sig["fullName"], sig["username"], sig["meaning"], sig["signedAt"]);
			return row;
		}

		/// <summary>
		/// Always answers 400 with error "BadRequest" and the given message.
		/// </summary>
		void PushBad(ApiResponse resp, string msg) =>
			SendJson(resp, 400, ToJson(new Dictionary<string, object?> { ["error"] = "BadRequest", ["message"] = msg }));

		/// <summary>
		/// Returns null for a null dictionary, a missing key or a null value; anything else becomes
		/// its ToString, so numbers arrive as text.
		/// </summary>
		static string? Str(Dictionary<string, object?>? d, string k) =>
			d != null && d.TryGetValue(k, out object? v) && v != null ? v.ToString() : null;

		// Registrace tokenu zařízení iOS; token patří přihlášenému uživateli.
		void HandlePushRegister(ApiResponse resp, string body, UserContext u)
		{
			// Registration stops early when VisuLicensed returns false.
			if (!VisuLicensed(resp)) return;
			var req = FromJson<Dictionary<string, object?>>(body);
			if (req == null) { PushBad(resp, "Neplatný JSON."); return; }
			string platform = (Str(req, "platform") ?? "").Trim().ToLowerInvariant();
			string token = (Str(req, "token") ?? "").Trim();
			string env = (Str(req, "environment") ?? "").Trim().ToLowerInvariant();
			string bundle = (Str(req, "bundleId") ?? "").Trim();
			string server = (Str(req, "server") ?? "").Trim();
			string language = (Str(req, "language") ?? "").Trim().ToLowerInvariant();
			string version = (Str(req, "appVersion") ?? "").Trim();
			// Only "ios" is accepted, compared after trimming and lowercasing.
			if (platform != "ios") { PushBad(resp, "platform musí být \"ios\"."); return; }
			if (!PushTokenRx.IsMatch(token)) { PushBad(resp, "token musí být hex (malá písmena), 64–200 znaků."); return; }
			if (env != "development" && env != "production")
			{ PushBad(resp, "environment musí být development nebo production."); return; }
			if (server.Length > 255) { PushBad(resp, "server je delší než 255 znaků."); return; }
			if (bundle.Length > 200 || version.Length > 40) { PushBad(resp, "bundleId / appVersion je příliš dlouhé."); return; }
			// An unknown language is not rejected; it falls back to en.
			if (language != "cs" && language != "en" && language != "de") language = "en";
			// An empty bundle id is stored as null. The server value may be empty.
			PushStore.RegisterPushDevice(_database, u.UserId, token, env, bundle.Length > 0 ? bundle : null, server, language, version);
			Drivers.Output.Push.PushService.Attach(_database);
			// Only the first eight characters of the token go to the log.
			ConsoleLogger.Info(string.Format(CultureInfo.InvariantCulture, "[Push] Registrováno zařízení {0}… ({1}, {2}, app {3})", token[..8], u.Username, env, version));
			SendJson(resp, 200, "{\"ok\":true}");
		}

		void HandlePushUnregister(ApiResponse resp, string body, UserContext u)
		{
			// A null or invalid body gives an empty token, which then fails the pattern check
			// below.
			var req = FromJson<Dictionary<string, object?>>(body);
			string token = (Str(req, "token") ?? "").Trim();
			if (!PushTokenRx.IsMatch(token)) { PushBad(resp, "Neplatný token."); return; }
			// Deletion is limited to the caller's own user id. A token that is not found still
			// returns 200, with removed false.
			bool removed = PushStore.DeletePushToken(_database, token, u.UserId);
			SendJson(resp, 200, ToJson(new Dictionary<string, object?> { ["ok"] = true, ["removed"] = removed }));
		}

		// Nastavení APNs. Klíč .p8 se v databázi ukládá šifrovaný přes ServerSecret
		// a nikdy se nevrací.
		void HandleGetPushSettings(ApiResponse resp)
		{
			var s = PushStore.LoadPushSettings(_database);
			var last = Drivers.Output.Push.PushService.Last;
			// Each device is shown with its token prefix, role name normalized, and registration
			// and last-use times.
			var devices = new List<object?>();
			foreach (var d in PushStore.GetPushDevices(_database))
				devices.Add(new Dictionary<string, object?>
				{
					["id"] = d.Id, ["user"] = d.Username, ["role"] = RolePermissions.Normalize(d.RoleName), ["userActive"] = d.UserActive,
					["environment"] = d.Environment, ["appVersion"] = d.AppVersion, ["language"] = d.Language, ["server"] = d.Server,
					["registeredAt"] = d.RegisteredAt, ["lastUsedAt"] = d.LastUsedAt,
					// celý token se nikdy nevrací – do panelu stačí začátek, ať majitel pozná zařízení
					["token"] = d.TokenPrefix + "…"
				});
			// Sandbox/produkce se nenastavuje – prostředí hlásí aplikace při registraci zařízení.
			SendJson(resp, 200, ToJson(new Dictionary<string, object?>
			{
				["enabled"] = s.Enabled, ["teamId"] = s.TeamId, ["keyId"] = s.KeyId, ["bundleId"] = s.BundleId,
				["defaultBundleId"] = "com.brirevan.industry.visu", ["keyLoaded"] = s.KeyLoaded,
				["minLevel"] = s.MinLevel, ["onAck"] = s.OnAck, ["onClear"] = s.OnClear,
				["hideDetails"] = s.HideDetails,
				["last"] = new Dictionary<string, object?> { ["at"] = last.At.HasValue ? IsoUtc(last.At.Value) : null, ["ok"] = last.Ok, ["text"] = last.Text, ["user"] = last.User, ["token"] = last.TokenPrefix },
				["sent"] = Drivers.Output.Push.PushService.SentCount, ["failed"] = Drivers.Output.Push.PushService.FailedCount,
				["dropped"] = Drivers.Output.Push.PushService.DroppedCount, ["queue"] = Drivers.Output.Push.PushService.QueueLength,
				["devices"] = devices,
				["hosts"] = new[] { "api.push.apple.com:443", "api.sandbox.push.apple.com:443" }
			}));
		}

		// Uložení nastavení. Klíč .p8 se posílá jen tehdy, když se zadal – jinak se
		// ponechá dosavadní (panel ho nezná, je to jednosměrný proces).
		void HandleSetPushSettings(ApiResponse resp, string body, UserContext u)
		{
			var req = FromJson<Dictionary<string, object?>>(body);
			if (req == null) { GwError(resp, 400, "Neplatný požadavek."); return; }
			// Editing starts from the stored settings, so fields missing from the request keep
			// their values. The before snapshot is taken for the audit entry.
			var s = PushStore.LoadPushSettings(_database);
			string before = string.Format(CultureInfo.InvariantCulture, "enabled={0}; team={1}; key={2}; keyLoaded={3}; bundle={4}; minLevel={5}; onAck={6}; onClear={7}; hide={8}",
				s.Enabled, s.TeamId, s.KeyId, s.KeyLoaded, s.BundleId, s.MinLevel, s.OnAck, s.OnClear, s.HideDetails);
			// A missing or null key keeps the default. Convert.ToBoolean accepts a bool or the
			// strings "true"/"false", and throws for other text.
			bool BoolOf(string k, bool def) => req.TryGetValue(k, out object? v) && v != null ? Convert.ToBoolean(v, CultureInfo.InvariantCulture) : def;
			s.Enabled = BoolOf("enabled", s.Enabled);
			s.OnAck = BoolOf("onAck", s.OnAck);
			s.OnClear = BoolOf("onClear", s.OnClear);
			s.HideDetails = BoolOf("hideDetails", s.HideDetails);
			// Any value of 2 or more becomes 2 and anything lower becomes 1. For example, 0 gives
			// 1 and 5 gives 2.
			if (req.TryGetValue("minLevel", out object? ml) && ml != null) s.MinLevel = Convert.ToInt32(ml, CultureInfo.InvariantCulture) >= 2 ? 2 : 1;
			// Team and key ids are trimmed and uppercased before validation, so lowercase input
			// can pass IsId.
			if (Str(req, "teamId") != null) s.TeamId = Str(req, "teamId")!.Trim().ToUpperInvariant();
			if (Str(req, "keyId") != null) s.KeyId = Str(req, "keyId")!.Trim().ToUpperInvariant();
			// vlastní bundle id lze zadat; prázdné = výchozí
			if (Str(req, "bundleId") != null) s.BundleId = Str(req, "bundleId")!.Trim();
			// Empty ids pass here and are rejected only when notifications are switched on.
			if (s.TeamId.Length > 0 && !Drivers.Output.Push.ApnsSender.IsId(s.TeamId)) { GwError(resp, 400, "Team ID má 10 znaků (A–Z, 0–9)."); return; }
			if (s.KeyId.Length > 0 && !Drivers.Output.Push.ApnsSender.IsId(s.KeyId)) { GwError(resp, 400, "Key ID má 10 znaků (A–Z, 0–9)."); return; }
			var bundleRx = new Regex("^[A-Za-z0-9.-]+$");
			// An empty bundle id is tested against the default value, so it passes and means "use
			// the default".
			if (s.BundleId.Length > 200 || !bundleRx.IsMatch(s.BundleId.Length == 0 ? "com.brirevan.industry.visu" : s.BundleId))
			{ GwError(resp, 400, "Neplatné bundle id."); return; }
			// Klíč .p8 se mění jen při zadání nového nebo na žádost o odebrání
			bool keyChanged = false;
			string? p8 = Str(req, "p8");
			// A blank p8 value leaves the stored key untouched. A non-blank one must pass
			// ValidateKey before it is encrypted and stored.
			if (!string.IsNullOrWhiteSpace(p8))
			{
				string? keyErr = Drivers.Output.Push.ApnsSender.ValidateKey(p8!);
				if (keyErr != null) { GwError(resp, 400, keyErr); return; }
				s.KeyEnc = ServerSecret.Protect(p8!.Trim()); keyChanged = true;
			}
			// removeKey is handled after p8, so a request with both ends with no key.
			if (BoolOf("removeKey", false)) { s.KeyEnc = ""; keyChanged = true; }
			// This check runs after all key changes, so enabling notifications and removing the
			// key in one request is refused.
			if (s.Enabled && (!s.KeyLoaded || !Drivers.Output.Push.ApnsSender.IsId(s.TeamId) || !Drivers.Output.Push.ApnsSender.IsId(s.KeyId)))
			{ GwError(resp, 400, "Pro zapnutí notifikací je potřeba Team ID, Key ID a nahraný klíč .p8."); return; }
			PushStore.SavePushSettings(_database, s);
			// The push service is attached only when notifications are enabled after the save.
			if (s.Enabled) Drivers.Output.Push.PushService.Attach(_database);
			string after = string.Format(CultureInfo.InvariantCulture, "enabled={0}; team={1}; key={2}; keyLoaded={3}; bundle={4}; minLevel={5}; onAck={6}; onClear={7}; hide={8}",
				s.Enabled, s.TeamId, s.KeyId, s.KeyLoaded, s.BundleId, s.MinLevel, s.OnAck, s.OnClear, s.HideDetails);
			// klíč samotný se do záznamu nikdy nedává, jen samotný fakt výměny
			_database.AddAuditTrail(u?.UserId, "PUSH_CONFIG", "Push", "apns",
				keyChanged ? "Nastavení notifikací iOS (změna klíče .p8)" : "Nastavení notifikací iOS",
				before, after, u?.ClientIp);
			// The reply is the full settings view, the same as for GET.
			HandleGetPushSettings(resp);
		}

		void HandleDeletePushDevice(ApiResponse resp, string path, UserContext u)
		{
			// The id is the path text after the devices prefix. Anything that is not an integer
			// gives 400.
			if (!long.TryParse(path["/api/settings/push/devices/".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
			{ GwError(resp, 400, "Neplatné ID zařízení."); return; }
			// A missing device gives 404, and no audit entry is written.
			if (!PushStore.DeletePushDevice(_database, id)) { GwError(resp, 404, "Zařízení neexistuje."); return; }
			_database.AddAuditTrail(u?.UserId, "PUSH_DEVICE_REMOVE", "Push", id.ToString(CultureInfo.InvariantCulture), "Odebráno zařízení pro notifikace iOS", null, null, u?.ClientIp);
			SendJson(resp, 200, "{\"success\":true}");
		}
	}
}
