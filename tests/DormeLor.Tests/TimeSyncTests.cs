/*
 * Tests the server's NTP time check through its REST settings and the ServerClock it drives.
 * FakeSntpServer is a loopback UDP responder whose clock skew, stratum and leap bits each test
 * sets to play a good, lying or unsynchronised source. Tests change shared server settings, so
 * Dispose turns the check and correction off and waits until ServerClock shows neither before
 * closing the fake server. The next test in the collection then starts from a neutral clock.
 * ServerClock is read directly, so the server runs in this test process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DormeLor.Config.TimeSync;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Stand-in for an NTP server: a UDP SNTP responder on loopback that answers mode-3 queries with
/// its own clock plus SkewMs, and the configured Stratum and Leap (to play a lying or
/// unsynchronised server).
/// </summary>
public sealed class FakeSntpServer : IDisposable
{
    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; Port and Address read it back from
    /// the socket, so every instance gets its own.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Volatile because tests change these while the Serve thread reads them for every reply; a
    /// change takes effect on the next query.
    /// </summary>
    public volatile int SkewMs, Stratum = 2, Leap;
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public string Address => "127.0.0.1:" + Port;

    /// <summary>
    /// A background thread does not hold the test process open; it ends once Dispose closes the
    /// socket.
    /// </summary>
    public FakeSntpServer() => new Thread(Serve) { IsBackground = true }.Start();

    private void Serve()
    {
        // The socket is held here: once disposed, UdpClient.Receive would meet a null socket
        // (NullReferenceException on this thread), while the socket itself throws
        // ObjectDisposedException.
        Socket socket = _udp.Client;
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        var q = new byte[512];
        try
        {
            while (true)
            {
                // Packets shorter than the 48-byte SNTP header get no reply; from is overwritten
                // with each sender so the reply goes back to it.
                if (socket.ReceiveFrom(q, ref from) < 48) continue;
                var r = new byte[48];
                // NTP header byte 0: leap indicator in the top two bits, version 4, mode 4
                // (server). Leap = 3 marks the clock as unsynchronised, which the offset test
                // expects the client to refuse.
                r[0] = (byte)((Leap << 6) | (4 << 3) | 4);
                r[1] = (byte)Stratum;
                if (Stratum == 0) "RATE"u8.CopyTo(r.AsSpan(12));
                else { r[12] = 127; r[15] = 1; }
                Array.Copy(q, 40, r, 24, 8);   // origin = client's transmit time
                // Receive (offset 32) and transmit (offset 40) timestamps are both taken at once,
                // so the server seems to take no processing time and the client's offset comes out
                // at SkewMs.
                Stamp(r, 32); Stamp(r, 40);
                socket.SendTo(r, from);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private void Stamp(byte[] b, int o)
    {
        // Milliseconds since the NTP epoch, shifted by SkewMs, so every stamp is the local clock
        // plus the configured skew.
        double ms = (DateTime.UtcNow.AddMilliseconds(SkewMs) - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        // Seconds are cut to 32 bits as NTP carries them; the fraction scales the leftover
        // milliseconds to units of 2^-32 s, e.g. 500 ms gives 500 × 4294967296 / 1000 =
        // 2147483648, which is 2^31.
        ulong secs = (ulong)(ms / 1000) & 0xFFFFFFFF, frac = (ulong)(ms % 1000 * 4294967296.0 / 1000);
        // Writes both 32-bit words most significant byte first, the order NTP sends them in.
        for (int i = 0; i < 4; i++) { b[o + i] = (byte)(secs >> (24 - 8 * i)); b[o + 4 + i] = (byte)(frac >> (24 - 8 * i)); }
    }

    public void Dispose() => _udp.Dispose();
}

/// <summary>
/// All tests of the collection share one ServerFixture and xUnit runs them one at a time, so no
/// other test changes the NTP settings meanwhile.
/// </summary>
[Collection("server")]
public class TimeSyncTests : IDisposable
{
    private readonly ServerFixture _s;
    private readonly FakeSntpServer _ntp = new();
    public TimeSyncTests(ServerFixture s) => _s = s;

    public void Dispose()
    {
        // Leaves the shared server with the check off and no correction.
        _s.Call("PUT", "/api/settings/ntp", new { enabled = false, correctTimestamps = false });
        // Without this wait the next test could still see a correction or unverified mark left
        // from this one.
        ServerFixture.WaitFor(() => !ServerClock.TimeUnverified && ServerClock.ActiveCorrectionMs == 0, 5000, "ntp off");
        _ntp.Dispose();
    }

    private JsonElement Tag(string id) => _s.Call("GET", "/api/tags/" + id).Json.GetProperty("value");

    [Fact]
    public void Ntp_settings_round_trip_and_test_reports_each_server()
    {
        // The address twice, split by ";", reads back once, and intervalSec 5 reads back as 16;
        // the check stays disabled, so no background query runs during these reads.
        var put = _s.Call("PUT", "/api/settings/ntp", new { enabled = false, servers = _ntp.Address + "; " + _ntp.Address, intervalSec = 5, maxOffsetMs = 250 });
        Assert.Equal(200, put.Status);
        var get = _s.Call("GET", "/api/settings/ntp").Json;
        Assert.Equal(_ntp.Address, get.GetProperty("servers").GetString());
        Assert.Equal(16, get.GetProperty("intervalSec").GetInt32());
        Assert.Equal(250, get.GetProperty("maxOffsetMs").GetInt32());
        // Enabling the check with an empty server list is refused with 400.
        Assert.Equal(400, _s.Call("PUT", "/api/settings/ntp", new { enabled = true, servers = "" }).Status);

        using var bad = new FakeSntpServer { Stratum = 16 };
        using var kod = new FakeSntpServer { Stratum = 0 };
        _ntp.SkewMs = 2000;
        // The test endpoint queries each comma-separated server and returns one result per server
        // in the same order.
        var test = _s.Call("POST", "/api/settings/ntp/test", new { servers = $"{_ntp.Address}, {bad.Address}, {kod.Address}" }).Json;
        // The overall result is a success here though only the first of the three servers answers
        // usably.
        Assert.True(test.GetProperty("success").GetBoolean());
        var res = test.GetProperty("results").EnumerateArray().ToArray();
        Assert.True(res[0].GetProperty("success").GetBoolean());
        // SkewMs 2000 gives an offset near +2000 ms; the ±100 ms band absorbs loopback timing.
        Assert.InRange(res[0].GetProperty("offsetMs").GetDouble(), 1900, 2100);
        Assert.Equal(2, res[0].GetProperty("stratum").GetInt32());
        Assert.Equal("127.0.0.1", res[0].GetProperty("referenceId").GetString());
        // Stratum 16 means unsynchronised; stratum 0 makes the fake send the RATE kiss code, which
        // the error names.
        Assert.Contains("stratum 16", res[1].GetProperty("error").GetString());
        Assert.Contains("Kiss-o'-Death RATE", res[2].GetProperty("error").GetString());
    }

    [Fact]
    public void Lying_or_unsynchronised_server_is_reported_and_clock_unverified()
    {
        // Too far off without correction: synced but not ok, clock unverified.
        _ntp.SkewMs = 5000;
        // An offset of 5000 ms exceeds maxOffsetMs 1000 and correctTimestamps is off, so nothing
        // corrects it and the clock stays unverified.
        _s.Call("PUT", "/api/settings/ntp", new { enabled = true, servers = _ntp.Address, maxOffsetMs = 1000, correctTimestamps = false });
        ServerFixture.WaitFor(() => Tag("Server.TimeOffsetMs").GetDouble() > 4900, what: "offset tag");
        Assert.True(ServerClock.TimeUnverified);
        // An alarm taken now is flagged in the history as taken on an unverified clock.
        Assert.Equal(201, _s.Call("POST", "/api/drivers/modbus/tags", new { opcItemId = "ntp_alm", host = "127.0.0.1", port = 1, slaveId = 1,
            registerType = "HoldingRegister", address = 9, dataType = "Float", registerCount = 2, isSimulated = true, initialValue = "5" }).Status);
        const string tag = "ModbusTcp.Modbus_127.0.0.1_1.ntp_alm";
        // With the simulated value 5 above alarmHigh 1, the alarm trips as soon as it is
        // configured, while the clock is still unverified.
        _s.Call("PUT", "/api/settings/alarms", new[] { new { opcItemId = tag, isEnable = true, alarmHigh = 1 } });
        ServerFixture.WaitFor(() => _s.Call("GET", "/api/alarms/history?tag=" + tag).Json.GetProperty("items").GetArrayLength() > 0, what: "alarm row");
        Assert.True(_s.Call("GET", "/api/alarms/history?tag=" + tag).Json.GetProperty("items")[0].GetProperty("timeUnverified").GetBoolean());
        Assert.Equal(JsonValueKind.False, Tag("Server.TimeSyncOk").ValueKind);

        // An unsynchronised server is reported; the last good offset stays on the tag.
        _ntp.Stratum = 16;
        // Only maxOffsetMs is sent; the server list and other settings from the first PUT stay in
        // force while the fake now reports stratum 16.
        _s.Call("PUT", "/api/settings/ntp", new { maxOffsetMs = 1000 });
        ServerFixture.WaitFor(() => Tag("Server.NtpStatus").GetString().Contains("stratum 16"), what: "status");
        Assert.Equal(JsonValueKind.False, Tag("Server.NtpOnline").ValueKind);
        var last = _s.Call("GET", "/api/settings/ntp").Json.GetProperty("last");
        Assert.False(last.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Chrony_on_this_machine_syncs_the_clock()
    {
        string port = Environment.GetEnvironmentVariable("DORMELOR_TEST_NTP_PORT");
        // Fails rather than skips when the variable is unset, naming the CI script that starts
        // chrony.
        Assert.False(string.IsNullOrEmpty(port), "DORMELOR_TEST_NTP_PORT unset: source .ci/setup-time.sh (chrony)");
        _s.Call("PUT", "/api/settings/ntp", new { enabled = true, servers = "127.0.0.1:" + port, maxOffsetMs = 1000, correctTimestamps = false });
        ServerFixture.WaitFor(() => Tag("Server.NtpServer").GetString().Contains(port) && Tag("Server.TimeSyncOk").ValueKind == JsonValueKind.True, what: "chrony sync");
        Assert.Equal(8, Tag("Server.NtpStratum").GetInt32());
        // Chrony serves this machine's own clock, so the measured offset stays within ±50 ms.
        Assert.InRange(Tag("Server.TimeOffsetMs").GetDouble(), -50, 50);
        Assert.False(ServerClock.TimeUnverified);
    }

    [Fact]
    public void Correction_follows_known_skew_in_server_clock()
    {
        _ntp.SkewMs = 3000;
        // maxOffsetMs 100 is far below the 3000 ms skew; with correctTimestamps on, the offset
        // becomes an active correction instead of an unverified mark.
        _s.Call("PUT", "/api/settings/ntp", new { enabled = true, servers = _ntp.Address, maxOffsetMs = 100, correctTimestamps = true });
        ServerFixture.WaitFor(() => ServerClock.ActiveCorrectionMs > 2900, what: "correction");
        // ServerClock.UtcNow runs ahead of the system clock by the correction; ±150 ms covers the
        // measurement error and the gap between the two reads.
        Assert.InRange((ServerClock.UtcNow - DateTime.UtcNow).TotalMilliseconds, 2850, 3150);
        Assert.False(ServerClock.TimeUnverified);   // corrected timestamps count as verified
        Assert.InRange(_s.Call("GET", "/api/settings/ntp").Json.GetProperty("activeCorrectionMs").GetDouble(), 2900, 3100);
    }

    [Fact]
    public void Correction_and_verification_lapse_after_their_span()
    {
        // Check on, but the only server is unsynchronised, so the driver leaves both marks alone.
        _ntp.Stratum = 16;
        // Waiting for the stratum 16 status ensures the driver has run its check before the marks
        // below are set by hand.
        _s.Call("PUT", "/api/settings/ntp", new { enabled = true, servers = _ntp.Address, correctTimestamps = true });
        ServerFixture.WaitFor(() => Tag("Server.NtpStatus").GetString().Contains("stratum 16"), what: "status");
        // Both marks last 300 ms; the 400 ms sleep below outlasts them.
        ServerClock.SetCorrection(1500, TimeSpan.FromMilliseconds(300));
        ServerClock.MarkVerified(TimeSpan.FromMilliseconds(300));
        Assert.Equal(1500, ServerClock.ActiveCorrectionMs);
        Assert.False(ServerClock.TimeUnverified);
        // While verified, ArchiveQuality returns 192 without bit 256.
        Assert.Equal(0, ServerClock.ArchiveQuality(192) & 256);
        Thread.Sleep(400);
        Assert.Equal(0, ServerClock.ActiveCorrectionMs);
        Assert.True(ServerClock.TimeUnverified);
        // Once verification lapses, bit 256 is or-ed onto the given quality: 192 | 256 = 448.
        Assert.Equal(192 | 256, ServerClock.ArchiveQuality(192));
    }

    [Fact]
    public void Offset_and_delay_follow_the_four_timestamps()
    {
        // Server 250 ms ahead, answering at once: offset ≈ +250, delay ≈ round trip.
        _ntp.SkewMs = 250;
        // Query measures against this process's clock, the same one the fake stamps from, so the
        // offset equals SkewMs.
        var r = SntpClient.Query(_ntp.Address, 2000);
        Assert.True(r.Success, r.Error);
        Assert.InRange(r.OffsetMs, 240, 260);
        // The fake's receive and transmit times are equal, so the delay is only the loopback round
        // trip, under 10 ms.
        Assert.InRange(r.DelayMs, 0, 10);
        // ServerTimeUtc is the server's time, ahead of the local clock by about the 250 ms skew.
        Assert.InRange((r.ServerTimeUtc - DateTime.UtcNow).TotalMilliseconds, 200, 300);
        _ntp.SkewMs = -800;
        Assert.InRange(SntpClient.Query(_ntp.Address, 2000).OffsetMs, -810, -790);
        _ntp.Leap = 3;
        // Leap indicator 3 makes Query fail although the reply is otherwise well-formed.
        Assert.False(SntpClient.Query(_ntp.Address, 2000).Success);
    }
}
