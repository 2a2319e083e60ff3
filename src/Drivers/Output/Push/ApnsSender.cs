/*
 * Sends one alert notification at a time to Apple's push service over HTTP/2, signing in with an
 * ES256 JWT built from a team id, key id and .p8 private key. The constructor imports the key and
 * builds one HttpClient that every send reuses. Send calls SendOnce, which sets the APNs headers,
 * builds the JSON body through BuildPayload and Q, and maps the HTTP status and reason into a
 * PushResult. Jwt caches the token under a lock, and a 403 ExpiredProviderToken reply sets a flag
 * that allows one forced refresh and one retry. ValidateKey and IsId are static checks a caller
 * can run before constructing a sender.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DormeLor.Drivers.Output.Push
{
    // APNs přes HTTPS + HTTP/2. Připojení drží tato instance (SocketsHttpHandler + jeden instanční HttpClient). Žádná třetí knihovna:
    //   - ES256 (.p8):       ECDsa P-256, SHA-256, IEEE P1363 (konkatenace r‖s) – jiný formát podpisu APNs odmítne,
    //   - HTTP/2:            RequestVersionExact (jen h2), jinak se negotiuje HTTP/1.1,
    //   - spojení:           pool se životností 30 min a idle timeoutem 10 min.
    public sealed class ApnsSender : IPushSender, IDisposable
    {
        /// <summary>
        /// SendOnce uses production only when the message environment equals "production" ignoring
        /// case; any other value, null included, goes to the sandbox, and the DORMELOR_APNS_URL
        /// variable overrides both.
        /// </summary>
        public const string ProductionHost = "https://api.push.apple.com";
        public const string SandboxHost    = "https://api.sandbox.push.apple.com";

        // Null keeps the system's certificate check; only tests set it, to trust an APNs stand-in.
        internal static System.Net.Security.RemoteCertificateValidationCallback ServerCertCheck;
        private readonly string _teamId;
        private readonly string _keyId;
        private readonly ECDsa  _key;
        private readonly HttpClient _http;
        // APNs token: nesmí být starší než 1 h a nesmí se obnovovat častěji než 20 min (ExpiredProviderToken).
        private static readonly TimeSpan JwtRefresh = TimeSpan.FromMinutes(50);
        /// <summary>
        /// A forced refresh of a token younger than this returns the old token unless _forceAllowed
        /// is set.
        /// </summary>
        private static readonly TimeSpan JwtMinAge  = TimeSpan.FromMinutes(20);
        private string   _jwt;
        private DateTime _jwtAt;
        /// <summary>
        /// Set by Send after an ExpiredProviderToken reply and cleared whenever a new token is
        /// signed, so each such reply permits one early refresh.
        /// </summary>
        private bool     _forceAllowed;

        // Rozumný test klíče (na rozdíl od ECDsa.Create(), který vrací i prázdný verifikační klíč bez soukromého).
        public static string ValidateKey(string pem)
        {
            try
            {
                // Imports the PEM (null is passed as an empty string), rejects any curve other
                // than 256 bits, then signs one byte to prove a private key is present; returns
                // null on success, otherwise a message that includes the import or signing error.
                using (var e = ECDsa.Create()) { e.ImportFromPem(pem ?? ""); if (e.KeySize != 256) return "Klíč není P-256 (ES256)."; e.SignData(new byte[]{1}, HashAlgorithmName.SHA256); }
                return null;
            }
            catch (Exception ex) { return "Neplatný klíč .p8: " + ex.Message; }
        }
        /// <summary>
        /// Accepts exactly ten characters, each an uppercase ASCII letter or digit; null, empty,
        /// lowercase or any other length fails.
        /// </summary>
        public static bool IsId(string s) { return !string.IsNullOrEmpty(s) && System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Z0-9]{10}$"); }

        /// <summary>
        /// Guards _jwt, _jwtAt and _forceAllowed; Send takes it too when it sets the flag.
        /// </summary>
        private readonly object _jwtLock = new object();
        public ApnsSender(string teamId, string keyId, string p8Pem)
        {
            // Ids are trimmed, null becomes empty; ImportFromPem throws on an unusable key, so a
            // bad .p8 fails the constructor before any HttpClient is created.
            _teamId = (teamId ?? "").Trim();
            _keyId  = (keyId  ?? "").Trim();
            _key    = ECDsa.Create();
            _key.ImportFromPem(p8Pem ?? "");
            // Jen HTTP/2; spojení se drží v poolu a po 30 min obnovuje.
            var h = new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime     = TimeSpan.FromMinutes(30),
                PooledConnectionIdleTimeout  = TimeSpan.FromMinutes(10),
                EnableMultipleHttp2Connections = true,
                ConnectTimeout               = TimeSpan.FromSeconds(10),
                SslOptions = { RemoteCertificateValidationCallback = ServerCertCheck }
            };
            // Every request is HTTP/2 only, and the 20 s timeout covers the whole exchange, while
            // the handler's 10 s limit applies to connecting alone.
            _http = new HttpClient(h)
            {
                DefaultRequestVersion  = System.Net.HttpVersion.Version20,
                DefaultVersionPolicy   = System.Net.Http.HttpVersionPolicy.RequestVersionExact,
                Timeout                = TimeSpan.FromSeconds(20)
            };
        }

        /// <summary>
        /// Base64url without padding as JWT requires: a result like "ab+/cw==" becomes "ab-_cw".
        /// </summary>
        private static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        private string Jwt(bool forceNew)
        {
            lock (_jwtLock)
            {
                var now = DateTime.UtcNow;
                // Fast path: a cached token under 50 minutes old is reused when no refresh is
                // forced, for example one signed 30 minutes ago.
                if (_jwt != null && !forceNew && (now - _jwtAt) < JwtRefresh) return _jwt;
                // ExpiredProviderToken: smíme obnovit jen když bylo zrovna špatně.
                if (_jwt != null && forceNew && (now - _jwtAt) < JwtMinAge && (now - _jwtAt) >= TimeSpan.Zero && !_forceAllowed)
                    return _jwt; // není na místě – vrať starý, ať APNs neomezí „too many refreshes“
                // Reached when no token exists, when it is 50 minutes or older, or when a forced
                // refresh is allowed because the flag is set, the token is at least 20 minutes
                // old, or the clock moved back and its age is negative; forced at 5 minutes
                // without the flag, the old token was returned above.
                long iat = new DateTimeOffset(now).ToUnixTimeSeconds();
                string hdr = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"kid\":\"" + _keyId + "\"}"));
                // iat is written in Unix seconds with the invariant culture, so the digits are
                // never localised.
                string clm = B64Url(Encoding.UTF8.GetBytes("{\"iss\":\"" + _teamId + "\",\"iat\":" + iat.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}"));
                string s   = hdr + "." + clm;
                // ASCII is enough for the signed input because both parts are already base64url
                // text.
                byte[] sig = _key.SignData(Encoding.ASCII.GetBytes(s), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                _jwt = s + "." + B64Url(sig);
                _jwtAt = now;
                // Clearing the flag means the next forced request must again follow an
                // ExpiredProviderToken reply.
                _forceAllowed = false;
                return _jwt;
            }
        }

        /// <summary>
        /// One try with the cached token; only a 403 whose reason is exactly ExpiredProviderToken
        /// sets the flag and makes one more try with a forced refresh, and every other failure goes
        /// back to the caller unchanged.
        /// </summary>
        public PushResult Send(PushMessage m, System.Threading.CancellationToken ct)
        {
            var r = SendOnce(m, false, ct);
            if (!r.Ok && r.Status == 403 && string.Equals(r.Reason, "ExpiredProviderToken", StringComparison.Ordinal))
            {
                lock (_jwtLock) _forceAllowed = true;
                r = SendOnce(m, true, ct); // jednou obnov a zkus znovu; další pokus neexistuje
            }
            return r;
        }

        private PushResult SendOnce(PushMessage m, bool newJwt, System.Threading.CancellationToken ct)
        {
            // The environment variable is read on each send, so changing it takes effect without
            // rebuilding the sender.
            string host = System.Environment.GetEnvironmentVariable("DORMELOR_APNS_URL") ?? (string.Equals(m.Environment, "production", StringComparison.OrdinalIgnoreCase) ? ProductionHost : SandboxHost);
            // Cancellation requested through ct is rethrown; any other exception, including an
            // HttpClient timeout whose cancellation did not come from ct, becomes status 0 with
            // Retry set.
            try
            {
                using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, host + "/3/device/" + m.Token))
                {
                    req.Version        = System.Net.HttpVersion.Version20;
                    req.VersionPolicy  = System.Net.Http.HttpVersionPolicy.RequestVersionExact;
                    // Jwt is called per request, with a forced refresh only on the retry from
                    // Send.
                    req.Headers.TryAddWithoutValidation("authorization", "bearer " + Jwt(newJwt));
                    req.Headers.TryAddWithoutValidation("apns-topic", m.Topic);
                    req.Headers.TryAddWithoutValidation("apns-push-type", "alert");
                    // Push type alert with priority 10 asks APNs for immediate delivery of a
                    // visible notification.
                    req.Headers.TryAddWithoutValidation("apns-priority", "10");
                    req.Headers.TryAddWithoutValidation("apns-expiration", new DateTimeOffset(m.ExpiresUtc).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Notifications that share a collapse id replace each other on the device;
                    // without one each stands alone.
                    if (!string.IsNullOrEmpty(m.CollapseId)) req.Headers.TryAddWithoutValidation("apns-collapse-id", m.CollapseId);
                    var body = Encoding.UTF8.GetBytes(BuildPayload(m));
                    var bc = new System.Net.Http.ByteArrayContent(body);
                    bc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    req.Content = bc;
                    // The async calls are waited on synchronously, so the calling thread blocks
                    // until the response body is read.
                    using (var resp = _http.SendAsync(req, ct).GetAwaiter().GetResult())
                    {
                        int code = (int)resp.StatusCode;
                        string responseBody = resp.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult() ?? "";
                        // Jen "reason" (u 410 je v těle navíc "timestamp").
                        var mm = System.Text.RegularExpressions.Regex.Match(responseBody, "\"reason\"\\s*:\\s*\"([^\"]*)\"");
                        // The reason comes from the JSON body; with no reason in the body it is
                        // null on 200 and the HTTP reason phrase otherwise.
                        string reason = mm.Success ? mm.Groups[1].Value : (code == 200 ? null : resp.ReasonPhrase);
                        IEnumerable<string> ids;
                        // Only the first apns-id header value is kept.
                        string apnsId = null; if (resp.Headers.TryGetValues("apns-id", out ids)) foreach (var z in ids) { apnsId = z; break; }
                        // 410, or 400 with BadDeviceToken or DeviceTokenNotForTopic, marks the
                        // token for removal; 429 or any 5xx marks a retry, while a 403 sets
                        // neither.
                        return new PushResult {
                            Ok = code == 200,
                            Status = code,
                            Reason = reason,
                            ApnsId = apnsId,
                            RemoveToken = code == 410 || (code == 400 && (reason == "BadDeviceToken" || reason == "DeviceTokenNotForTopic")),
                            Retry = code == 429 || code >= 500
                        };
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new PushResult { Ok = false, Status = 0, Reason = ex.GetBaseException().Message, Retry = true }; }
        }

        // Zpráva musí dojet do 4 KB – zkrátí se tělo. „visu“ nese server + alarm pro hluboký odkaz.
        public static string BuildPayload(PushMessage m)
        {
            // Builds the JSON and, while it exceeds 4096 UTF-8 bytes, cuts the body and rebuilds;
            // it stops once it fits, when the body was empty, or after 22 builds. At 4200 bytes
            // the excess of 104 removes max(32, 104/2+8) = 60 characters and appends "…".
            var body = m.Body ?? "";
            for (int shorten = 0;; shorten++)
            {
                var sb = new StringBuilder(512);
                // Title goes through Q, so a null title is written as JSON null.
                sb.Append("{\"aps\":{\"alert\":{\"title\":").Append(Q(m.Title));
                if (!string.IsNullOrEmpty(m.Subtitle)) sb.Append(",\"subtitle\":").Append(Q(m.Subtitle));
                sb.Append(",\"body\":").Append(Q(body)).Append("},\"sound\":\"default\"");
                if (!string.IsNullOrEmpty(m.ThreadId)) sb.Append(",\"thread-id\":").Append(Q(m.ThreadId));
                // The custom "visu" object carries the server name, empty when null, and later the
                // alarm id and path.
                sb.Append(",\"interruption-level\":\"active\"},\"visu\":{\"server\":").Append(Q(m.Server ?? ""));
                if (!string.IsNullOrEmpty(m.AlarmId)) sb.Append(",\"alarmId\":").Append(Q(m.AlarmId));
                // A path that is empty or does not start with '/' is replaced by "/".
                sb.Append(",\"path\":").Append(Q(string.IsNullOrEmpty(m.Path) || m.Path[0] != '/' ? "/" : m.Path)).Append("}}");
                string s = sb.ToString();
                if (Encoding.UTF8.GetByteCount(s) <= 4096 || body.Length == 0 || shorten > 20) return s;
                body = body.Substring(0, Math.Max(0, body.Length - Math.Max(32, (Encoding.UTF8.GetByteCount(s) - 4096) / 2 + 8))) + "…";
            }
        }

        public static string Q(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2); sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20 || c == 8232 || c == 8233) sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"'); return sb.ToString();
        }

        /// <summary>
        /// Each disposal is wrapped separately, so a failure in one still lets the other run and
        /// nothing is thrown.
        /// </summary>
        public void Dispose() { try { _http.Dispose(); } catch {} try { _key.Dispose(); } catch {} }
    }
}
