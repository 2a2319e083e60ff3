/*
 * Sends test notifications through the running server's HTTP API to two local peers, an SMTP
 * server that writes a log file and an SMS gateway that records what it receives. Ports and the
 * log path come from environment variables that the CI setup exports. Each send carries a random
 * marker, so the test can find its own message among earlier ones in the shared log or message
 * list. The SMS test also saves settings, because the modem and credit endpoints read the saved
 * configuration rather than the request body.
 */
using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

/// <summary>Notifications against the peers of .ci/setup-notify.sh: aiosmtpd and the SMS gateway stand-in.</summary>
[Collection("server")]
public class NotificationTests
{
    private readonly ServerFixture _s;
    public NotificationTests(ServerFixture s) => _s = s;

    [Fact]
    public void Test_mail_reaches_the_smtp_server_and_an_unreachable_server_gives_the_error()
    {
        // Env supplies the SMTP peer's port and its log file path; the test cannot run without
        // them.
        int port = int.Parse(ServerFixture.Env("DORMELOR_TEST_SMTP_PORT"));
        string log = ServerFixture.Env("DORMELOR_TEST_SMTP_LOG");
        // An eight-character random suffix makes this mail findable in a log that other runs also
        // append to.
        string subject = "Visu-mail-" + Guid.NewGuid().ToString("N")[..8];
        var mail = new { enabled = true, host = "127.0.0.1", port, ssl = false, from = "server@example.test", to = "ops@example.test" };
        var sent = _s.Call("POST", "/api/settings/notifications/test-mail", new { mail, subject });
        Assert.True(sent.Status == 200, sent.Body);
        // Delivery happens after the API answers, so the log is polled for up to 5 s.
        ServerFixture.WaitFor(() => File.ReadAllText(log).Contains(subject), 5000, "the mail in the SMTP log");
        Assert.Contains("ops@example.test", File.ReadAllText(log));

        // FreePort gives a port with no listener, so sending fails and the server is expected to
        // answer 502 with non-empty error text.
        var down = _s.Call("POST", "/api/settings/notifications/test-mail",
            new { mail = new { host = "127.0.0.1", port = ServerFixture.FreePort(), ssl = false, from = "server@example.test", to = "ops@example.test" } });
        Assert.Equal(502, down.Status);
        Assert.False(string.IsNullOrEmpty(down.Json.GetProperty("error").GetString()));
    }

    [Fact]
    public void Sms_test_probe_modem_and_credit_talk_to_the_gateway()
    {
        string baseUrl = "http://127.0.0.1:" + ServerFixture.Env("DORMELOR_TEST_SMS_PORT");
        // The gateway is disabled here, yet the test send still goes out, because the test
        // endpoint uses the settings in its request body.
        var sms = new { enabled = false, url = baseUrl + "/send", apiKeyHeader = "X-Api-Key", apiKey = "sms-test-key", to = "+420777000111" };
        string text = "SMS-" + Guid.NewGuid().ToString("N")[..8];
        var sent = _s.Call("POST", "/api/settings/notifications/test-sms", new { sms, message = text });
        Assert.True(sent.Status == 200, sent.Body);
        using var http = new HttpClient();
        var got = JsonDocument.Parse(http.GetStringAsync(baseUrl + "/messages").Result).RootElement.EnumerateArray()
            .Single(m => m.GetProperty("body").GetString().Contains(text));
        Assert.Contains("+420777000111", got.GetProperty("body").GetString());
        Assert.Equal("application/json", got.GetProperty("contentType").GetString());

        // The probe needs only the gateway's base URL and reports whether it answers.
        var probe = _s.Call("POST", "/api/settings/notifications/sms-probe", new { sms = new { url = baseUrl } }).Json;
        Assert.True(probe.GetProperty("online").GetBoolean());

        // Modem state and credit come from the saved settings; a wrong key is the gateway's refusal.
        Assert.Equal(200, _s.Call("PUT", "/api/settings/notifications", new { sms }).Status);
        var modem = _s.Call("GET", "/api/settings/notifications/sms-modem?live=1").Json;
        Assert.True(modem.GetProperty("ok").GetBoolean(), modem.ToString());
        Assert.True(modem.GetProperty("healthy").GetBoolean());
        Assert.Equal("READY", modem.GetProperty("simState").GetString());
        Assert.Equal(-73, modem.GetProperty("signalDbm").GetInt32());
        var credit = _s.Call("GET", "/api/settings/notifications/sms-credit").Json;
        Assert.Equal("Kredit 123,45 Kc", credit.GetProperty("credit").GetString());

        // The same settings are saved with a wrong key, and the gateway's 401 must reach the
        // caller as ok false with the status code in the error.
        Assert.Equal(200, _s.Call("PUT", "/api/settings/notifications", new { sms = new { sms.url, sms.apiKeyHeader, apiKey = "wrong", sms.to } }).Status);
        var refused = _s.Call("GET", "/api/settings/notifications/sms-credit").Json;
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("401", refused.GetProperty("error").GetString());
    }
}
