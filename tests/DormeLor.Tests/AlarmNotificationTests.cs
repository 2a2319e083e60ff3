/*
 * Checks alarm notifications end to end through the server's HTTP API. Mail goes to an SMTP
 * receiver's log file, SMS to a local gateway and push to a local APNs endpoint started by
 * PushTests, and each is limited to the recipients whose blocks include the tag. A second test
 * points the SMS settings at a free port, starts a Python gateway script there, and watches the
 * Server.SmsGateway tags go offline, online and offline again. The tests share the server
 * collection, so names carry a random suffix and settings are reset in finally blocks.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

/// <summary>Alarm notifications from the started program: AlarmDriver's mail, SMS and push, and the
/// Server.SmsGateway* tags following the gateway (peers of .ci/setup-notify.sh, the APNs stand-in of PushTests).</summary>
[Collection("server")]
public class AlarmNotificationTests
{
    private readonly ServerFixture _s;
    public AlarmNotificationTests(ServerFixture s) => _s = s;

    [Fact]
    public void An_alarm_mails_and_texts_the_contacts_who_see_its_tag_and_pushes_set_ack_clear()
    {
        // The SMTP port, the file searched for delivered mail and the SMS gateway port all come
        // from the environment.
        int smtpPort = int.Parse(ServerFixture.Env("DORMELOR_TEST_SMTP_PORT"));
        string log = ServerFixture.Env("DORMELOR_TEST_SMTP_LOG"), sms = "http://127.0.0.1:" + ServerFixture.Env("DORMELOR_TEST_SMS_PORT");
        // Reuses the helper methods of the other test classes on the same fixture.
        var alarms = new AlarmSignalTests(_s);
        var push = new PushTests(_s);
        // Six hex digits of a new GUID keep the tag, block, contact and user names unique on a
        // shared server.
        string n = Guid.NewGuid().ToString("N")[..6], t = alarms.NewTag("alm_notify_" + n), other = alarms.NewTag("alm_other_" + n);
        // Starts below the high limit of 80 set later, so enabling the alarm first yields OK.
        alarms.Set(t, 10);

        // Block "in" holds the tag, block "out" another one; the existing blocks stay.
        var blocks = _s.Call("GET", "/api/visu/blocks").Json.GetProperty("blocks").EnumerateArray()
            .Select(b => (object)new { id = b.GetProperty("id").GetInt64(), name = b.GetProperty("name").GetString(), tags = b.GetProperty("tags").EnumerateArray().Select(x => x.ToString()).ToArray() }).ToList();
        // id 0 marks a new block. The existing blocks are sent back as well, so they remain after
        // the PUT.
        blocks.Add(new { id = 0L, name = "in" + n, tags = new[] { t } });
        blocks.Add(new { id = 0L, name = "out" + n, tags = new[] { other } });
        var saved = _s.Call("PUT", "/api/visu/blocks", new { blocks }).Json.GetProperty("blocks").EnumerateArray().ToArray();
        long Block(string name) => saved.Single(b => b.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();
        // The last six digits of the suffix's hash code are followed by the contact index. For
        // example, hash 12345678 with i = 2 gives +42063456782.
        string Phone(int i) => "+4206" + n.GetHashCode().ToString("D8")[^6..] + i;
        object Contact(int i, bool all, long block) => new { email = $"c{i}-{n}@example.test", phone = Phone(i), notifyEmail = true, notifySms = true, allBlocks = all, blocks = new[] { block } };
        // Contact 1 sees all blocks, contact 2 only the block holding the tag, and contact 3 only
        // the other block. Mail and SMS are therefore expected for contacts 1 and 2 only.
        var put = _s.Call("PUT", "/api/settings/notifications", new {
            mail = new { enabled = true, host = "127.0.0.1", port = smtpPort, ssl = false, from = "server@example.test", to = "" },
            sms = new { enabled = true, url = sms + "/send", apiKeyHeader = "X-Api-Key", apiKey = "sms-test-key" },
            contacts = new[] { Contact(1, true, 0), Contact(2, false, Block("in" + n)), Contact(3, false, Block("out" + n)) } });
        Assert.True(put.Status == 200, put.Body);

        // The same P-256 key is handed to StartApns and, as PKCS#8 PEM, to the push settings.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var apns = push.StartApns(key);
        string token = push.Register('0');
        // A device of a user whose role sees only block "out" gets none of the tag's pushes.
        Assert.Equal(200, _s.Call("POST", "/api/roles", new { name = "PushOut" + n, permissions = new[] { "values.view", "alarms.view" }, allBlocks = false, blocks = new[] { Block("out" + n) } }).Status);
        Assert.Equal(200, _s.Call("POST", "/api/users", new { username = "push-" + n, roleName = "PushOut" + n, password = "Push-Test-1", manageServer = false }).Status);
        int port = ServerFixture.FreePort();
        Assert.Equal(200, _s.Call("PUT", "/api/settings/visu", new { enabled = true, port }).Status);
        string outside = '0' + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()[1..];
        try
        {
            // The login key is used to change the password, and the key returned by that change is
            // the one that registers the outside device.
            string userKey = VisuTests.Visu(port, "POST", "/api/me/password", new { oldPassword = "Push-Test-1", newPassword = "Push-Test-2" },
                VisuTests.Visu(port, "POST", "/api/login", new { username = "push-" + n, password = "Push-Test-1" }, null).Json.GetProperty("apiKey").GetString()).Json.GetProperty("apiKey").GetString();
            Assert.Equal(200, VisuTests.Visu(port, "POST", "/api/push/register", new { platform = "ios", token = outside, environment = "development", language = "en" }, userKey).Status);
        }
        finally { _s.Call("PUT", "/api/settings/visu", new { enabled = false }); }
        // With onAck and onClear enabled, raise, acknowledgement and clear each send a push,
        // giving a count of 1, 2 and then 3.
        Assert.Equal(200, _s.Call("PUT", "/api/settings/push", new { enabled = true, teamId = "TEAM012345", keyId = "KEY0123456", p8 = key.ExportPkcs8PrivateKeyPem(), minLevel = 1, onAck = true, onClear = true }).Status);
        try
        {
            var set = _s.Call("PUT", "/api/settings/alarms", new[] { new { opcItemId = t, isEnable = true, alarmHigh = 80, push = 3, mail = 3, sms = 3 } });
            Assert.True(set.Status == 200, set.Body);
            alarms.WaitStatus(t, "OK");
            // Counts only requests for this test's device token, so pushes for other devices do
            // not change the tally.
            int Pushes() => push.Requests.Count(q => q.Token == token);
            alarms.Set(t, 90);
            alarms.WaitStatus(t, "ALARM_HIGH");
            ServerFixture.WaitFor(() => File.ReadAllText(log).Contains($"c2-{n}@"), 10000, "the alarm mail");
            ServerFixture.WaitFor(() => Pushes() == 1, 10000, "the SET push");
            Assert.Equal(200, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);
            ServerFixture.WaitFor(() => Pushes() == 2, 10000, "the ACK push");
            alarms.Set(t, 10);
            ServerFixture.WaitFor(() => Pushes() == 3, 10000, "the CLEAR push");
            // The device of the user whose role sees only the other block must receive none of
            // this tag's pushes.
            Assert.DoesNotContain(push.Requests, q => q.Token == outside);

            string mail = File.ReadAllText(log);
            Assert.Contains($"c1-{n}@", mail);
            Assert.DoesNotContain($"c3-{n}@", mail);
            using var http = new HttpClient();
            // Keeps only the messages that name this test's tag, because other tests may also send
            // SMS.
            var texts = JsonDocument.Parse(http.GetStringAsync(sms + "/messages").Result).RootElement.EnumerateArray()
                .Select(m => m.GetProperty("body").GetString()).Where(b => b.Contains("alm_notify_" + n)).ToArray();
            // The phone numbers are sorted, so the order of delivery does not matter. Exactly
            // contacts 1 and 2 must each have been texted once.
            Assert.Equal(new[] { Phone(1), Phone(2) }, texts.Select(b => JsonDocument.Parse(b).RootElement.GetProperty("phone").GetString()).Order());
        }
        finally
        {
            _s.Call("DELETE", "/api/settings/push/devices/" + push.DeviceId(token));
            _s.Call("DELETE", "/api/settings/push/devices/" + push.DeviceId(outside));
            _s.Call("PUT", "/api/settings/push", new { enabled = false });
            _s.Call("PUT", "/api/settings/notifications", new { mail = new { enabled = false }, sms = new { enabled = false }, contacts = Array.Empty<object>() });
        }
    }

    [Fact]
    public void Sms_gateway_tags_follow_the_gateway_going_down_and_up()
    {
        string stub = ServerFixture.Env("DORMELOR_TEST_SMS_STUB");
        int port = ServerFixture.FreePort();
        JsonElement Tag(string id) => _s.Call("GET", "/api/tags/Server.SmsGateway" + id).Json.GetProperty("value");
        // The 1-second status interval keeps each wait short. Nothing listens on the free port
        // yet, so Online is expected to turn false.
        Assert.Equal(200, _s.Call("PUT", "/api/settings/notifications", new { sms = new { url = $"http://127.0.0.1:{port}/send", apiKeyHeader = "X-Api-Key", apiKey = "k", statusIntervalSec = 1 } }).Status);
        ServerFixture.WaitFor(() => Tag("Online").ValueKind == JsonValueKind.False, 20000, "gateway offline");
        // Starts the gateway script on that port, expecting the header name and key configured
        // above.
        using (var gw = Process.Start("/usr/bin/python3", $"{stub} {port} X-Api-Key k"))
            try
            {
                ServerFixture.WaitFor(() => Tag("Online").ValueKind == JsonValueKind.True && Tag("Healthy").ValueKind == JsonValueKind.True, 20000, "gateway online");
                Assert.Equal("T-Mobile CZ", Tag("Operator").GetString());
                Assert.Equal(-73, Tag("SignalDbm").GetInt32());
                Assert.Equal(JsonValueKind.True, Tag("SimReady").ValueKind);
            }
            finally { gw.Kill(); }
        ServerFixture.WaitFor(() => Tag("Online").ValueKind == JsonValueKind.False && Tag("Healthy").ValueKind == JsonValueKind.False, 20000, "gateway down again");
        // Operator falls back to an empty string once the gateway is unreachable.
        Assert.Equal("", Tag("Operator").GetString());
        _s.Call("PUT", "/api/settings/notifications", new { sms = new { url = "" } });
    }
}
