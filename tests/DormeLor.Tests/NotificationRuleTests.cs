/*
 * Exercises the static parsing and formatting helpers behind notifications directly, with no
 * running server. It covers modem status built from AT command replies wrapped in JSON, template
 * filling, recipient and contact lists parsed from JSON, and APNs payload and collapse id
 * building. Each case calls one helper and compares several of its results at once as a tuple.
 */
using System.Text;
using System.Text.Json;
using DormeLor.Drivers.Output;
using DormeLor.Drivers.Output.Push;
using Xunit;

namespace DormeLor.Tests;

/// <summary>Rules the notification jobs rest on: modem status, templates, recipients and contacts, push payloads.</summary>
public class NotificationRuleTests
{
    [Fact]
    public void Modem_status_is_read_from_the_at_replies()
    {
        // The CSQ value 18 is expected as -77 dBm (-113 + 2 × 18) and 3 bars. The numeric operator
        // reply is expected as a name, access technology 7 as LTE, and a ready SIM as a healthy
        // modem.
        var s = SmsModemStatus.Parse("{\"gateway\":\"OK\",\"signal\":\"+CSQ: 18,99\\r\\nOK\",\"operator\":\"+COPS: 0,2,\\\"23002\\\",7\",\"sim\":\"+CPIN: READY\\r\\n\\r\\nOK\"}");
        Assert.Equal((-77, 3, "O2 CZ", "LTE", "READY", true), (s.Dbm.Value, s.SignalBars, s.OperatorName, s.NetworkType, s.SimState, s.IsHealthy));

        // CSQ 99 means the signal is unknown, so Dbm stays null. A COPS reply without an operator
        // field gives "—", and a SIM that waits for its PIN makes the modem unhealthy.
        s = SmsModemStatus.Parse("{\"gateway\":\"OK\",\"signal\":\"+CSQ: 99,99\",\"operator\":\"+COPS: 0\",\"sim\":\"+CPIN: SIM PIN\\r\\nOK\"}");
        Assert.Equal((false, (int?)null, "—", "SIM PIN", false), (s.SignalKnown, s.Dbm, s.OperatorName, s.SimState, s.IsHealthy));
        // A CME error reply gives the state "ERROR", and text that is not JSON yields null fields
        // instead of an exception.
        Assert.Equal("ERROR", SmsModemStatus.Parse("{\"sim\":\"+CME ERROR: 10\"}").SimState);
        Assert.Null(SmsModemStatus.Parse("not json").Gateway);
    }

    [Fact]
    public void Templates_recipients_and_contacts()
    {
        // Placeholder names match without regard to case ({Level} finds "level"). A null value
        // becomes empty text, which leaves two spaces, and an unknown placeholder stays as
        // written.
        Assert.Equal("ALARM: Tlak  {unknown}", NotificationSender.FillTemplate("{Level}: {name} {value} {unknown}",
            new Dictionary<string, string?> { ["level"] = "ALARM", ["name"] = "Tlak", ["value"] = null }));

        // Escaped quotes in names survive and phones are trimmed. An entry without a phone is
        // dropped, a missing name becomes empty and a missing active flag counts as true.
        var r = NotificationSender.ParseRecipients("[{\"name\":\"Jan \\\"J\\\"\",\"phone\":\" +420 1 \",\"active\":false},{\"name\":\"no phone\"},{\"phone\":\"+2\"}]");
        Assert.Equal(new[] { ("Jan \"J\"", "+420 1", false), ("", "+2", true) }, r.Select(x => (x.Name, x.Phone, x.Active)));
        var cfg = new SmsGatewayConfig { Recipients = r, To = "+9;+8" };
        // With no override, only the active recipients are used, so the inactive "+420 1" is
        // skipped.
        Assert.Equal(new[] { "+2" }, NotificationSender.ResolveRecipients(cfg, null).Select(x => x.Phone));
        // An explicit override number, trimmed, replaces the whole recipient list.
        Assert.Equal(new[] { "+7" }, NotificationSender.ResolveRecipients(cfg, " +7 ").Select(x => x.Phone));
        cfg.Recipients = new();
        // With an empty recipient list, the To text is split on ';' in its order.
        Assert.Equal(new[] { "+9", "+8" }, NotificationSender.ResolveRecipients(cfg, null).Select(x => x.Phone));

        // A contact with neither email nor phone is dropped. Missing flags default to AllBlocks
        // true and NotifySms false, and "1, 2;2 x" becomes the blocks [1, 2], without the
        // duplicate or the non-number.
        var c = NotificationSender.ParseContacts("[{\"email\":\"a@x\",\"notifyEmail\":true},{\"phone\":\"+1\",\"allBlocks\":false,\"blocks\":\"1, 2;2 x\"},{\"firstName\":\"nobody\"}]");
        Assert.Equal(2, c.Count);
        Assert.True(c[0].AllBlocks && c[0].NotifyEmail && !c[0].NotifySms);
        Assert.Equal(new[] { 1, 2 }, c[1].Blocks);
        Assert.NotEqual(c[0].Id, c[1].Id);
        // A null tag is seen by every contact, while a contact limited to blocks but given none
        // does not see "Tag1".
        Assert.True(NotificationSender.ContactSeesTag(c[1], null));
        Assert.False(NotificationSender.ContactSeesTag(new NotifyContact { AllBlocks = false }, "Tag1"));
    }

    [Fact]
    public void Push_payload_is_trimmed_to_4_kb_and_stays_json()
    {
        // Each body is over 4096 bytes once encoded: 10000 ASCII bytes, 3000 'č' at two UTF-8
        // bytes each, and 3000 quotes that JSON escaping doubles. Trimming must still leave valid
        // JSON with an ellipsis at the end of the body.
        foreach (var body in new[] { new string('x', 10000), new string('č', 3000), new string('"', 3000) })
        {
            string p = ApnsSender.BuildPayload(new PushMessage { Title = "T", Body = body, Path = "#x", AlarmId = "A" });
            Assert.True(Encoding.UTF8.GetByteCount(p) <= 4096);
            var root = JsonDocument.Parse(p).RootElement;
            Assert.EndsWith("…", root.GetProperty("aps").GetProperty("alert").GetProperty("body").GetString());
            // The "#x" path is expected back as "/" in the visu part of the payload.
            Assert.Equal("/", root.GetProperty("visu").GetProperty("path").GetString());
        }
        // Forty 'é' are 80 UTF-8 bytes and come back as a 42-character id starting with "a-",
        // while a short ASCII id passes through unchanged.
        string id = PushService.CollapseId(new string('é', 40));
        Assert.True(id.Length == 42 && id.StartsWith("a-"));
        Assert.Equal("short", PushService.CollapseId("short"));
    }
}
