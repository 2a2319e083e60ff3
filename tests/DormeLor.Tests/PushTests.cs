using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DormeLor.Drivers.Output.Push;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Xunit;

namespace DormeLor.Tests;

/// <summary>iOS push: device registration, settings with the .p8 key, and the test push against an APNs stand-in
/// (Kestrel over HTTP/2 + TLS, self-signed) that checks the ES256 token and answers by the token's first digit:
/// '0' 200 with apns-id, 'b' 400 BadDeviceToken, '4' 410 Unregistered, 'c' 503, 'a' 429 and 'e' 403
/// ExpiredProviderToken on the first request only, 'f' 403 ExpiredProviderToken always.</summary>
[Collection("server")]
public class PushTests
{
    private readonly ServerFixture _s;
    public PushTests(ServerFixture s) => _s = s;

    /// <summary>
    /// Collapse ids of the requests answered 200 only, so refused requests never show up here.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _collapseIds = new();
    internal readonly System.Collections.Concurrent.ConcurrentQueue<(string Token, string Jwt, string Collapse)> Requests = new();

    /// <summary>Starts the APNs stand-in and points the program at it for the run.</summary>
    internal WebApplication StartApns(ECDsa key)
    {
        int port = ServerFixture.FreePort();
        Environment.SetEnvironmentVariable("DORMELOR_APNS_URL", "https://127.0.0.1:" + port);
        // The program's certificate check is replaced so that it accepts only the self-signed
        // localhost certificate made below.
        ApnsSender.ServerCertCheck = (_, c, _, _) => c != null && c.Subject == "CN=localhost";
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=localhost", ec, HashAlgorithmName.SHA256);
        // Valid from a day ago to a day from now, so a small clock difference cannot make it not
        // yet valid.
        var cert = X509CertificateLoader.LoadPkcs12(req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        var b = WebApplication.CreateSlimBuilder();
        // HTTP/2 only, as APNs itself requires, over TLS on loopback.
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { l.Protocols = HttpProtocols.Http2; l.UseHttps(cert); }));
        var app = b.Build();
        app.MapPost("/3/device/{token}", (string token, HttpContext c) =>
        {
            string auth = c.Request.Headers.Authorization.ToString();
            Requests.Enqueue((token, auth, c.Request.Headers["apns-collapse-id"].ToString()));
            // The request was enqueued just before, so a count of 1 means this is the first
            // request for the token; the one-shot 'a' and 'e' answers rest on this.
            bool first = Requests.Count(q => q.Token == token) == 1;
            var jwt = auth.Replace("bearer ", "").Split('.');
            // Turns base64url into base64 and pads to a multiple of 4; an 86-character signature
            // becomes 88 with two '='.
            byte[] Raw(string x) => Convert.FromBase64String(x.Replace('-', '+').Replace('_', '/').PadRight((x.Length + 3) / 4 * 4, '='));
            // ES256 signs as the raw r and s values joined together, hence the IEEE P1363 format,
            // and any failure is answered as InvalidProviderToken.
            if (jwt.Length != 3 || !key.VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), Raw(jwt[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return Results.Json(new { reason = "InvalidProviderToken" }, statusCode: 403);
            if (token[0] == 'b') return Results.Json(new { reason = "BadDeviceToken" }, statusCode: 400);
            if (token[0] == '4') return Results.Json(new { reason = "Unregistered", timestamp = 1 }, statusCode: 410);
            if (token[0] == 'c') return Results.StatusCode(503);
            if (token[0] == 'a' && first) return Results.Json(new { reason = "TooManyRequests" }, statusCode: 429);
            // && binds tighter than ||, so 'f' always gets ExpiredProviderToken and 'e' gets it
            // only on its first request.
            if (token[0] == 'f' || token[0] == 'e' && first) return Results.Json(new { reason = "ExpiredProviderToken" }, statusCode: 403);
            _collapseIds.Enqueue(c.Request.Headers["apns-collapse-id"].ToString());
            // The apns-id is built from the token's first 8 characters, so the test can tell that
            // the program passed it back.
            c.Response.Headers["apns-id"] = "apns-" + token[..8];
            return Results.Ok();
        });
        app.StartAsync().Wait();
        return app;
    }

    internal string Register(char first, int status = 200)
    {
        // 32 random bytes give 64 lowercase hex characters, and the first is replaced by the
        // chosen character, so the token keeps its length of 64.
        string token = first + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()[1..];
        var r = _s.Call("POST", "/api/push/register", new { platform = "ios", token, environment = "development", server = "visu.test", language = "en" });
        Assert.True(r.Status == status, r.Body);
        return token;
    }

    /// <summary>
    /// The settings list shows tokens only as their first 8 characters plus "…", so devices are
    /// matched that way; -1 means none was found.
    /// </summary>
    internal long DeviceId(string token)
    {
        foreach (var d in _s.Call("GET", "/api/settings/push").Json.GetProperty("devices").EnumerateArray())
            if (d.GetProperty("token").GetString() == token[..8] + "…") return d.GetProperty("id").GetInt64();
        return -1;
    }

    [Fact]
    public void Devices_settings_and_test_push_go_through_the_apns_stand_in()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportPkcs8PrivateKeyPem();
        using var apns = StartApns(key);

        // A token of 64 uppercase 'A' is expected to be refused with 400.
        Assert.Equal(400, _s.Call("POST", "/api/push/register", new { platform = "ios", token = new string('A', 64), environment = "development" }).Status);
        string ok = Register('0'), bad = Register('b'), gone = Register('4'), other = Register('0');
        var gone2 = Register('4');
        var un = _s.Call("POST", "/api/push/unregister", new { token = gone2 });
        Assert.True(un.Json.GetProperty("removed").GetBoolean());

        // The key is stored protected and never comes back; a key without its private part is refused.
        string keyLine = pem.Split('\n')[1];
        var set = _s.Call("PUT", "/api/settings/push", new { enabled = true, teamId = "TEAM012345", keyId = "KEY0123456", p8 = pem });
        Assert.True(set.Status == 200, set.Body);
        Assert.True(set.Json.GetProperty("keyLoaded").GetBoolean());
        Assert.DoesNotContain(keyLine, set.Body + _s.Call("GET", "/api/settings/push").Body);
        // The key must not appear in plain text in any file under the data folder.
        foreach (var f in Directory.GetFiles(_s.DataDir, "*", SearchOption.AllDirectories))
            Assert.DoesNotContain(keyLine, File.ReadAllText(f));
        // A public-key PEM has no private part and is refused with 400.
        Assert.Equal(400, _s.Call("PUT", "/api/settings/push", new { p8 = key.ExportSubjectPublicKeyInfoPem() }).Status);

        try
        {
            var sent = _s.Call("POST", "/api/settings/push/test", new { deviceId = DeviceId(ok) }).Json;
            Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
            Assert.Equal("apns-" + ok[..8], sent.GetProperty("apnsId").GetString());
            // A 400 BadDeviceToken and a 410 Unregistered answer must each remove the device,
            // while the good device stays listed.
            foreach (var t in new[] { bad, gone })
            {
                var r = _s.Call("POST", "/api/settings/push/test", new { deviceId = DeviceId(t) }).Json;
                Assert.True(r.GetProperty("removed").GetBoolean(), r.ToString());
                Assert.Equal(-1, DeviceId(t));
            }
            Assert.NotEqual(-1, DeviceId(ok));

            long id = DeviceId(other);
            // Deleting the same device twice gives 404 the second time.
            Assert.Equal(200, _s.Call("DELETE", "/api/settings/push/devices/" + id).Status);
            Assert.Equal(404, _s.Call("DELETE", "/api/settings/push/devices/" + id).Status);

            // Alarm events: a SET below minLevel and an ACK with onAck off send nothing; SET at the level and CLEAR do.
            Assert.Equal(200, _s.Call("PUT", "/api/settings/push", new { minLevel = 2, onAck = false, onClear = true }).Status);
            // A random prefix keeps these item ids apart from earlier runs, and each push's
            // collapse id is expected to equal its ItemId.
            string n = Guid.NewGuid().ToString("N")[..6];
            foreach (var (kind, level) in new[] { ("SET", 1), ("ACK", 2), ("SET", 2), ("CLEAR", 2) })
                PushService.Enqueue(new PushService.AlarmEvent { Kind = kind, Level = level, ItemId = n + kind + level, Name = "P", Value = 1 });
            ServerFixture.WaitFor(() => _collapseIds.Contains(n + "CLEAR2"), 10000, "the CLEAR push");
            // Only the SET at level 2 and the CLEAR arrive, in that order.
            Assert.Equal(new[] { n + "SET2", n + "CLEAR2" }, _collapseIds.Where(x => x.StartsWith(n)));
        }
        finally { _s.Call("PUT", "/api/settings/push", new { enabled = false }); }
    }

    [Fact]
    public void Apns_429_and_5xx_are_retried_and_an_expired_token_is_refreshed_once()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var apns = StartApns(key);
        // Tokens that get 429 once, 503 every time, an expired provider token once, and an expired
        // provider token every time.
        var tokens = new[] { Register('a'), Register('c'), Register('e'), Register('f') };
        Assert.Equal(200, _s.Call("PUT", "/api/settings/push", new { enabled = true, teamId = "TEAM012345", keyId = "KEY0123456", p8 = key.ExportPkcs8PrivateKeyPem(), minLevel = 1 }).Status);
        try
        {
            // 403 ExpiredProviderToken: one retry with a newly signed token, and no more.
            var e = _s.Call("POST", "/api/settings/push/test", new { deviceId = DeviceId(tokens[2]) }).Json;
            Assert.True(e.GetProperty("success").GetBoolean(), e.ToString());
            // Two distinct JWTs for the 'e' token show that the token was signed again after the
            // first refusal.
            Assert.Equal(2, Requests.Where(q => q.Token == tokens[2]).Select(q => q.Jwt).Distinct().Count());
            var f = _s.Call("POST", "/api/settings/push/test", new { deviceId = DeviceId(tokens[3]) }).Json;
            Assert.False(f.GetProperty("success").GetBoolean(), f.ToString());
            // For 'f', exactly two requests: the first and the single retry, then the failure is
            // reported.
            Assert.Equal(2, Requests.Count(q => q.Token == tokens[3]));

            // An alarm push answered 429 or 503 is sent again after 5 s.
            PushService.Enqueue(new PushService.AlarmEvent { Kind = "SET", Level = 2, ItemId = "retry", Name = "R", Value = 1 });
            // Twelve seconds covers the 5 s retry delay for both the 429 token and the 503 token.
            ServerFixture.WaitFor(() => Requests.Count(q => q.Token == tokens[0]) == 2 && Requests.Count(q => q.Token == tokens[1]) == 2, 12000, "the retries");
        }
        finally
        {
            // The test devices are removed so that later alarm pushes do not reach them.
            foreach (var t in tokens) _s.Call("DELETE", "/api/settings/push/devices/" + DeviceId(t));
            _s.Call("PUT", "/api/settings/push", new { enabled = false });
        }
    }
}
