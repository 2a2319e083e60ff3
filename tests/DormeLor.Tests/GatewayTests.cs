/*
 * Exercises the gateway drivers against real peers: an MQTT broker reached with the mosquitto
 * command-line tools, local HTTP listeners and the program's own HTTP server listeners. Conn and
 * Tags set up a connection through the REST API. Values and WaitValue poll its tag list until the
 * expected value and quality appear, repeating feed actions because a driver reloaded after a save
 * may not be subscribed yet. Writes go through /api/drivers/write and are checked on the peer
 * side. GatewayPayloadRuleTests calls the payload, conversion and Sparkplug decoding classes
 * directly, without a server, and reuses SpPayload to build protobuf input.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using DormeLor.Drivers.Gateway;
using Xunit;

namespace DormeLor.Tests;

/// <summary>Gateways (MQTT, Sparkplug B, HTTP server/client, learning, bridges, REST) through the started program.</summary>
[Collection("server")]
public partial class GatewayTests
{
    private readonly ServerFixture _s;
    public GatewayTests(ServerFixture s) => _s = s;

    /// <summary>
    /// The broker port comes from the environment that the gateway setup script prepares; without
    /// it the MQTT tests fail with this message rather than hang.
    /// </summary>
    private static int MqttPort => int.TryParse(Environment.GetEnvironmentVariable("DORMELOR_TEST_MQTT_PORT"), out int p)
        ? p : throw new InvalidOperationException("DORMELOR_TEST_MQTT_PORT not set: source .ci/setup-gateway.sh first");

    private int Conn(string type, string name, string host, int port, object config, int pollMs = 1000)
    {
        // Creates an active connection of the given gateway type; host and port mean different
        // things per type, and config carries the type-specific options.
        var r = _s.Call("POST", "/api/gateway/connections", new { type, name, host, port, pollInterval = pollMs, active = true, config });
        Assert.True(r.Status == 200, r.Body);
        return r.Json.GetProperty("id").GetInt32();
    }

    private void Tags(int connectionId, params object[] tags)
    {
        // Saves all the given tags in one bulk call and requires both HTTP 200 and success true in
        // the body.
        var r = _s.Call("POST", "/api/gateway/tags/bulk", new { connectionId, tags });
        Assert.True(r.Status == 200 && r.Json.GetProperty("success").GetBoolean(), r.Body);
    }

    /// <summary>Tag name → (value text, quality) as GET /api/gateway/connections/{id}/tags lists them.</summary>
    private Dictionary<string, (string Value, int Quality)> Values(int connectionId)
    {
        var r = _s.Call("GET", $"/api/gateway/connections/{connectionId}/tags");
        Assert.True(r.Status == 200, r.Body);
        // The value is kept as JSON text via ToString, so numbers compare as strings such as
        // "21.5". A duplicate tag name would make ToDictionary throw.
        return r.Json.GetProperty("tags").EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString(),
            t => (t.GetProperty("value").ToString(), t.GetProperty("quality").GetInt32()));
    }

    /// <summary>Waits for a tag's value and quality; <paramref name="feed"/> is repeated meanwhile
    /// (a driver reloaded after a save may not have subscribed yet).</summary>
    private void WaitValue(int conn, string tag, string value, int quality = 192, Action feed = null)
    {
        (string, int) last = default;
        // Polls every 300 ms for up to 20 s, calling feed before each read so that publishes
        // missed before a subscription are sent again.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 20000; Thread.Sleep(300))
        {
            feed?.Invoke();
            // The tuple assignment records the last value seen for the failure message; the
            // comparison needs both the value and the quality to match.
            if (Values(conn).TryGetValue(tag, out var v) && (last = v) == (value, quality)) return;
        }
        // On timeout the message includes the tag list and all connections, so the failure shows
        // the driver status.
        Assert.Fail($"{tag}: wanted {value} q{quality}, last {last} " + _s.Call("GET", $"/api/gateway/connections/{conn}/tags").Body + _s.Call("GET", "/api/gateway/connections").Body);
    }

    private static Process Start(string file, params string[] args)
    {
        // Both streams are redirected so callers can read the tool's output and error text.
        var si = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) si.ArgumentList.Add(a);
        return Process.Start(si);
    }

    private static string Run(string file, params string[] args)
    {
        var p = Start(file, args);
        // Stdout is read to the end before waiting, so a full output pipe cannot block the child
        // while the test waits for it to exit.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, file + " " + string.Join(" ", args) + ": " + p.StandardError.ReadToEnd());
        return o;
    }

    /// <summary>
    /// Publishes a text message with mosquitto_pub; Run fails the test if the tool exits non-zero.
    /// </summary>
    private static void Pub(int port, string topic, string msg) => Run("mosquitto_pub", "-p", port.ToString(), "-t", topic, "-m", msg);

    [Fact]
    public void Mqtt_values_write_and_broker_loss()
    {
        // statusTopic makes the driver publish its state there, and the test waits until it reads
        // "online".
        int id = Conn("Mqtt", "gwMqtt", "127.0.0.1", MqttPort, new { statusTopic = "gwt/status" });
        Tags(id, new { name = "temp", topic = "gwt/line1", path = "temp", dataType = "Float32", scale = 2.0 },
            new { name = "cmd", topic = "gwt/cmd", path = "", dataType = "Int32", writable = true });
        ServerFixture.WaitFor(() => Run("mosquitto_sub", "-p", MqttPort.ToString(), "-t", "gwt/status", "-C", "1", "-W", "5").Trim() == "online", 15000, "online");
        // Scale 2.0 is applied on read: path temp in the JSON holds 21.5, so the tag shows 43.
        WaitValue(id, "temp", "43", feed: () => Pub(MqttPort, "gwt/line1", "{\"temp\":21.5}"));
        // A write publishes to topic + "/set".
        var sub = Start("mosquitto_sub", "-p", MqttPort.ToString(), "-t", "gwt/cmd/set", "-C", "1", "-W", "10");
        // Gives mosquitto_sub time to subscribe before the write is published.
        Thread.Sleep(500);
        var w = _s.Call("POST", "/api/drivers/write/Mqtt.gwMqtt.cmd", new { value = 7 });
        Assert.True(w.Status == 200, w.Body);
        // ReadToEnd returns after one message (-C 1) or the 10 s limit (-W 10); the published
        // payload must be just the value.
        Assert.Equal("7", sub.StandardOutput.ReadToEnd().Trim());

        // Broker gone → communication-failure quality; back → reconnect and values again.
        int port = ServerFixture.FreePort();
        string conf = Path.Combine(_s.DataDir, "mq.conf");
        // A private broker on a free port, set up by this generated config, can be killed without
        // disturbing the shared broker.
        File.WriteAllText(conf, $"listener {port} 127.0.0.1\nallow_anonymous true\n");
        string bin = ServerFixture.Env("DORMELOR_TEST_MOSQUITTO");
        var broker = Start(bin, "-c", conf);
        try
        {
            int id2 = Conn("Mqtt", "gwMqttLoss", "127.0.0.1", port, new { });
            Tags(id2, new { name = "t", topic = "gwt/loss", dataType = "Int32" });
            WaitValue(id2, "t", "1", feed: () => Pub(port, "gwt/loss", "1"));
            broker.Kill();
            broker.WaitForExit();
            // With the broker gone the last value 1 is kept, but its quality drops to 24, the code
            // the driver uses when it cannot communicate.
            WaitValue(id2, "t", "1", 24);
            broker = Start(bin, "-c", conf);
            // Publishing may throw while the new broker is starting, so the feed swallows errors
            // and WaitValue keeps retrying until the reconnected driver reads 2.
            WaitValue(id2, "t", "2", feed: () => { try { Pub(port, "gwt/loss", "2"); } catch { } });
        }
        finally { broker.Kill(); }
    }

    private ServerFixture.Reply Device(string method, int port, string path, string body, string contentType, string token)
    {
        // Calls a gateway HTTP listener directly rather than the REST API, with an optional bearer
        // token.
        var msg = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
        if (body != null) msg.Content = new StringContent(body, System.Text.Encoding.UTF8, contentType);
        if (token != null) msg.Headers.Add("Authorization", "Bearer " + token);
        using var r = _s.Http.Send(msg);
        // The reply's content type is not kept and is passed as null.
        return new ServerFixture.Reply((int)r.StatusCode, r.Content.ReadAsStringAsync().Result, null);
    }

    [Fact]
    public void HttpServer_takes_json_and_csv_with_token_and_serves_values()
    {
        int port = ServerFixture.FreePort();
        // For HttpServer the host is the listening path and the port the listener port; staleSec 2
        // sets how long a value stays Good without new data.
        int id = Conn("HttpServer", "gwHs", "/dev", port, new { path = "/dev", token = "s3cret", staleSec = 2 });
        Tags(id, new { name = "temp", path = "temp", dataType = "Float64" },
            new { name = "b", topic = "csv", path = "b", dataType = "Int32", format = "csv" });
        // An unauthenticated POST answered with 401 shows both that the listener is up and that
        // the token is enforced, so this is also the readiness check.
        ServerFixture.WaitFor(() => { try { return Device("POST", port, "/dev", "{}", "application/json", null).Status == 401; } catch { return false; } },
            15000, "listener");
        Assert.Equal(200, Device("POST", port, "/dev", "{\"temp\":21.5}", "application/json", "s3cret").Status);
        // The CSV tag's topic csv is posted to /dev/csv; with semicolon separators and path b, the
        // last row wins and gives 4.
        Assert.Equal(200, Device("PUT", port, "/dev/csv", "a;b\n1;2\n3;4\n", "text/csv", "s3cret").Status);
        var v = Values(id);
        Assert.Equal(("21.5", 192), v["temp"]);
        Assert.Equal(("4", 192), v["b"]);
        var get = Device("GET", port, "/dev", null, null, "s3cret");
        // GET on the same path serves the current tag values as JSON numbers.
        Assert.Equal(21.5, get.Json.GetProperty("temp").GetDouble());
        Assert.Equal(4, get.Json.GetProperty("b").GetInt32());
        // No data for staleSec: the value stays but loses Good quality.
        ServerFixture.WaitFor(() => Values(id)["temp"].Quality != 192, 8000, "stale");
    }

    [Fact]
    public void HttpClient_polls_writes_takes_legacy_tags_and_marks_unreachable()
    {
        int port = ServerFixture.FreePort();
        // Collects the path and body of every PUT that reaches the fake device, for the write
        // assertion.
        var written = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var server = new System.Net.HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // A minimal device on a free port answers /api/data with a nested JSON holding 5 and
        // everything else with an empty object. It exits when GetContext throws after Stop.
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                System.Net.HttpListenerContext ctx;
                try { ctx = server.GetContext(); } catch { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                if (ctx.Request.HttpMethod == "PUT") written.Enqueue(ctx.Request.Url.AbsolutePath + " " + body);
                var reply = System.Text.Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/api/data" ? "{\"m\":{\"x\":5}}" : "{}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(reply);
                ctx.Response.Close();
            }
        });
        // An Http client connection polls every 200 ms under this base URL; host and port are left
        // empty because the URL carries them.
        int id = Conn("Http", "gwHc", "", 0, new { url = $"http://127.0.0.1:{port}/api" }, 200);
        // The topic data is joined to the base URL, giving /api/data, and m.x selects 5. A write
        // expands {name} and {value} in the URL and body templates.
        Tags(id, new { name = "x", topic = "data", path = "m.x", dataType = "Int32", writable = true,
            writeMethod = "PUT", writeUrl = "set/{name}", writeBody = "{\"v\":{value}}" });
        WaitValue(id, "x", "5");
        var w = _s.Call("POST", "/api/drivers/write/Http.gwHc.x", new { value = 9 });
        Assert.True(w.Status == 200, w.Body);
        // Writing 9 to x must produce a PUT to /api/set/x with the body template filled in.
        Assert.Contains("/api/set/x {\"v\":9}", written);
        // The legacy route stores a tag of the connection its item id names, with a full URL; the reloaded driver polls it.
        var legacy = new { OpcItemId = "Http.gwHc.y", Url = $"http://127.0.0.1:{port}/api/data", Method = "GET", JsonPath = "m.x", DataType = "Float32" };
        // The legacy tag route takes a full URL and finds its connection from the middle part of
        // OpcItemId, gwHc, which is why y appears on this connection.
        Assert.Equal(201, _s.Call("POST", "/api/drivers/http/tags", legacy).Status);
        WaitValue(id, "y", "5");
        Assert.Contains(_s.Call("GET", "/api/drivers/http/tags").Json.EnumerateArray(),
            t => t.GetProperty("OpcItemId").GetString() == "Http.gwHc.y" && t.GetProperty("Method").GetString() == "GET");
        // The with expression copies the anonymous object with a new item id; naming a connection
        // that does not exist is answered with 500.
        Assert.Equal(500, _s.Call("POST", "/api/drivers/http/tags", legacy with { OpcItemId = "Http.nowhere.y" }).Status);

        server.Stop();
        // Once the device stops, x keeps 5 with quality 24 and the connection status becomes
        // error.
        WaitValue(id, "x", "5", 24);
        Assert.Contains(_s.Call("GET", "/api/gateway/connections").Json.GetProperty("connections").EnumerateArray(),
            c => c.GetProperty("id").GetInt32() == id && c.GetProperty("status").GetString() == "error");
    }

    [Fact]
    public void Rest_lists_saves_previews_and_deletes_without_echoing_secrets()
    {
        // Port 1 on the loopback address and a 60 s poll interval keep this connection from
        // reading anything during the test; only the REST handling is checked.
        int id = Conn("Http", "gwRest", "", 0, new { url = "http://127.0.0.1:1/api", token = "tok-secret" }, 60000);
        JsonElement Listed() => _s.Call("GET", "/api/gateway/connections").Json.GetProperty("connections").EnumerateArray()
            .FirstOrDefault(c => c.GetProperty("id").GetInt32() == id);
        var listed = _s.Call("GET", "/api/gateway/connections");
        // The token must never appear in the listing; config only reports hasToken.
        Assert.DoesNotContain("tok-secret", listed.Body);
        Assert.True(Listed().GetProperty("config").GetProperty("hasToken").GetBoolean());
        // A save with the secret left empty keeps it.
        var again = _s.Call("POST", "/api/gateway/connections", new { id, type = "Http", name = "gwRest", config = new { url = "http://127.0.0.1:1/api", token = "" } });
        Assert.True(again.Status == 200, again.Body);
        Assert.True(Listed().GetProperty("config").GetProperty("hasToken").GetBoolean());

        var tag = _s.Call("POST", "/api/gateway/tags", new { connectionId = id, name = "lt", topic = "legacy/v", path = "v" });
        Assert.True(tag.Status == 200, tag.Body);
        // The single-tag route returns the saved rows, and the first row's id is used later for
        // deletion.
        int tagId = tag.Json.GetProperty("saved")[0].GetProperty("id").GetInt32();
        var legacy = _s.Call("GET", "/api/drivers/http/tags");
        // Gateway tags also appear in the legacy HTTP tag listing, under the connection's item id
        // form and with their topic.
        Assert.Contains("Http.gwRest.lt", legacy.Body);
        Assert.Contains("legacy/v", legacy.Body);

        // Preview parses a sample body without a connection: entries lists every flattened path,
        // and tests evaluates given paths. Here a.b[-1] is the last element, which the flattened
        // listing names a.b[1].
        var prev = _s.Call("POST", "/api/gateway/preview", new { type = "Http", body = "{\"a\":{\"b\":[1,2.5]}}",
            tests = new[] { new { name = "t", path = "a.b[-1]" } } });
        Assert.True(prev.Status == 200, prev.Body);
        Assert.Contains(prev.Json.GetProperty("entries").EnumerateArray(),
            e => e.GetProperty("path").GetString() == "a.b[1]" && e.GetProperty("value").GetString() == "2.5");
        Assert.Contains("2.5", prev.Json.GetProperty("tests").ToString());

        Assert.Equal(200, _s.Call("DELETE", $"/api/gateway/tags/{tagId}").Status);
        // Deleting the only tag leaves the connection with an empty tag list.
        Assert.Empty(Values(id));
        Assert.Equal(200, _s.Call("DELETE", $"/api/gateway/connections/{id}").Status);
        // FirstOrDefault on a JsonElement sequence yields default(JsonElement), whose ValueKind is
        // Undefined, so this shows the connection is gone.
        Assert.Equal(JsonValueKind.Undefined, Listed().ValueKind);
        Assert.Equal(404, _s.Call("GET", "/api/gateway/nothing").Status);
    }

    /// <summary>A Sparkplug B payload (protobuf) as an edge node sends it: metrics of (name, alias, datatype, value).</summary>
    internal static byte[] SpPayload(ulong seq, params (string Name, ulong Alias, uint Type, object Value)[] metrics)
    {
        // Builds the protobuf by hand. Var writes a varint seven bits at a time with the high bit
        // as continuation, so 300 becomes 0xAC 0x02. Bytes writes a length-delimited field, whose
        // key is field number shifted left by 3 with wire type 2.
        var o = new MemoryStream();
        void Var(Stream s, ulong v) { for (; v >= 0x80; v >>= 7) s.WriteByte((byte)(v | 0x80)); s.WriteByte((byte)v); }
        void Bytes(Stream s, int field, byte[] b) { Var(s, (ulong)(field << 3 | 2)); Var(s, (ulong)b.Length); s.Write(b); }
        // Field 1 is written as a varint: payload timestamp first, then one length-delimited field
        // 2 per metric, and the sequence number as field 3 at the end.
        Var(o, 1 << 3); Var(o, 1700000000000);
        foreach (var m in metrics)
        {
            var ms = new MemoryStream();
            // A null name leaves out field 1, as data messages that refer to a metric only by
            // alias do.
            if (m.Name != null) Bytes(ms, 1, System.Text.Encoding.UTF8.GetBytes(m.Name));
            Var(ms, 2 << 3); Var(ms, m.Alias);
            Var(ms, 4 << 3); Var(ms, m.Type);
            switch (m.Value)
            {
                // The value field is chosen by CLR type. Float goes to field 12 as fixed 32-bit
                // (wire type 5) and double to field 13 as fixed 64-bit (wire type 1). Bool goes to
                // 14 and string to 15.
                case float f: Var(ms, 12 << 3 | 5); ms.Write(BitConverter.GetBytes(f)); break;
                case double d: Var(ms, 13 << 3 | 1); ms.Write(BitConverter.GetBytes(d)); break;
                case bool b: Var(ms, 14 << 3); Var(ms, b ? 1UL : 0); break;
                case string t: Bytes(ms, 15, System.Text.Encoding.UTF8.GetBytes(t)); break;
                // An int is cast to uint, so a negative value is sent as its 32-bit two's
                // complement in field 10. Other values are converted to ulong and sent in field
                // 11.
                case int i: Var(ms, 10 << 3); Var(ms, (uint)i); break;
                default: Var(ms, 11 << 3); Var(ms, Convert.ToUInt64(m.Value)); break;
            }
            Bytes(o, 2, ms.ToArray());
        }
        Var(o, 3 << 3); Var(o, seq);
        return o.ToArray();
    }

    private void PubBytes(string topic, byte[] payload)
    {
        // Binary payloads cannot be passed as a command-line argument, so each goes through a
        // uniquely named file in the data directory and mosquitto_pub -f.
        string f = Path.Combine(_s.DataDir, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(f, payload);
        Run("mosquitto_pub", "-p", MqttPort.ToString(), "-t", topic, "-f", f);
    }

    [Fact]
    public void Sparkplug_births_and_data_give_values_and_write_goes_out_as_dcmd()
    {
        int id = Conn("Mqtt", "gwSp", "127.0.0.1", MqttPort, new { format = "sparkplug" });
        // The + in the topics matches any node segment. The speed path uses the quoted bracket
        // form because the metric name contains a slash.
        Tags(id, new { name = "temp", topic = "spBv1.0/G1/+/E1", path = "Temp", dataType = "Float64" },
            new { name = "speed", topic = "spBv1.0/G1/+/E1/D1", path = "[\"Motor/Speed\"]", dataType = "Float32", writable = true });
        // The birth messages define aliases: NBIRTH gives Temp alias 1 and DBIRTH gives
        // Motor/Speed alias 2. The DDATA then carries only alias 2, so 3.25 can reach speed only
        // through the alias learned from the birth.
        WaitValue(id, "speed", "3.25", feed: () =>
        {
            PubBytes("spBv1.0/G1/NBIRTH/E1", SpPayload(0, ("bdSeq", 0, 8, 0UL), ("Temp", 1, 10, 20.5)));
            PubBytes("spBv1.0/G1/DBIRTH/E1/D1", SpPayload(1, ("Motor/Speed", 2, 9, 1.5f)));
            PubBytes("spBv1.0/G1/DDATA/E1/D1", SpPayload(2, (null, 2, 9, 3.25f)));
        });
        Assert.Equal(("20.5", 192), Values(id)["temp"]);

        // -F %x prints the binary payload as hex, which is then turned back into bytes and decoded
        // with the driver's own decoder.
        var sub = Start("mosquitto_sub", "-p", MqttPort.ToString(), "-t", "spBv1.0/G1/DCMD/E1/D1", "-C", "1", "-W", "10", "-F", "%x");
        Thread.Sleep(500);
        var w = _s.Call("POST", "/api/drivers/write/Mqtt.gwSp.speed", new { value = 9 });
        Assert.True(w.Status == 200, w.Body);
        // A write to a device tag goes out as DCMD on the device topic, named by the full metric
        // name.
        var cmd = Sparkplug.Decode(Convert.FromHexString(sub.StandardOutput.ReadToEnd().Trim()), out _, out var err);
        Assert.True(cmd != null, err);
        Assert.Equal("Motor/Speed", cmd[0].Name);
        Assert.Equal(9.0, Convert.ToDouble(cmd[0].Value));

        // An alias never born asks the node for a rebirth.
        sub = Start("mosquitto_sub", "-p", MqttPort.ToString(), "-t", "spBv1.0/G1/NCMD/E1", "-C", "1", "-W", "10", "-F", "%x");
        Thread.Sleep(500);
        // Alias 99 was never defined in a birth, so the driver publishes an NCMD asking the node
        // to rebirth instead of storing a value.
        PubBytes("spBv1.0/G1/DDATA/E1/D1", SpPayload(3, (null, 99, 9, 1f)));
        cmd = Sparkplug.Decode(Convert.FromHexString(sub.StandardOutput.ReadToEnd().Trim()), out _, out _);
        Assert.Equal("Node Control/Rebirth", cmd[0].Name);
    }

    [Fact]
    public void Learning_creates_tags_up_to_the_limit_that_keep_reading_text()
    {
        int port = ServerFixture.FreePort();
        // With autoTags the listener creates a tag for each value it finds in the text body, but
        // maxAutoTags 2 stops after two.
        int id = Conn("HttpServer", "gwLearn", "/learn", port, new { path = "/learn", autoTags = true, maxAutoTags = 2, format = "text" });
        // The first accepted post both proves the listener is up and triggers learning from three
        // lines, of which only two become tags.
        ServerFixture.WaitFor(() => { try { return Device("POST", port, "/learn", "temp: 21\nhum: 40\npress: 1000", "text/plain", null).Status == 200; } catch { return false; } },
            15000, "listener");
        ServerFixture.WaitFor(() => Values(id).Count == 2, 5000, "learned tags");
        Assert.Equal(200, Device("POST", port, "/learn", "temp: 22\nhum: 41\npress: 1001", "text/plain", null).Status);
        var v = Values(id);
        Assert.Equal(2, v.Count);
        // The second post updates the learned temp and hum to 22 and 41, and press still does not
        // become a tag. Sorting by value text makes the order fixed.
        Assert.Equal(new[] { ("22", 192), ("41", 192) }, v.Values.OrderBy(x => x.Value));
    }

    [Fact]
    public void Bridge_copies_a_scaled_source_to_a_device_owned_target()
    {
        int port = ServerFixture.FreePort();
        int src = Conn("HttpServer", "gwBrSrc", "/br", port, new { path = "/br" });
        Tags(src, new { name = "in", path = "v", dataType = "Float64" });
        int dst = Conn("Mqtt", "gwBrDst", "127.0.0.1", MqttPort, new { });
        Tags(dst, new { name = "out", topic = "gwt/bridge", dataType = "Float64", writable = true });
        var items = _s.Call("GET", "/api/gateway/items");
        // The bridge target is checked in the item list first, since a bridge refers to items by
        // driver, connection and tag name.
        Assert.Contains("Mqtt.gwBrDst.out", items.Body);
        // The bridge writes source times scale plus offset to the target: a posted v of 10 becomes
        // 10 * 2 + 1 = 21, which appears on the target's /set topic.
        var b = _s.Call("POST", "/api/gateway/bridges", new { source = "HttpServer.gwBrSrc.in", target = "Mqtt.gwBrDst.out", scale = 2, offset = 1 });
        Assert.True(b.Status == 200, b.Body);
        Assert.Contains("HttpServer.gwBrSrc.in", _s.Call("GET", "/api/gateway/bridges").Body);

        // Waits until the MQTT target connection reports running, so the bridged write is not lost
        // before the broker connection exists.
        ServerFixture.WaitFor(() => _s.Call("GET", "/api/gateway/connections").Json.GetProperty("connections").EnumerateArray()
            .Any(c => c.GetProperty("id").GetInt32() == dst && c.GetProperty("status").GetString() == "running"), 15000, "broker connection");
        var sub = Start("mosquitto_sub", "-p", MqttPort.ToString(), "-t", "gwt/bridge/set", "-C", "1", "-W", "15");
        Thread.Sleep(1000);
        // The post is retried until the source listener accepts it; the subscriber started before
        // it then receives the bridged value.
        ServerFixture.WaitFor(() => { try { return Device("POST", port, "/br", "{\"v\":10}", "application/json", null).Status == 200; } catch { return false; } },
            15000, "listener");
        Assert.Equal("21", sub.StandardOutput.ReadToEnd().Trim());
    }
}

/// <summary>The payload rules the gateway jobs rest on: paths per format, value conversion, Sparkplug decoding.</summary>
public class GatewayPayloadRuleTests
{
    [Theory]
    [InlineData("auto", "{\"a\":{\"b\":[1,{\"v\":7}]}}", "a.b[-1].v", "7")]
    [InlineData("json", "{\"items\":[{\"name\":\"x\",\"v\":3},{\"name\":\"y\",\"v\":4}]}", "items[@name=\"y\"].v", "4")]
    [InlineData("auto", "<r xmlns=\"urn:x\"><s id=\"9\">5</s></r>", "s/@id", "9")]
    [InlineData("auto", "<r><s>5</s></r>", "/r/s", "5")]
    [InlineData("auto", "a=1&b=two%20words", "b", "two words")]
    [InlineData("csv", "t;v\n1;2\n3;4", "v@1", "2")]
    [InlineData("auto", "t;v\n1;2\n3;4", "#2", "4")]
    [InlineData("csv", "k;x\nalpha;5\nbeta;6", "x@beta", "6")]
    [InlineData("text", "T: 21.5 C\nstate RUN", "T:\\s*(?<v>[\\d.]+)", "21.5")]
    [InlineData("text", "T: 21.5 C\nstate RUN", "line:-1", "state RUN")]
    public void Payload_path_reads_the_value_per_format(string format, string body, string path, string expected)
    {
        // Parse takes the body, a format parsed from its name and a third argument given as empty.
        // It returns null with err filled in when the body does not parse, and the assertion then
        // shows err.
        var p = Payload.Parse(body, Payload.ParseFormat(format), "", out var err);
        Assert.True(p != null, err);
        // TryGet resolves a path whose syntax depends on the format: negative and filtered JSON
        // indexes, XPath-like XML paths that ignore the namespace, form fields, CSV column and row
        // selectors, regex groups and line numbers for text.
        Assert.True(p.TryGet(path, out var v, out err), err);
        Assert.Equal(expected, Payload.ToText(v));
    }

    [Fact]
    public void Payload_refuses_objects_and_missing_paths_and_flattens_odd_names()
    {
        var p = Payload.Parse("{\"a\":{\"b\":1},\"Motor/Speed\":2}", PayloadFormat.Auto, "", out _);
        // A path that ends on an object, not a scalar, is refused just like a path that is
        // missing.
        Assert.False(p.TryGet("a", out _, out _));
        Assert.False(p.TryGet("zz", out _, out _));
        // Keys that are not plain identifiers are flattened in the quoted bracket form, the same
        // form that TryGet takes.
        Assert.Contains(p.Flatten(), kv => kv.Key == "[\"Motor/Speed\"]" && Payload.ToText(kv.Value) == "2");
        var x = Payload.Parse("<r><i><v>1</v><v>2</v></i><i><v>3</v></i></r>", PayloadFormat.Auto, "", out _);
        // Repeated XML elements are flattened with 1-based positional indexes, so the second v of
        // the first i holds 2.
        Assert.Contains(x.Flatten(), kv => kv.Key == "/r/i[1]/v[2]" && Payload.ToText(kv.Value) == "2");
        // With the format forced to Json, malformed input returns null and fills err.
        Assert.Null(Payload.Parse("{bad", PayloadFormat.Json, "", out var err));
        Assert.NotNull(err);
    }

    [Theory]
    [InlineData("523", "Int16", 0.1, -40, null, "12")]
    [InlineData("2,5 m/s", "Float64", 1, 0, null, "2.5")]
    [InlineData("0x1F", "Int32", 1, 0, null, "31")]
    [InlineData("-5", "UInt16", 1, 0, null, "0")]
    [InlineData("on", "Int32", 10, 0, null, "10")]
    [InlineData("RUN", "Bool", 1, 0, "RUN=1;*=0", "True")]
    [InlineData("IDLE", "Bool", 1, 0, "RUN=1;*=0", "False")]
    [InlineData("abc", "Int32", 1, 0, null, null)]
    public void Value_conversion_maps_parses_scales_and_clamps(string raw, string type, double scale, double offset, string map, string expected)
    {
        // The tag carries the target type, scale, offset and optional map from raw text to value;
        // a null map string gives no mapping.
        var tag = new GatewayTag { Type = ValueConverter.ParseType(type), Scale = scale, Offset = offset, Map = ValueConverter.ParseMap(map) };
        // Worked cases: 523 * 0.1 - 40 = 12.3, stored as Int16 12. A comma decimal and a trailing
        // unit give 2.5, and hex is accepted. A negative value clamps to 0 in UInt16. on counts as
        // 1 and is scaled by 10. The map sends RUN to 1 and anything else to 0. Text that is not a
        // number fails with err set.
        bool ok = ValueConverter.TryConvert(raw, tag, out var result, out var err);
        Assert.Equal(expected != null, ok);
        if (ok) Assert.Equal(expected, Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture));
        else Assert.NotNull(err);
    }

    [Fact]
    public void Device_text_undoes_the_scale()
    {
        // Writing reverses the read conversion: (12.3 + 40) / 0.1 = 523. Booleans are sent as
        // lower-case true.
        Assert.Equal("523", ValueConverter.ToDeviceText(12.3, new GatewayTag { Type = VarEnum.VT_I2, Scale = 0.1, Offset = -40 }));
        Assert.Equal("true", ValueConverter.ToDeviceText("on", new GatewayTag { Type = VarEnum.VT_BOOL }));
    }

    [Fact]
    public void Sparkplug_decodes_a_birth_and_data_with_their_types()
    {
        // Each metric is given as name, alias, Sparkplug datatype and value, and the decoded
        // values must come back with the matching CLR types. Int32 widens to long, Float is
        // returned as double, and the type-13 value is returned as UTC text with milliseconds.
        var birth = Sparkplug.Decode(GatewayTests.SpPayload(0, ("bdSeq", 0, 8, 3UL), ("Neg", 1, 3, -5), ("Big", 2, 4, 1L << 40),
            ("Flag", 3, 11, true), ("Name", 4, 12, "pump"), ("F", 5, 9, 1.5f), ("D", 6, 10, 2.25), ("At", 7, 13, 1700000000000UL)), out var seq, out var err);
        Assert.True(birth != null, err);
        Assert.Equal(0UL, seq);
        Assert.Equal(new object[] { 3UL, -5L, 1L << 40, true, "pump", 1.5, 2.25, "2023-11-14T22:13:20.000Z" }, birth.Select(m => m.Value));
        // A data message with no names still decodes: the alias and value are kept and the
        // sequence number comes from field 3.
        var data = Sparkplug.Decode(GatewayTests.SpPayload(7, (null, 2, 4, 42L)), out seq, out _);
        Assert.Equal((7UL, (ulong?)2, (object)42L), (seq.Value, data[0].Alias, data[0].Value));
        // A short malformed payload must make Decode return null rather than throw.
        Assert.Null(Sparkplug.Decode(new byte[] { 0x12, 0x09, 0x01 }, out _, out err));
    }
}
