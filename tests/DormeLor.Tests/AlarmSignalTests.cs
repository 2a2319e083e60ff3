using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

[Collection("server")]
public class AlarmSignalTests
{
    private readonly ServerFixture _s;
    public AlarmSignalTests(ServerFixture s) => _s = s;

    /// A simulated Modbus tag (never polled, kept Good) whose value the test sets through PUT /api/tags/{id}.
    private string NewTag(string name)
    {
        var r = _s.Call("POST", "/api/drivers/modbus/tags", new { opcItemId = name, host = "127.0.0.1", port = 1, slaveId = 1,
            registerType = "HoldingRegister", address = 1, dataType = "Float", registerCount = 2, isSimulated = true, initialValue = "0", accessRights = 3 });
        Assert.True(r.Status == 201, r.Body);
        return "ModbusTcp.Modbus_127.0.0.1_1." + name;
    }

    private void Set(string tag, double v) => Assert.Equal(200, _s.Call("PUT", "/api/tags/" + tag, new { value = v }).Status);

    private void Limits(string tag, double? alertHigh, double? alarmHigh, int alertDelay = 0, int alarmDelay = 0, double? alertLow = null, double? alarmLow = null)
    {
        var r = _s.Call("PUT", "/api/settings/alarms", new[] { new { opcItemId = tag, isEnable = true, alertHigh, alarmHigh, alertLow, alarmLow, alertDelay, alarmDelay } });
        Assert.True(r.Status == 200 && r.Json.GetProperty("saved").GetInt32() == 1, r.Body);
    }

    private JsonElement? Status(string tag) => _s.Call("GET", "/api/alarms/status").Json.GetProperty("items").EnumerateArray()
        .Where(i => i.GetProperty("opcItemId").GetString() == tag).Select(i => (JsonElement?)i).FirstOrDefault();

    private string StatusOf(string tag) => Status(tag)?.GetProperty("status").GetString();

    private void WaitStatus(string tag, string status) => ServerFixture.WaitFor(() => StatusOf(tag) == status, what: status);

    [Fact]
    public void Alarm_settings_archive_and_enable_routes()
    {
        var t = NewTag("alm_set");
        Limits(t, 50, 80, 1, 2);
        var row = _s.Call("GET", "/api/settings/alarms").Json.EnumerateArray().Single(r => r.GetProperty("opcItemId").GetString() == t);
        Assert.True(row.GetProperty("isEnable").GetBoolean());
        Assert.Equal(80, row.GetProperty("alarmHigh").GetDouble());
        Assert.Equal(2, row.GetProperty("alarmDelay").GetInt32());

        Assert.Equal(200, _s.Call("PUT", "/api/alarms/enable", new { opcItemId = t, enable = false }).Status);
        row = _s.Call("GET", "/api/settings/alarms").Json.EnumerateArray().Single(r => r.GetProperty("opcItemId").GetString() == t);
        Assert.False(row.GetProperty("isEnable").GetBoolean());
        Assert.Equal(404, _s.Call("PUT", "/api/alarms/enable", new { opcItemId = "no.such.tag", enable = true }).Status);

        var put = _s.Call("PUT", "/api/settings/alarms/archive", new { enabled = true, retentionDays = -5 });
        Assert.Equal(0, put.Json.GetProperty("retentionDays").GetInt32());
        _s.Call("PUT", "/api/settings/alarms/archive", new { enabled = true, retentionDays = 30 });
        var arch = _s.Call("GET", "/api/settings/alarms/archive").Json;
        Assert.True(arch.GetProperty("enabled").GetBoolean());
        Assert.Equal(30, arch.GetProperty("retentionDays").GetInt32());
    }

    [Fact]
    public void Alarm_life_raises_after_delay_clears_and_is_archived()
    {
        var t = NewTag("alm_life");
        Set(t, 10);
        Limits(t, 50, 80, alertDelay: 0, alarmDelay: 3);
        WaitStatus(t, "OK");
        Set(t, 60);
        WaitStatus(t, "ALERT_HIGH");
        Set(t, 90);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        WaitStatus(t, "ALARM_HIGH");
        Assert.True(sw.ElapsedMilliseconds >= 2000, "alarm raised before its delay: " + sw.ElapsedMilliseconds);
        var st = Status(t).Value;
        Assert.Equal(2, st.GetProperty("level").GetInt32());
        Assert.Equal(80, st.GetProperty("limit").GetDouble());
        Set(t, 10);
        WaitStatus(t, "OK");

        var hist = _s.Call("GET", "/api/alarms/history?tag=" + t).Json.GetProperty("items").EnumerateArray().ToArray();
        Assert.True(hist.Length >= 3, hist.Length.ToString());
        Assert.All(hist, h => Assert.Equal(t, h.GetProperty("opcItemId").GetString()));
        var del = _s.Call("DELETE", "/api/alarms/history").Json;
        Assert.True(del.GetProperty("removed").GetInt32() >= 3);
        Assert.Empty(_s.Call("GET", "/api/alarms/history?tag=" + t).Json.GetProperty("items").EnumerateArray());
    }

    [Fact]
    public void Ack_is_per_occurrence_and_comments_are_checked()
    {
        var t = NewTag("alm_ack");
        Set(t, 90);
        Limits(t, null, 80);
        WaitStatus(t, "ALARM_HIGH");
        Assert.Equal(200, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);
        Assert.Equal(409, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);
        Assert.True(Status(t).Value.GetProperty("acked").GetBoolean());
        // A new occurrence needs its own acknowledgement.
        Set(t, 10);
        WaitStatus(t, "OK");
        Set(t, 95);
        WaitStatus(t, "ALARM_HIGH");
        Assert.False(Status(t).Value.GetProperty("acked").GetBoolean());
        Assert.Equal(200, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);
        Set(t, 10);
        WaitStatus(t, "OK");
        Assert.Equal(409, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);

        Assert.Equal(400, _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = "  " }).Status);
        Assert.Equal(400, _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = new string('x', 2001) }).Status);
        Assert.Equal(404, _s.Call("POST", "/api/alarms/comment", new { opcItemId = "no.such.tag", text = "x" }).Status);
        var c = _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = "valve checked" });
        Assert.True(c.Status == 200 && c.Json.GetProperty("historyId").GetInt64() > 0, c.Body);
        var items = _s.Call("GET", "/api/alarms/comments?tag=" + t).Json.GetProperty("items");
        Assert.Contains(items.EnumerateArray(), i => i.ToString().Contains("valve checked"));
    }
}
