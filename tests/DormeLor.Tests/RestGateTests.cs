/*
 * Drives the running server through the shared ServerFixture to check the API gate. It covers a
 * missing or unknown key, a non-admin key on the admin port, the login lockout and its audit
 * entry, and plain HTTP refused from a non-loopback source while HTTPS is served. It also checks
 * SimpleJson directly. All tests share one server, so user and probe names must stay unique. Being
 * internal static, NonAdminKey can be reused by other test classes in the assembly.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DormeLor.Config;
using DormeLor.Json;
using DormeLor.Platform;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// xUnit runs every class in the "server" collection one after another against the same fixture, so
/// users, lockouts and audit rows build up in one server.
/// </summary>
[Collection("server")]
public class RestGateTests
{
    private readonly ServerFixture _s;
    public RestGateTests(ServerFixture s) => _s = s;

    /// <summary>An Operator (no server management) created through the API; its key is read as the program stores it.</summary>
    internal static string NonAdminKey(ServerFixture s, string name)
    {
        // The Operator is created with the fixture's default credentials, because the new user has
        // no key yet.
        var created = s.Call("POST", "/api/users", new { username = name, roleName = "Operator", password = "Oper-Test-1", manageServer = false });
        Assert.Equal(200, created.Status);
        // The key is read from the config database at AppPaths.ConfigDb rather than through login,
        // because login on the admin port is refused for a non-admin, as the next test asserts.
        using var db = new ConfigDatabase(AppPaths.ConfigDb);
        db.Open();
        // ValidateUser hands the stored key back through its first out parameter; the other two
        // outputs are discarded.
        Assert.True(db.ValidateUser(name, "Oper-Test-1", out string key, out _, out _));
        return key;
    }

    [Fact]
    public void Requests_without_a_valid_key_get_401_and_a_non_admin_gets_403_on_the_admin_port()
    {
        // A request with no key and one with an unknown key both get 401 on an ordinary route,
        // before any role check.
        Assert.Equal(401, _s.Call("GET", "/api/tags", key: null).Status);
        Assert.Equal(401, _s.Call("GET", "/api/tags", key: "no-such-key").Status);

        string oper = NonAdminKey(_s, "gate-operator");
        // Login on the admin port is refused, and a key does not open it either (not even the public status).
        var login = _s.Call("POST", "/api/login", new { username = "gate-operator", password = "Oper-Test-1" }, key: null);
        Assert.Equal(403, login.Status);
        var st = _s.Call("GET", "/api/status", key: oper);
        Assert.Equal(403, st.Status);
        // The "AdminOnly" error field tells this admin-port refusal apart from a plain 401 for a
        // bad key.
        Assert.Equal("AdminOnly", st.Json.GetProperty("error").GetString());
        // Logout still answers 200 for the Operator key, so logout is not behind the admin-only
        // gate.
        Assert.Equal(200, _s.Call("POST", "/api/logout", key: oper).Status);
    }

    [Fact]
    public void Five_failed_logins_lock_the_name_for_five_minutes_with_one_audit_entry()
    {
        var bad = new { username = "lock-probe", password = "wrong-password" };
        // Each of the five wrong passwords still gets 401; the lock only shows on the next
        // attempt.
        for (int i = 0; i < 5; i++) Assert.Equal(401, _s.Call("POST", "/api/login", bad, key: null).Status);
        // The request is built by hand with no key and with the name in other case ("LOCK-probe").
        // A 429 therefore shows the lock matches names case-insensitively and ignores the password
        // once set.
        var msg = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{_s.HttpPort}/api/login")
        { Content = new StringContent("{\"username\":\"LOCK-probe\",\"password\":\"x\"}") };
        using var locked = _s.Http.Send(msg);
        Assert.Equal(429, (int)locked.StatusCode);
        // Retry-After is in seconds: five minutes is 300, and the lower bound of 290 allows for
        // the time the earlier calls took.
        Assert.InRange(int.Parse(locked.Headers.GetValues("Retry-After").Single()), 290, 300);
        string audit = _s.Call("GET", "/api/audit?limit=200").Body;
        // The raw audit body is searched for LOGIN_BLOCKED, so exactly one match means six
        // attempts produced a single block entry, not one per failure.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(audit, "LOGIN_BLOCKED"));
    }

    [Fact]
    public void Plain_http_from_a_network_address_is_refused_while_https_from_it_is_served()
    {
        // A client bound to this machine's own network address and connecting to 127.0.0.1 is
        // neither loopback nor the server's local address: the "local" HTTP mode must refuse it.
        IPAddress own = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        // The test fails rather than skips when the machine has only loopback IPv4 addresses.
        Assert.True(own != null, "this test needs a non-loopback IPv4 address on the machine");
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            ConnectCallback = async (ctx, ct) =>
            {
                var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Bind(new IPEndPoint(own, 0));
                await sock.ConnectAsync(IPAddress.Loopback, ctx.DnsEndPoint.Port, ct);
                return new NetworkStream(sock, true);
            }
        });
        // The status route needs no key, so a 403 here comes from the HTTP mode, not from
        // authentication.
        var plain = http.GetAsync($"http://127.0.0.1:{_s.HttpPort}/api/status").Result;
        Assert.Equal(403, (int)plain.StatusCode);
        Assert.Contains("HttpsRequired", plain.Content.ReadAsStringAsync().Result);
        // The same client and source address get 200 on the HTTPS port; certificate validation is
        // switched off above, so the server's certificate need not chain to a trusted root.
        Assert.Equal(200, (int)http.GetAsync($"https://127.0.0.1:{_s.HttpsPort}/api/status").Result.StatusCode);
    }

    [Fact]
    public void SimpleJson_round_trips_the_shapes_handlers_rely_on()
    {
        // Keys of mixed case, a non-ASCII and quoted string, an int, a double, NaN, a bool, a null
        // and a nested list with an object cover the value kinds handlers receive.
        string text = SimpleJson.Serialize(new Dictionary<string, object>
        {
            ["Name"] = "ž\"x", ["n"] = 42, ["d"] = 1.5, ["nan"] = double.NaN, ["on"] = true, ["none"] = null,
            ["list"] = new List<object> { 1, "a", new Dictionary<string, object> { ["k"] = false } },
        });
        var d = SimpleJson.DeserializeObject<Dictionary<string, object>>(text);
        Assert.Equal("ž\"x", d["name"]);                  // keys ignore case
        // Whole numbers come back as long (42L), not int, so handlers must convert from Int64.
        Assert.Equal(42L, d["n"]);
        Assert.Equal(1.5, d["d"]);
        // NaN has no JSON form and is read back as null.
        Assert.Null(d["nan"]);
        Assert.Equal(true, d["on"]);
        // A null value keeps its key rather than being dropped from the object.
        Assert.True(d.ContainsKey("none") && d["none"] == null);
        var list = Assert.IsType<List<object>>(d["list"]);
        // Items of a nested list keep their kinds, with whole numbers again as long.
        Assert.Equal(new object[] { 1L, "a" }, list.Take(2));
        Assert.Equal(false, Assert.IsType<Dictionary<string, object>>(list[2])["k"]);

        // Typed objects: names ignore case, numbers may come as strings; bad text gives null.
        var tag = SimpleJson.DeserializeObject<DormeLor.Api.Models.HttpTagConfig>("{\"opcItemId\":\"t1\",\"PollIntervalMs\":\"250\"}");
        // The string "250" is parsed into the int PollIntervalMs, and the camelCase key
        // "opcItemId" still fills OpcItemId.
        Assert.Equal(("t1", 250), (tag.OpcItemId, tag.PollIntervalMs));
        // Serializing writes the declared PascalCase name "OpcItemId", not the camelCase spelling
        // that was read.
        Assert.Contains("\"OpcItemId\":\"t1\"", SimpleJson.Serialize(tag));
        // Malformed text gives null instead of throwing.
        Assert.Null(SimpleJson.DeserializeObject<Dictionary<string, object>>("{not json"));
        // A JSON object where a list is expected also gives null.
        Assert.Null(SimpleJson.DeserializeObject<List<object>>("{\"a\":1}"));
    }
}
