/*
 * Checks that alarm acknowledgement on the visu port is limited to the blocks a user's role
 * grants, and that on/off texts sent with the Modbus tag routes are stored on the tag. For the
 * gateway, it checks that an HTTP server connection takes Basic auth only from its allowed address
 * range and that an interval bridge keeps resending an unchanged value. It also checks that MQTT
 * over TLS connects only when the pinned certificate hash matches. Each test creates its own tags,
 * blocks, roles, users, ports and connections under fresh names, because they share one running
 * server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace DormeLor.Tests;

public partial class AlarmSignalTests
{
    [Fact]
    public void Ack_of_a_tag_outside_the_users_blocks_is_refused_on_the_visu_port()
    {
        // One tag goes into the block the role will grant and the other into a block it will not.
        string mine = NewTag("alm_scope_in"), other = NewTag("alm_scope_out");
        Assert.Equal(200, _s.Call("PUT", "/api/visu/blocks", new { blocks = new object[] {
            new { id = 0, name = "AckIn", tags = new[] { mine } }, new { id = 0, name = "AckOut", tags = new[] { other } } } }).Status);
        // The id the server gave "AckIn" is read back by name, because the role has to refer to
        // it.
        int block = _s.Call("GET", "/api/visu/blocks").Json.GetProperty("blocks").EnumerateArray()
            .First(b => b.GetProperty("name").GetString() == "AckIn").GetProperty("id").GetInt32();
        // The role holds the alarms.ack permission, so a refusal below can only come from the
        // block scope, not from a missing permission.
        Assert.Equal(200, _s.Call("POST", "/api/roles", new { name = "AckRole", permissions = new[] { "values.view", "alarms.ack" }, allBlocks = false, blocks = new[] { block } }).Status);
        Assert.Equal(200, _s.Call("POST", "/api/users", new { username = "ack-user", roleName = "AckRole", password = "Ack-Test-1", manageServer = false }).Status);
        // The out-of-scope tag is raised from 10 to 90 across the limit set in between, so it has
        // a real ALARM_HIGH that an acknowledgement could act on.
        Set(other, 10);
        Limits(other, null, 80);
        Set(other, 90);
        WaitStatus(other, "ALARM_HIGH");

        // The visu listener gets a free port and is switched off again in the finally block even
        // when an assertion fails.
        int port = ServerFixture.FreePort();
        Assert.Equal(200, _s.Call("PUT", "/api/settings/visu", new { enabled = true, port }).Status);
        try
        {
            var login = VisuTests.Visu(port, "POST", "/api/login", new { username = "ack-user", password = "Ack-Test-1" }, null);
            // The key returned by the password change, not the login key, is the one used for the
            // acknowledgement calls.
            string key = VisuTests.Visu(port, "POST", "/api/me/password", new { oldPassword = "Ack-Test-1", newPassword = "Ack-Test-2" },
                login.Json.GetProperty("apiKey").GetString()).Json.GetProperty("apiKey").GetString();
            var refused = VisuTests.Visu(port, "POST", "/api/alarms/ack", new { opcItemId = other }, key);
            Assert.Equal("OutOfScope", refused.Json.GetProperty("error").GetString());
            // The refused acknowledgement leaves the alarm unacknowledged, so the scope check runs
            // before the driver is reached.
            Assert.False(Status(other).Value.GetProperty("acked").GetBoolean());
            // The own block's tag passes the scope and reaches the driver (no alarm to acknowledge there).
            Assert.Equal(409, VisuTests.Visu(port, "POST", "/api/alarms/ack", new { opcItemId = mine }, key).Status);
        }
        finally { _s.Call("PUT", "/api/settings/visu", new { enabled = false }); }
    }

    [Fact]
    public void On_off_texts_set_through_the_tag_routes_show_on_the_tag()
    {
        // Builds a simulated Modbus coil tag whose only varying parts are the item id and the on
        // and off texts.
        object Body(string item, string on, string off) => new { opcItemId = item, host = "127.0.0.1", port = 1, slaveId = 1, registerType = "Coil",
            address = 3, dataType = "Bool", registerCount = 1, isSimulated = true, initialValue = "0", accessRights = 3, pollIntervalMs = 200, boolOn = on, boolOff = off };
        // The POST sends only "alm_bool", but the tag is then addressed by this full id, which the
        // PUT also passes as opcItemId.
        string id = "ModbusTcp.Modbus_127.0.0.1_1.alm_bool";
        var r = _s.Call("POST", "/api/drivers/modbus/tags", Body("alm_bool", "Run", "Stop"));
        // Creation answers 201 and the update below answers 200; the body is shown when either
        // differs.
        Assert.True(r.Status == 201, r.Body);
        var tag = _s.Call("GET", "/api/tags/" + id).Json;
        Assert.Equal(("Run", "Stop"), (tag.GetProperty("boolOn").GetString(), tag.GetProperty("boolOff").GetString()));
        r = _s.Call("PUT", "/api/drivers/modbus/tags", Body(id, "Open", "Shut|x"));
        Assert.True(r.Status == 200, r.Body);
        tag = _s.Call("GET", "/api/tags/" + id).Json;
        // The "|" in "Shut|x" is stored as "/", so texts come back with the pipe replaced.
        Assert.Equal(("Open", "Shut/x"), (tag.GetProperty("boolOn").GetString(), tag.GetProperty("boolOff").GetString()));
    }
}

public partial class GatewayTests
{
    /// <summary>Requests from 127.0.0.2 (in the loopback range), to tell an allowed address from 127.0.0.1.</summary>
    private static readonly HttpClient From2 = new(new SocketsHttpHandler
    {
        ConnectCallback = async (c, ct) =>
        {
            // Port 0 lets the system choose the source port; only the source address is fixed at
            // 127.0.0.2.
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            s.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            await s.ConnectAsync(c.DnsEndPoint, ct);
            return new NetworkStream(s, true);
        }
    });

    /// <summary>
    /// A call without a body is a GET and one with a body is a POST of JSON. A null userPass sends
    /// no Authorization header at all, and otherwise the header carries "Basic " plus the UTF-8
    /// base64 of the string as given.
    /// </summary>
    private static ServerFixture.Reply Basic(HttpClient http, int port, string userPass, string body = null)
    {
        var msg = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}/auth");
        if (body != null) msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (userPass != null) msg.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userPass)));
        using var r = http.Send(msg);
        // The reply's third value is passed as null.
        return new ServerFixture.Reply((int)r.StatusCode, r.Content.ReadAsStringAsync().Result, null);
    }

    [Fact]
    public void HttpServer_takes_basic_auth_only_from_allowed_addresses()
    {
        int port = ServerFixture.FreePort();
        int id = Conn("HttpServer", "gwAuth", "/auth", port, new { path = "/auth", user = "ops", password = "a:b", allowIps = "127.0.0.2/32" });
        Tags(id, new { name = "v", path = "v", dataType = "Int32" });
        // Waits up to 15 s for the listener; an unauthenticated GET answering 401 means it is up,
        // and connection errors count as not yet ready.
        ServerFixture.WaitFor(() => { try { return Basic(From2, port, null).Status == 401; } catch { return false; } }, 15000, "listener");
        // "ops:a:c" differs only in the password part and gets 401.
        Assert.Equal(401, Basic(From2, port, "ops:a:c", "{\"v\":1}").Status);
        Assert.Equal(200, Basic(From2, port, "ops:a:b", "{\"v\":5}").Status);
        Assert.Equal(403, Basic(_s.Http, port, "ops:a:b", "{\"v\":6}").Status);
        // The GET returns 5, so the refused body with 6 was never stored.
        Assert.Equal(5, Basic(From2, port, "ops:a:b").Json.GetProperty("v").GetInt32());
        // Values pairs the value text with its quality code; 192 is the quality the Siemens tests
        // treat as Good.
        Assert.Equal(("5", 192), Values(id)["v"]);
    }

    [Fact]
    public void Bridge_in_interval_mode_resends_an_unchanged_value()
    {
        int port = ServerFixture.FreePort();
        int id = Conn("HttpServer", "gwBrI", "/bri", port, new { path = "/bri" });
        Tags(id, new { name = "in", path = "v", dataType = "Float64" }, new { name = "out", path = "o", dataType = "Float64", writable = true });
        // With offset 1 the bridge sends input plus one, so the input 3 posted below reaches the
        // target as 4, and intervalMs 200 resends it about five times a second.
        var b = _s.Call("POST", "/api/gateway/bridges", new { source = "HttpServer.gwBrI.in", target = "HttpServer.gwBrI.out", mode = "interval", intervalMs = 200, offset = 1 });
        Assert.True(b.Status == 200, b.Body);
        // The device POST of v=3 also serves as the readiness probe, so it is retried until the
        // listener accepts it.
        ServerFixture.WaitFor(() => { try { return Device("POST", port, "/bri", "{\"v\":3}", "application/json", null).Status == 200; } catch { return false; } },
            15000, "listener");
        System.Text.Json.JsonElement Rule() => _s.Call("GET", "/api/gateway/bridges").Json.GetProperty("bridges").EnumerateArray()
            .Single(r => r.GetProperty("source").GetString() == "HttpServer.gwBrI.in");
        // The count must rise by at least three after the first send while the input stays at 3.
        // This proves interval mode resends an unchanged value; at 200 ms, three sends take about
        // 600 ms of the 5 s allowed.
        ServerFixture.WaitFor(() => Rule().GetProperty("count").GetInt32() > 0, 5000, "first send");
        int first = Rule().GetProperty("count").GetInt32();
        ServerFixture.WaitFor(() => Rule().GetProperty("count").GetInt32() >= first + 3, 5000, "repeated sends");
        Assert.Equal("4", Rule().GetProperty("lastValue").ToString());
    }

    [Fact]
    public void Mqtt_tls_connects_only_to_the_pinned_certificate()
    {
        using var rsa = RSA.Create(2048);
        // The self-signed certificate is valid from a day before to a day after now, so small
        // clock differences do not matter.
        using var cert = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The pin is the uppercase hex SHA-256 of the certificate's DER bytes, 64 characters long.
        string dir = Path.Combine(_s.DataDir, "tls"), pin = Convert.ToHexString(SHA256.HashData(cert.RawData));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "c.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "k.pem"), rsa.ExportRSAPrivateKeyPem());
        int port = ServerFixture.FreePort();
        File.WriteAllText(Path.Combine(dir, "m.conf"), $"listener {port} 127.0.0.1\nallow_anonymous true\ncertfile {dir}/c.pem\nkeyfile {dir}/k.pem\n");
        // The broker's executable path comes from the DORMELOR_TEST_MOSQUITTO variable, and the
        // broker is killed in finally whatever happens.
        var broker = Start(ServerFixture.Env("DORMELOR_TEST_MOSQUITTO"),
            "-c", Path.Combine(dir, "m.conf"));
        try
        {
            int good = Conn("Mqtt", "gwTlsPin", "127.0.0.1", port, new { tls = "pin", pin });
            // The wrong pin has the right length, 64 hex characters, but matches no certificate.
            int bad = Conn("Mqtt", "gwTlsBadPin", "127.0.0.1", port, new { tls = "pin", pin = new string('A', 64) });
            Tags(good, new { name = "t", topic = "gwt/tls", dataType = "Int32" });
            // mosquitto_pub trusts the same certificate as its CA and uses --insecure to skip the
            // host name check. The feed publishes 7 until the pinned connection reports that
            // value.
            WaitValue(good, "t", "7", feed: () => Run("mosquitto_pub", "-p", port.ToString(), "--cafile", Path.Combine(dir, "c.pem"), "--insecure", "-t", "gwt/tls", "-m", "7"));
            // The badly pinned connection must reach status "error" against the same broker.
            ServerFixture.WaitFor(() => _s.Call("GET", "/api/gateway/connections").Json.GetProperty("connections").EnumerateArray()
                .Any(c => c.GetProperty("id").GetInt32() == bad && c.GetProperty("status").GetString() == "error"), 15000, "pin refused");
        }
        finally { broker.Kill(); }
    }
}
