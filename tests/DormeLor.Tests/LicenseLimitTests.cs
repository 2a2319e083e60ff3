/*
 * Checks the tag limit of Demo mode by running a separate copy of the built program with its own
 * app config, data folder and ports. The program folder is copied to a temporary root, a config
 * file selecting the demo trial policy is written next to it, and a new config database gets its
 * own OPC UA port. The test fills the licence to its limit with Modbus tags, checks that one more
 * is refused, then stops the copy with SIGTERM and removes the temporary root.
 */
using DormeLor.Config;
using Xunit;

namespace DormeLor.Tests;

/// <summary>The licence tag limit of Demo mode (app config Licensing.TrialPolicy=demo) in a spawned copy of the built program.</summary>
[Collection("server")]
public class LicenseLimitTests
{
    private readonly ServerFixture _s;
    public LicenseLimitTests(ServerFixture s) => _s = s;

    [Fact]
    public void Demo_mode_refuses_a_modbus_tag_post_past_the_tag_limit()
    {
        // A fresh random root per run keeps the copied app and its data apart from the fixture's
        // own program.
        string root = Path.Combine(Path.GetTempPath(), "dormelor-demo-" + Guid.NewGuid().ToString("N")), app = root + "/app", data = root + "/data";
        string bin = ServerFixture.ProgramDir();
        foreach (var f in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(app, Path.GetRelativePath(bin, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        // This app config holds only the setting that selects the demo trial policy.
        File.WriteAllText(app + "/DormeLor.dll.config",
            "<configuration><appSettings><add key=\"Licensing.TrialPolicy\" value=\"demo\" /></appSettings></configuration>");
        Directory.CreateDirectory(data);
        // The copy gets its own free OPC UA port so it does not clash with the server the fixture
        // already runs.
        using (var db = new ConfigDatabase(data + "/config.db")) { db.Open(); db.SetSystemSetting("opcua.port", ServerFixture.FreePort().ToString(), "opcua"); }

        // deadPeer is a free port that nothing listens on, so the tags only count against the
        // licence and are never polled successfully.
        int port = ServerFixture.FreePort(), deadPeer = ServerFixture.FreePort();
        using var p = _s.Spawn(app, data, port);
        string url = $"http://127.0.0.1:{port}";
        try
        {
            string key = _s.FirstLogin(url, "Demo-Pass-77");
            var lic = _s.Call("GET", "/api/license", null, key, url).Json;
            Assert.Equal(("Demo", 50), (lic.GetProperty("mode").GetString(), lic.GetProperty("tagLimit").GetInt32()));

            ServerFixture.Reply Post(int i) => _s.Call("POST", "/api/drivers/modbus/tags", new
            {
                OpcItemId = "lim" + i, Host = "127.0.0.1", Port = deadPeer, SlaveId = 1, RegisterType = "HoldingRegister",
                Address = i, DataType = "Int16", PollIntervalMs = 1000,
            }, key, url);
            // The loop starts at the number of tags already used, so exactly 50 exist when it
            // ends; for example, with 3 in use it adds tags 3 to 49.
            for (int i = lic.GetProperty("tagsUsed").GetInt32(); i < 50; i++) Assert.Equal(201, Post(i).Status);
            var refused = Post(50);
            // The 51st tag is refused with 403 and LicenseTagLimit, and the count stays at 50.
            Assert.Equal((403, "LicenseTagLimit"), (refused.Status, refused.Json.GetProperty("error").GetString()));
            Assert.Equal(50, _s.Call("GET", "/api/license", null, key, url).Json.GetProperty("tagsUsed").GetInt32());

            // Signal 15 is SIGTERM; the program must exit on its own within 30 seconds.
            Assert.Equal(0, ServerFixture.kill(p.Id, 15));
            Assert.True(p.WaitForExit(30000), "no exit after SIGTERM");
        }
        finally
        {
            // The process is killed only if it is still running, and a failed delete of the
            // temporary root is ignored.
            if (!p.HasExited) p.Kill(true);
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
