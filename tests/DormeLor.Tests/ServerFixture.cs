using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DormeLor.Config;
using DormeLor.Platform;
using Xunit;

namespace DormeLor.Tests;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// The program as Main starts it (ServerHost), once per test run, on a temporary data folder and
/// free loopback ports. The seeded admin's must-change flow is done here; AdminKey is its key.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public const string AdminPassword = "Admin-Test-1";
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "dormelor-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int HttpPort = FreePort(), HttpsPort = FreePort(), OpcUaPort = FreePort();
    public readonly ServerHost Host;
    public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    public string AdminKey;

    public ServerFixture()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("INDUSTRY_DATA_DIR", DataDir);
        Environment.SetEnvironmentVariable("INDUSTRY_HTTP_PORT", HttpPort.ToString());
        Environment.SetEnvironmentVariable("INDUSTRY_HTTPS_PORT", HttpsPort.ToString());
        using (var db = new ConfigDatabase(AppPaths.ConfigDb))
        {
            db.Open();
            db.SetSystemSetting("opcua.port", OpcUaPort.ToString(), "opcua");
        }
        Host = new ServerHost();
        Host.Start("DormeLorTests");

        AdminKey = FirstLogin(null, AdminPassword);
    }

    /// <summary>The seeded admin's first login and must-change flow; returns the new key.</summary>
    public string FirstLogin(string baseUrl, string newPassword)
    {
        var login = Call("POST", "/api/login", new { username = "admin", password = "industry" }, null, baseUrl);
        Assert.Equal(200, login.Status);
        var changed = Call("POST", "/api/me/password", new { oldPassword = "industry", newPassword },
            login.Json.GetProperty("apiKey").GetString(), baseUrl);
        Assert.Equal(200, changed.Status);
        return changed.Json.GetProperty("apiKey").GetString();
    }

    /// <summary>A variable that a .ci/setup-*.sh script exports for the tests (a peer's port, path...).</summary>
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: source the .ci/setup-*.sh script that starts its peer");

    /// <summary>Output folder of the built program (src/bin/Debug/net10.0).</summary>
    public static string ProgramDir()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "src", "DormeLor.csproj"))) root = root.Parent;
        return Path.Combine(root.FullName, "src", "bin", "Debug", "net10.0");
    }

    /// <summary>Starts `dotnet DormeLor.dll` from the folder as its own process on the data folder
    /// and HTTP port; returns once its REST API answers.</summary>
    public System.Diagnostics.Process Spawn(string programDir, string dataDir, int httpPort)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet", "DormeLor.dll")
            { WorkingDirectory = programDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["INDUSTRY_DATA_DIR"] = dataDir;
        psi.Environment["INDUSTRY_HTTP_PORT"] = httpPort.ToString();
        psi.Environment["INDUSTRY_HTTPS_PORT"] = FreePort().ToString();
        var p = System.Diagnostics.Process.Start(psi);
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            WaitFor(() => { try { return Call("GET", "/api/status", key: null, baseUrl: $"http://127.0.0.1:{httpPort}").Status == 200; } catch { return false; } },
                60000, "the spawned program's REST API");
        }
        catch { p.Kill(true); throw; }
        return p;
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    public static extern int kill(int pid, int sig);

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public readonly record struct Reply(int Status, string Body, string ContentType)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    }

    /// <summary>A REST call on the HTTP port; key "admin" (default) sends the admin's key, null none.</summary>
    public Reply Call(string method, string path, object body = null, string key = "admin", string baseUrl = null,
        IDictionary<string, string> headers = null)
    {
        var msg = new HttpRequestMessage(new HttpMethod(method), (baseUrl ?? $"http://127.0.0.1:{HttpPort}") + path);
        if (body != null)
            msg.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        string k = key == "admin" ? AdminKey : key;
        if (k != null) msg.Headers.Add("X-Api-Key", k);
        if (headers != null) foreach (var h in headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
        using var resp = Http.Send(msg);
        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return new Reply((int)resp.StatusCode, text, resp.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>Waits until the condition holds (polling every 100 ms), or fails after the timeout.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 15000, string what = "condition")
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) Assert.Fail("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Host.Stop();
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
