/*
 * Tests the update endpoints of the shared server: the status, refusal of install to a non-admin
 * key, and the check against a feed. A module initializer points the update manifest URL at a
 * loopback port before the server starts. One test serves a manifest with an unusable signature
 * from an HttpListener on that port; another runs with nothing listening there. This relies on
 * tests of the server collection running one at a time.
 */
using System.Configuration;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using DormeLor.Config.Update;
using Xunit;

namespace DormeLor.Tests;

[Collection("server")]
public class UpdateTests
{
    /// <summary>Loopback port of the test's update feed; a listener runs on it only inside a test.</summary>
    static readonly int FeedPort = ServerFixture.FreePort();

    /// <summary>
    /// UpdateService reads Update.ManifestUrl from app config once, when the program starts; the
    /// in-process app settings point it at the test feed before the fixture starts the program.
    /// </summary>
    [ModuleInitializer]
    internal static void PointUpdateFeedHere()
        => ConfigurationManager.AppSettings[UpdateService.UrlConfigKey] = $"http://127.0.0.1:{FeedPort}/feed/{UpdateManifest.ManifestFile}";

    private readonly ServerFixture _s;
    public UpdateTests(ServerFixture s) => _s = s;

    [Fact]
    public void Status_answers_and_install_by_a_non_admin_is_refused()
    {
        var st = _s.Call("GET", "/api/update");
        Assert.Equal(200, st.Status);
        Assert.False(string.IsNullOrEmpty(st.Json.GetProperty("state").GetString()));
        // currentVersion reports the running build's Branding.Version.
        Assert.Equal(Branding.Version, st.Json.GetProperty("currentVersion").GetString());

        // RestGateTests.NonAdminKey supplies a key for a user named update-operator without admin
        // rights, and install refuses it with 403.
        Assert.Equal(403, _s.Call("POST", "/api/update/install", key: RestGateTests.NonAdminKey(_s, "update-operator")).Status);
    }

    [Fact]
    public void Check_refuses_a_manifest_without_the_makers_signature()
    {
        // A newer, well-formed manifest whose signature is 64 bytes of nothing.
        string manifest = new UpdateManifest
        {
            Version = "99.0.0", File = "setup.exe", Size = 3, Sha256 = new string('a', 64), DownloadPage = "http://127.0.0.1/",
        }.ToJson();
        // Maps request paths to response bodies; any path not in the map gets 404.
        var files = new Dictionary<string, string>
        {
            ["/feed/" + UpdateManifest.ManifestFile] = manifest,
            ["/feed/" + UpdateManifest.SignatureFile] = Convert.ToBase64String(new byte[64]),
        };
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{FeedPort}/");
        feed.Start();
        // Records every path requested, so the test can show the check fetched the signature file
        // before refusing.
        var served = new List<string>();
        // The listener loop keeps answering while the HttpListener listens; it stops when the
        // listener is disposed at the end of the test.
        _ = Task.Run(() =>
        {
            while (feed.IsListening)
            {
                var ctx = feed.GetContext();
                served.Add(ctx.Request.Url.AbsolutePath);
                byte[] body = files.TryGetValue(ctx.Request.Url.AbsolutePath, out var f) ? Encoding.UTF8.GetBytes(f) : null;
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });

        var r = _s.Call("POST", "/api/update/check");
        // The refusal is a 400 with state Error and a message about the manifest signature.
        Assert.Equal(400, r.Status);
        Assert.Equal("Error", r.Json.GetProperty("state").GetString());
        Assert.Contains("Neplatný podpis manifestu", r.Json.GetProperty("message").GetString());
        Assert.False(r.Json.TryGetProperty("latestVersion", out _));   // nothing of the unsigned manifest is shown
        Assert.Contains("/feed/" + UpdateManifest.SignatureFile, served);
    }

    [Fact]
    public void Check_against_an_unreachable_feed_reports_the_error()
    {
        // No listener runs on FeedPort outside the signature test, so the connection fails and the
        // check reports the feed as unreachable.
        var r = _s.Call("POST", "/api/update/check");
        Assert.Equal(400, r.Status);
        Assert.False(r.Json.GetProperty("success").GetBoolean());
        Assert.Equal("Error", r.Json.GetProperty("state").GetString());
        Assert.Contains("není dostupný", r.Json.GetProperty("message").GetString());
    }
}
