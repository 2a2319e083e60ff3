/*
 * Provides a loopback Modbus TCP server together with the alarm and signal tests that use it.
 * FakeModbusDevice accepts any number of connections and serves each on its own thread; reads and
 * writes go to the shared Regs array under its lock. AlarmSignalTests creates Modbus tags through
 * the server's API, either simulated and set by PUT or polled from the fake device. It then drives
 * limits, delays, acknowledgements, comments, the archive and signal definitions, waiting on the
 * alarm status endpoint after each change.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Stand-in for a Modbus TCP device: holding registers on loopback, answering FC3 (read),
/// FC6 and FC16 (write) in MBAP frames.
/// </summary>
public sealed class FakeModbusDevice : IDisposable
{
    /// <summary>
    /// Port 0 asks the OS for a free port, and Port reads the port it picked once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _l = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Registers are indexed from 0. All connections share them, and tests lock the array while
    /// changing values.
    /// </summary>
    public readonly ushort[] Regs = new ushort[64];
    public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;

    public FakeModbusDevice()
    {
        _l.Start();
        // Dispose stops the listener, which makes AcceptTcpClient throw and ends this loop. Both
        // threads are background threads, so they never keep the test process alive.
        new Thread(() => { try { while (true) { var c = _l.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } } catch (Exception e) when (e is SocketException or InvalidOperationException) { } })
            { IsBackground = true }.Start();
    }

    private void Serve(TcpClient c)
    {
        using var s = c.GetStream();
        // MBAP header bytes: transaction id 0–1, protocol id 2–3, length 4–5 and unit id 6. The
        // length counts the unit id as well as the PDU, hence the −1 below.
        var h = new byte[7];
        try
        {
            while (true)
            {
                s.ReadExactly(h);
                // For example, a length of 6 gives a 5-byte PDU: the function code, then the
                // address and either a count (FC3) or a value (FC6).
                var pdu = new byte[(h[4] << 8 | h[5]) - 1];
                s.ReadExactly(pdu);
                // For FC6 the second field is the value to write, not a count.
                int a = pdu[1] << 8 | pdu[2], n = pdu[3] << 8 | pdu[4];
                byte[] resp;
                lock (Regs)
                    if (pdu[0] == 3)
                    {
                        // The reply is function 3, a byte count of 2n, then each register high
                        // byte first. For example, two registers holding 30 give 03 04 00 1E 00
                        // 1E.
                        resp = new byte[2 + 2 * n]; resp[0] = 3; resp[1] = (byte)(2 * n);
                        for (int i = 0; i < n; i++) { resp[2 + 2 * i] = (byte)(Regs[a + i] >> 8); resp[3 + 2 * i] = (byte)Regs[a + i]; }
                    }
                    else
                    {
                        if (pdu[0] == 6) Regs[a] = (ushort)n;
                        else for (int i = 0; i < n; i++) Regs[a + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                        // Write replies echo the function code, the address, and the value (FC6)
                        // or the count (FC16).
                        resp = pdu[..5];
                    }
                var f = new byte[7 + resp.Length];
                // Copies the transaction and protocol ids and echoes the unit id. The high length
                // byte stays 0 because replies here are always short.
                Array.Copy(h, f, 4); f[5] = (byte)(resp.Length + 1); f[6] = h[6];
                resp.CopyTo(f, 7);
                s.Write(f);
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { }
    }

    public void Dispose() => _l.Stop();
}

[Collection("server")]
public partial class AlarmSignalTests
{
    private readonly ServerFixture _s;
    public AlarmSignalTests(ServerFixture s) => _s = s;

    /// A Modbus tag. On the closed port 1 it is simulated (never polled, kept Good) and the test sets
    /// its value through PUT /api/tags/{id}; on a device port it is polled as register 5 (Int16).
    internal string NewTag(string name, int port = 1)
    {
        // Simulated tags are Float values over two registers. Device tags read one Int16 register
        // and carry the unit bar, which the signals test checks.
        var r = _s.Call("POST", "/api/drivers/modbus/tags", new { opcItemId = name, host = "127.0.0.1", port, slaveId = 1,
            registerType = "HoldingRegister", address = 5, dataType = port == 1 ? "Float" : "Int16", registerCount = port == 1 ? 2 : 1,
            isSimulated = port == 1, initialValue = "0", accessRights = 3, pollIntervalMs = 200, units = port == 1 ? null : "bar" });
        Assert.True(r.Status == 201, r.Body);
        return $"ModbusTcp.Modbus_127.0.0.1_{port}." + name;
    }

    internal void Set(string tag, double v) => Assert.Equal(200, _s.Call("PUT", "/api/tags/" + tag, new { value = v }).Status);

    private void Limits(string tag, double? alertHigh, double? alarmHigh, int alertDelay = 0, int alarmDelay = 0, double? alertLow = null, double? alarmLow = null)
    {
        // Sends a one-row list and requires saved to be 1, so a row the server skipped fails the
        // test.
        var r = _s.Call("PUT", "/api/settings/alarms", new[] { new { opcItemId = tag, isEnable = true, alertHigh, alarmHigh, alertLow, alarmLow, alertDelay, alarmDelay } });
        Assert.True(r.Status == 200 && r.Json.GetProperty("saved").GetInt32() == 1, r.Body);
    }

    /// <summary>
    /// Null until the tag has a status row, and StatusOf passes that null through.
    /// </summary>
    private JsonElement? Status(string tag) => _s.Call("GET", "/api/alarms/status").Json.GetProperty("items").EnumerateArray()
        .Where(i => i.GetProperty("opcItemId").GetString() == tag).Select(i => (JsonElement?)i).FirstOrDefault();

    private string StatusOf(string tag) => Status(tag)?.GetProperty("status").GetString();

    internal void WaitStatus(string tag, string status) => ServerFixture.WaitFor(() => StatusOf(tag) == status, what: status);

    [Fact]
    public void Alarm_settings_archive_and_enable_routes()
    {
        var t = NewTag("alm_set");
        // Sets an alert limit of 50, an alarm limit of 80, an alert delay of 1 and an alarm delay
        // of 2.
        Limits(t, 50, 80, 1, 2);
        var row = _s.Call("GET", "/api/settings/alarms").Json.EnumerateArray().Single(r => r.GetProperty("opcItemId").GetString() == t);
        Assert.True(row.GetProperty("isEnable").GetBoolean());
        Assert.Equal(80, row.GetProperty("alarmHigh").GetDouble());
        Assert.Equal(2, row.GetProperty("alarmDelay").GetInt32());

        Assert.Equal(200, _s.Call("PUT", "/api/alarms/enable", new { opcItemId = t, enable = false }).Status);
        row = _s.Call("GET", "/api/settings/alarms").Json.EnumerateArray().Single(r => r.GetProperty("opcItemId").GetString() == t);
        Assert.False(row.GetProperty("isEnable").GetBoolean());
        Assert.Equal(404, _s.Call("PUT", "/api/alarms/enable", new { opcItemId = "no.such.tag", enable = true }).Status);

        // A negative retention comes back as 0.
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
        // With alarmDelay 3, the time from setting 90 to reaching ALARM_HIGH must be at least 2000
        // ms.
        Assert.True(sw.ElapsedMilliseconds >= 2000, "alarm raised before its delay: " + sw.ElapsedMilliseconds);
        var st = Status(t).Value;
        Assert.Equal(2, st.GetProperty("level").GetInt32());
        // The status reports level 2 and the limit that was crossed, 80.
        Assert.Equal(80, st.GetProperty("limit").GetDouble());
        Set(t, 10);
        WaitStatus(t, "OK");

        var hist = _s.Call("GET", "/api/alarms/history?tag=" + t).Json.GetProperty("items").EnumerateArray().ToArray();
        // At least three rows are expected, one for each transition from OK through alert and
        // alarm and back to OK.
        Assert.True(hist.Length >= 3, hist.Length.ToString());
        Assert.All(hist, h => Assert.Equal(t, h.GetProperty("opcItemId").GetString()));
        // The DELETE clears all history rather than only this tag's, so the removed count is a
        // lower bound.
        var del = _s.Call("DELETE", "/api/alarms/history").Json;
        Assert.True(del.GetProperty("removed").GetInt32() >= 3);
        Assert.Empty(_s.Call("GET", "/api/alarms/history?tag=" + t).Json.GetProperty("items").EnumerateArray());
    }

    [Fact]
    public void Ack_is_per_occurrence_and_comments_are_checked()
    {
        var t = NewTag("alm_ack");
        Set(t, 80.004);   // compared at two decimals: equal to the limit, not above it
        Limits(t, null, 80);
        WaitStatus(t, "OK");
        // Waits 1.5 s to show that 80.004 does not raise the alarm late.
        Thread.Sleep(1500);
        Assert.Equal("OK", StatusOf(t));
        Set(t, 90);
        WaitStatus(t, "ALARM_HIGH");
        Assert.Equal(200, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);
        // Acknowledging the same occurrence a second time is a conflict.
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
        // The acknowledged occurrence has cleared, so there is nothing left to acknowledge.
        Assert.Equal(409, _s.Call("POST", "/api/alarms/ack", new { opcItemId = t }).Status);

        // Blank text is rejected with 400, and so is text of 2001 characters. An unknown tag gets
        // 404.
        Assert.Equal(400, _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = "  " }).Status);
        Assert.Equal(400, _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = new string('x', 2001) }).Status);
        Assert.Equal(404, _s.Call("POST", "/api/alarms/comment", new { opcItemId = "no.such.tag", text = "x" }).Status);
        var c = _s.Call("POST", "/api/alarms/comment", new { opcItemId = t, text = "valve checked" });
        Assert.True(c.Status == 200 && c.Json.GetProperty("historyId").GetInt64() > 0, c.Body);
        var items = _s.Call("GET", "/api/alarms/comments?tag=" + t).Json.GetProperty("items");
        Assert.Contains(items.EnumerateArray(), i => i.ToString().Contains("valve checked"));
        var audit = _s.Call("GET", "/api/audit?limit=50").Body;
        Assert.Contains("ALARM_ACK", audit);
        Assert.Contains("ALARM_COMMENT", audit);
    }

    private JsonElement Value(string tag)
    {
        var r = _s.Call("GET", "/api/tags/" + tag);
        // Any non-200 reply yields default, whose ValueKind is Undefined, so ValueKind checks stay
        // false until the tag exists.
        return r.Status == 200 ? r.Json.GetProperty("value") : default;
    }

    [Fact]
    public void Signals_follow_the_source_and_parameter_writes_are_saved_and_audited()
    {
        using var dev = new FakeModbusDevice();
        var t = NewTag("alm_sig", dev.Port);
        // Calibration uses scale 2 and offset 10, and writes are rounded to one decimal.
        var put = _s.Call("PUT", "/api/signals", new { opcItemId = t, alias = "sigpump", raw = true, calib = true, mon = true, warn = true, alarm = true, dly = true, scale = 2, offset = 10, decimals = 1 });
        Assert.True(put.Status == 200, put.Body);
        var row = _s.Call("GET", "/api/signals").Json.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("opcItemId").GetString() == t);
        Assert.Equal("sigpump", row.GetProperty("alias").GetString());
        Assert.Equal(2, row.GetProperty("scale").GetDouble());

        // Both register 4 and register 5 are set, so the tag reads 30 whichever index the server's
        // address 5 maps to.
        lock (dev.Regs) dev.Regs[4] = dev.Regs[5] = 30;
        // 30 × 2 + 10 = 70.
        ServerFixture.WaitFor(() => Value("sigpump").ValueKind == JsonValueKind.Number && Value("sigpump").GetDouble() == 70, what: "calibrated value");
        Assert.Equal(30, Value("sigpump_raw").GetDouble());                 // raw × 2 + 10 on the tag
        Assert.Equal("bar", _s.Call("GET", "/api/tags/" + t).Json.GetProperty("units").GetString());
        Assert.Equal("bar", Value("sigpump_unit").GetString());
        lock (dev.Regs) dev.Regs[4] = dev.Regs[5] = 40;
        // 40 × 2 + 10 = 90 on the tag itself.
        ServerFixture.WaitFor(() => Value(t).GetDouble() == 90, what: "follows the device");
        // A client write of the calibrated value reaches the device uncalibrated: (50 − 10) / 2.
        Assert.Equal(200, _s.Call("POST", "/api/drivers/write/" + t, new { value = 50 }).Status);
        // Either register may receive the write, for the same reason both were set above.
        ServerFixture.WaitFor(() => dev.Regs[4] == 20 || dev.Regs[5] == 20, what: "device write");

        // 66.66 is rounded to 66.7, which is both the value of the signal and the alertHigh saved
        // on the tag's alarm row.
        var w = _s.Call("POST", "/api/drivers/write/sigpump_H", new { value = 66.66 });
        Assert.True(w.Status == 200, w.Body);
        Assert.Equal(66.7, Value("sigpump_H").GetDouble());
        var alarmRow = _s.Call("GET", "/api/settings/alarms").Json.EnumerateArray().Single(r => r.GetProperty("opcItemId").GetString() == t);
        Assert.Equal(66.7, alarmRow.GetProperty("alertHigh").GetDouble());
        var audit = _s.Call("GET", "/api/audit?limit=20").Body;
        Assert.Contains("sigpump_H", audit);

        // The alias may not take the name of another tag's signal.
        var other = NewTag("alm_sig2");
        // An alias already used by another tag's signal gives 409.
        Assert.Equal(409, _s.Call("PUT", "/api/signals", new { opcItemId = other, alias = "sigpump", raw = true }).Status);
        Assert.Equal(400, _s.Call("PUT", "/api/signals", new { opcItemId = other, alias = "bad alias!", raw = true }).Status);
        // A calibration with scale 0.4 is rejected with 400.
        Assert.Equal(400, _s.Call("PUT", "/api/signals", new { opcItemId = other, calib = true, scale = 0.4 }).Status);
    }
}
