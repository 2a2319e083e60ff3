/*
 * Tests the visualization port end to end. The admin API creates gateway tags, puts them in the
 * visualization, groups them in blocks and gives a role one block. The test then enables a
 * separate HTTPS port and checks that a user of that role sees, writes and streams only its
 * block's tags there. Visu sends requests to that port through an HttpClient and Stream opens a
 * WebSocket, both accepting any server certificate. The finally block turns the port off again so
 * the shared server is left with it closed.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

[Collection("server")]
public class VisuTests
{
    private readonly ServerFixture _s;
    public VisuTests(ServerFixture s) => _s = s;

    /// <summary>
    /// One client serves all calls; the callback accepts every server certificate, so the visu
    /// port's certificate is not checked, and each request is bounded by 30 s.
    /// </summary>
    private static readonly HttpClient Https = new HttpClient(new HttpClientHandler
    { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Synchronous request helper for the visu port, returning status and body as a
    /// ServerFixture.Reply like the fixture's own Call; the key goes in X-Api-Key only when given.
    /// </summary>
    internal static ServerFixture.Reply Visu(int port, string method, string path, object body, string key)
    {
        var msg = new HttpRequestMessage(new HttpMethod(method), $"https://127.0.0.1:{port}{path}");
        if (body != null) msg.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (key != null) msg.Headers.Add("X-Api-Key", key);
        using var resp = Https.Send(msg);
        return new ServerFixture.Reply((int)resp.StatusCode, resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(), null);
    }

    /// <summary>
    /// Returns the snapshot's tag ids in the order the server sent them.
    /// </summary>
    private static string[] SnapshotTags(JsonElement snap)
        => snap.GetProperty("tags").EnumerateArray().Select(t => t.GetProperty("id").GetString()).ToArray();

    [Fact]
    public void A_block_limited_user_sees_and_streams_only_its_blocks_on_the_visu_port()
    {
        // Three tags on an HTTP-server gateway connection.
        var conn = _s.Call("POST", "/api/gateway/connections",
            new { type = "HttpServer", name = "visuhs", port = ServerFixture.FreePort(), config = new { path = "/visuhs" } });
        Assert.Equal(200, conn.Status);
        var saved = _s.Call("POST", "/api/gateway/tags/bulk", new
        {
            connectionId = conn.Json.GetProperty("id").GetInt32(),
            tags = new[] { new { name = "va", path = "va", writable = true }, new { name = "vb", path = "vb", writable = true }, new { name = "vc", path = "vc", writable = true } },
        });
        Assert.Equal(200, saved.Status);
        // The item ids are assigned by the server and used for every later call.
        string[] ids = saved.Json.GetProperty("saved").EnumerateArray().Select(t => t.GetProperty("itemId").GetString()).ToArray();
        foreach (string id in ids) Assert.Equal(200, _s.Call("PUT", "/api/visu/tags", new { opcItemId = id, visu = true }).Status);
        // An unknown tag id is refused with 404.
        Assert.Equal(404, _s.Call("PUT", "/api/visu/tags", new { opcItemId = "no.such.tag", visu = true }).Status);

        // Block A holds the first two tags, block B the third; the role sees block A only.
        Assert.Equal(400, _s.Call("PUT", "/api/visu/blocks", new { }).Status);
        // Id 0 on each block lets the server assign ids, so block A's id is looked up by name
        // afterwards.
        Assert.Equal(200, _s.Call("PUT", "/api/visu/blocks", new { blocks = new object[] {
            new { id = 0, name = "VisuA", tags = new[] { ids[0], ids[1] } }, new { id = 0, name = "VisuB", tags = new[] { ids[2] } } } }).Status);
        var blocks = _s.Call("GET", "/api/visu/blocks").Json.GetProperty("blocks").EnumerateArray().ToArray();
        int blockA = blocks.First(b => b.GetProperty("name").GetString() == "VisuA").GetProperty("id").GetInt32();
        // allBlocks false with only block A limits the role to the first two tags.
        Assert.Equal(200, _s.Call("POST", "/api/roles", new { name = "VisuRole", permissions = new[] { "values.view", "values.write" }, allBlocks = false, blocks = new[] { blockA } }).Status);
        Assert.Equal(200, _s.Call("POST", "/api/users", new { username = "visu-user", roleName = "VisuRole", password = "Visu-Test-1", manageServer = false }).Status);

        int port = ServerFixture.FreePort();
        // intervalMs 500 is read back from the snapshot below.
        Assert.Equal(200, _s.Call("PUT", "/api/settings/visu", new { enabled = true, port, intervalMs = 500 }).Status);
        try
        {
            var st = _s.Call("GET", "/api/settings/visu").Json;
            // activePort shows the port the visu listener is bound to.
            Assert.Equal(port, st.GetProperty("activePort").GetInt32());

            var login = Visu(port, "POST", "/api/login", new { username = "visu-user", password = "Visu-Test-1" }, null);
            Assert.Equal(200, login.Status);
            // After the password change, the test uses the apiKey returned by that call.
            var changed = Visu(port, "POST", "/api/me/password", new { oldPassword = "Visu-Test-1", newPassword = "Visu-Test-2" },
                login.Json.GetProperty("apiKey").GetString());
            Assert.Equal(200, changed.Status);
            string key = changed.Json.GetProperty("apiKey").GetString();

            var snap = Visu(port, "GET", "/api/visu/snapshot", null, key);
            Assert.True(snap.Status == 200, snap.Body);
            // Order() makes the comparison independent of the order of the snapshot.
            Assert.Equal(new[] { ids[0], ids[1] }, SnapshotTags(snap.Json).Order().ToArray());
            Assert.Equal("VisuA", Assert.Single(snap.Json.GetProperty("blocks").EnumerateArray()).GetProperty("name").GetString());
            Assert.Equal(500, snap.Json.GetProperty("intervalMs").GetInt32());
            // Its tags, also by a signal suffix, may be written; a tag of block B is out of scope.
            // Admin routes are not served on the visu port.
            var w = Visu(port, "POST", "/api/drivers/write/" + ids[0], new { value = 7 }, key);
            Assert.True(w.Status == 200, w.Body);
            // The "_val" suffix form of an in-scope tag is not refused as out of scope; its write
            // result is otherwise not checked.
            Assert.DoesNotContain("OutOfScope", Visu(port, "POST", "/api/drivers/write/" + ids[0] + "_val", new { value = 7 }, key).Body);
            foreach (string name in new[] { ids[2], ids[2] + "_val" })
                Assert.Equal("OutOfScope", Visu(port, "POST", "/api/drivers/write/" + name, new { value = 7 }, key).Json.GetProperty("error").GetString());
            Assert.Equal(404, Visu(port, "GET", "/api/users", null, key).Status);
            // Even the admin key gets 404 for settings routes on the visu port.
            Assert.Equal(404, Visu(port, "GET", "/api/settings/visu", null, _s.AdminKey).Status);

            // Taking a tag out of the visualization drops it from the snapshot.
            Assert.Equal(200, _s.Call("PUT", "/api/visu/tags", new { opcItemId = ids[1], visu = false }).Status);
            // Removing the second tag from the visualization leaves only the first one for this
            // user.
            Assert.Equal(new[] { ids[0] }, SnapshotTags(Visu(port, "GET", "/api/visu/snapshot", null, key).Json));

            // The stream: the key as first message gives the caller's snapshot; a bad key is refused.
            using (var ws = Stream(port))
            {
                // The key goes as plain text in the first message; the first reply is the caller's
                // snapshot.
                ws.SendAsync(Encoding.UTF8.GetBytes(key), WebSocketMessageType.Text, true, default).Wait();
                var buf = new byte[65536];
                // The receive waits at most 10 s, and the 64 KiB buffer must hold the whole
                // snapshot in one message.
                var r = ws.ReceiveAsync(buf, new CancellationTokenSource(10000).Token).Result;
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
                Assert.Equal(new[] { ids[0] }, SnapshotTags(doc.RootElement));
            }
            using (var ws = Stream(port))
            {
                // Sends an unknown key, wrapped in a JSON object.
                ws.SendAsync(Encoding.UTF8.GetBytes("{\"apiKey\":\"bad-key\"}"), WebSocketMessageType.Text, true, default).Wait();
                var r = ws.ReceiveAsync(new byte[1024], new CancellationTokenSource(10000).Token).Result;
                Assert.Equal(WebSocketMessageType.Close, r.MessageType);
                // The server closes with PolicyViolation instead of sending a snapshot.
                Assert.Equal(WebSocketCloseStatus.PolicyViolation, ws.CloseStatus);
            }
        }
        finally
        {
            // Runs even when an assertion fails, so the shared server never keeps the visu port
            // open.
            Assert.Equal(200, _s.Call("PUT", "/api/settings/visu", new { enabled = false }).Status);
        }
        // An activePort of 0 shows the listener has closed.
        Assert.Equal(0, _s.Call("GET", "/api/settings/visu").Json.GetProperty("activePort").GetInt32());
    }

    /// <summary>
    /// Opens the stream endpoint over wss, accepting any certificate, and blocks for up to 10 s for
    /// the handshake.
    /// </summary>
    private static ClientWebSocket Stream(int port)
    {
        var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        ws.ConnectAsync(new Uri($"wss://127.0.0.1:{port}/api/visu/stream"), new CancellationTokenSource(10000).Token).Wait();
        return ws;
    }
}
