using System.Diagnostics;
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
        string root = Path.Combine(Path.GetTempPath(), "dormelor-demo-" + Guid.NewGuid().ToString("N")), app = root + "/app", data = root + "/data";
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "src", "DormeLor.csproj"))) src = src.Parent;
        string bin = Path.Combine(src.FullName, "src", "bin", "Debug", "net10.0");
        foreach (var f in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(app, Path.GetRelativePath(bin, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        File.WriteAllText(app + "/DormeLor.dll.config",
            "<configuration><appSettings><add key=\"Licensing.TrialPolicy\" value=\"demo\" /></appSettings></configuration>");
        Directory.CreateDirectory(data);
        using (var db = new ConfigDatabase(data + "/config.db")) { db.Open(); db.SetSystemSetting("opcua.port", ServerFixture.FreePort().ToString(), "opcua"); }

        int port = ServerFixture.FreePort(), deadPeer = ServerFixture.FreePort();
        var psi = new ProcessStartInfo("dotnet", "DormeLor.dll") { WorkingDirectory = app, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["INDUSTRY_DATA_DIR"] = data;
        psi.Environment["INDUSTRY_HTTP_PORT"] = port.ToString();
        psi.Environment["INDUSTRY_HTTPS_PORT"] = ServerFixture.FreePort().ToString();
        using var p = Process.Start(psi);
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        string url = $"http://127.0.0.1:{port}";
        try
        {
            ServerFixture.WaitFor(() => { try { return _s.Call("GET", "/api/status", key: null, baseUrl: url).Status == 200; } catch { return false; } },
                60000, "the spawned program's REST API");
            string key = _s.Call("POST", "/api/login", new { username = "admin", password = "industry" }, null, url).Json.GetProperty("apiKey").GetString();
            key = _s.Call("POST", "/api/me/password", new { oldPassword = "industry", newPassword = "Demo-Pass-77" }, key, url).Json.GetProperty("apiKey").GetString();
            var lic = _s.Call("GET", "/api/license", null, key, url).Json;
            Assert.Equal(("Demo", 50), (lic.GetProperty("mode").GetString(), lic.GetProperty("tagLimit").GetInt32()));

            ServerFixture.Reply Post(int i) => _s.Call("POST", "/api/drivers/modbus/tags", new
            {
                OpcItemId = "lim" + i, Host = "127.0.0.1", Port = deadPeer, SlaveId = 1, RegisterType = "HoldingRegister",
                Address = i, DataType = "Int16", PollIntervalMs = 1000,
            }, key, url);
            for (int i = lic.GetProperty("tagsUsed").GetInt32(); i < 50; i++) Assert.Equal(201, Post(i).Status);
            var refused = Post(50);
            Assert.Equal((403, "LicenseTagLimit"), (refused.Status, refused.Json.GetProperty("error").GetString()));
            Assert.Equal(50, _s.Call("GET", "/api/license", null, key, url).Json.GetProperty("tagsUsed").GetInt32());

            Assert.Equal(0, kill(p.Id, 15));
            Assert.True(p.WaitForExit(30000), "no exit after SIGTERM");
        }
        finally
        {
            if (!p.HasExited) p.Kill(true);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
