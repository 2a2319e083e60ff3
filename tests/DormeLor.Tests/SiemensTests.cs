/*
 * Integration tests that configure Siemens S7 connections and tags through the shared
 * ServerFixture's REST API, then check what the server polls and writes against a stub PLC,
 * cross-checking with direct S7.Net reads. Connection and Tag build the configuration and Value
 * and Good read a tag back, so most tests run in one order: create a connection, add tags, wait
 * for Good quality, then assert values or write. The fixture is shared by the "server" collection,
 * so each test uses its own instance name, and item ids take the form "Siemens.<instance>.<item>".
 * Some tests start their own stub PLC process on another loopback address or port so the shared
 * one keeps serving.
 */
using System.Diagnostics;
using System.Text.Json;
using S7.Net;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Siemens S7 jobs against the PLC stand-in (stubs/s7-plc, started by .ci/setup-s7.sh on
/// 127.0.0.1:102; DORMELOR_TEST_S7_HOST). Its DB1/M/I/Q contents are listed in plc.js.
/// </summary>
[Collection("server")]
public class SiemensTests
{
    private readonly ServerFixture _s;
    /// <summary>
    /// Read in the static initializer, so a missing variable makes every test in this class fail
    /// when it is constructed.
    /// </summary>
    private static readonly string Host = Environment.GetEnvironmentVariable("DORMELOR_TEST_S7_HOST")
        ?? throw new InvalidOperationException("DORMELOR_TEST_S7_HOST not set: source .ci/setup-s7.sh first");

    public SiemensTests(ServerFixture s) => _s = s;

    /// <summary>
    /// Creates a connection with rack 0, slot 1 and a 200 ms poll, then finds its id by listing all
    /// connections and matching the name; First throws if the name is absent, so names must be
    /// unique across tests.
    /// </summary>
    private int Connection(string name, string host, int port = 102)
    {
        var r = _s.Call("POST", "/api/drivers/siemens/connections",
            new { instanceName = name, host, port, rack = 0, slot = 1, plcType = "S7-1500", pollInterval = 200 });
        Assert.Equal(200, r.Status);
        var list = _s.Call("GET", "/api/drivers/siemens/connections").Json;
        return list.EnumerateArray().First(c => c.GetProperty("instanceName").GetString() == name).GetProperty("id").GetInt32();
    }

    /// <summary>
    /// A bit of -1 and a length of 0 are the defaults for tags that are neither Bool bits nor
    /// strings.
    /// </summary>
    private void Tag(int conn, string name, string address, int offset, string type, int bit = -1, int len = 0)
    {
        var r = _s.Call("POST", "/api/drivers/siemens/tags", new
        {
            connectionId = conn, itemId = name, address, offset, dataType = type, bitNumber = bit,
            stringLength = len, accessRights = 3
        });
        // Either 200 or 201 is accepted as success, and the body is shown if the assertion fails.
        Assert.True(r.Status is 200 or 201, r.Body);
    }

    private JsonElement Value(string id)
    {
        var r = _s.Call("GET", "/api/tags/" + Uri.EscapeDataString(id));
        // A non-200 reply yields a default JsonElement (Undefined), which Good treats as not Good.
        return r.Status == 200 ? r.Json : default;
    }

    /// <summary>
    /// 192 is the quality value taken as Good; any other quality, or a missing tag, gives false.
    /// </summary>
    private bool Good(string id) => Value(id) is { ValueKind: JsonValueKind.Object } v && v.GetProperty("quality").GetInt32() == 192;

    [Fact]
    public void Polling_reads_every_area_and_type_with_device_info()
    {
        int c = Connection("s7poll", Host);
        Tag(c, "w", "DB1.DBW2", 2, "Word");
        Tag(c, "i", "DB1.DBW4", 4, "Int");
        Tag(c, "d", "DB1.DBD6", 6, "DInt");
        Tag(c, "r", "DB1.DBD10", 10, "Real");
        Tag(c, "x", "DB1.DBX0.2", 0, "Bool", 2);
        Tag(c, "s", "DB1.STRING14", 14, "String", -1, 20);
        Tag(c, "ws", "DB1.DBB36", 36, "WString", -1, 10);
        Tag(c, "mx", "M0.7", 0, "Bool", 7);
        Tag(c, "mw", "MW10", 10, "Word");
        Tag(c, "mr", "MD20", 20, "Real");
        Tag(c, "iw", "IW2", 2, "Word");
        Tag(c, "id", "ID0", 0, "DInt");
        Tag(c, "qx", "Q0.4", 0, "Bool", 4);
        Tag(c, "qw", "%QW2", 2, "Word");
        var expect = new Dictionary<string, object>
        {
            ["w"] = 1234, ["i"] = -1234, ["d"] = 123456, ["r"] = 3.5, ["x"] = true, ["s"] = "Hello S7", ["ws"] = "Ahoj ěšč",
            ["mx"] = true, ["mw"] = 500, ["mr"] = 1.25, ["iw"] = 7, ["id"] = 0x03000007, ["qx"] = true, ["qw"] = 9,
        };
        // Compares text case-insensitively so that a bool's "True" matches the JSON "true"; for
        // strings, JsonElement.ToString gives the text without quotes.
        bool Polled(string k) => Good("Siemens.s7poll." + k)
            && string.Equals(expect[k].ToString(), Value("Siemens.s7poll." + k).GetProperty("value").ToString(), StringComparison.OrdinalIgnoreCase);
        // All fourteen tags must be Good with their expected values at the same poll check, within
        // 20 s.
        ServerFixture.WaitFor(() => expect.Keys.All(Polled), 20000, "all S7 values polled, Good");
        Assert.Equal("RUN", Value("Siemens.s7poll.Device.State").GetProperty("value").GetString());
        Assert.True(Value("Siemens.s7poll.Device.MaxPDU").GetProperty("value").GetInt32() > 0);
    }

    private static Plc OpenPlc(string host = null)
    {
        // Uses the same CPU type, rack 0 and slot 1 as the connections the tests create, so it
        // reaches the same stub PLC directly.
        var plc = new Plc(CpuType.S71500, host ?? Host, 0, 1);
        plc.Open();
        return plc;
    }

    [Fact]
    public void Writes_reach_the_plc()
    {
        int c = Connection("s7write", Host);
        Tag(c, "ww", "DB1.DBW100", 100, "Word");
        Tag(c, "wr", "DB1.DBD104", 104, "Real");
        Tag(c, "wx", "DB1.DBX108.3", 108, "Bool", 3);
        Tag(c, "wstr", "DB1.STRING110", 110, "String", -1, 20);
        Tag(c, "wws", "DB1.DBB140", 140, "WString", -1, 10);
        ServerFixture.WaitFor(() => new[] { "ww", "wr", "wx", "wstr", "wws" }.All(k => Good("Siemens.s7write." + k)), 20000, "write tags Good");
        // Numbers are sent as JSON strings and the bool as a JSON literal; each body is passed as
        // a string, so Call sends it unchanged.
        foreach (var (k, v) in new[] { ("ww", "\"54321\""), ("wr", "\"-2.75\""), ("wx", "true"), ("wstr", "\"Ahoj PLC\""), ("wws", "\"Čau 42\"") })
        {
            var r = _s.Call("POST", "/api/drivers/write/Siemens.s7write." + k, "{\"value\":" + v + "}");
            Assert.True(r.Status == 200, k + ": " + r.Body);
        }
        using var plc = OpenPlc();
        Assert.Equal((ushort)54321, plc.Read(DataType.DataBlock, 1, 100, VarType.Word, 1));
        Assert.Equal(-2.75f, plc.Read(DataType.DataBlock, 1, 104, VarType.Real, 1));
        // Byte 108 reads 0x08 (1 << 3) only if bit 3 is set and the byte's other bits are clear.
        Assert.Equal((byte)0x08, plc.Read(DataType.DataBlock, 1, 108, VarType.Byte, 1));
        Assert.Equal("Ahoj PLC", plc.Read(DataType.DataBlock, 1, 110, VarType.S7String, 20));
        Assert.Equal("Čau 42", plc.Read(DataType.DataBlock, 1, 140, VarType.S7WString, 10));
    }

    [Fact]
    public void Rest_tags_and_connections_reload_the_driver()
    {
        int c = Connection("s7rest", Host);
        Tag(c, "rt", "DB1.DBW2", 2, "Word");
        var listed = _s.Call("GET", "/api/drivers/siemens/tags").Json.EnumerateArray()
            .Single(t => t.GetProperty("opcItemId").GetString() == "Siemens.s7rest.rt");
        // The db field comes from the "DB1" prefix of the address.
        Assert.Equal(1, listed.GetProperty("db").GetInt32());
        ServerFixture.WaitFor(() => Good("Siemens.s7rest.rt") && Value("Siemens.s7rest.rt").GetProperty("value").GetInt32() == 1234);

        var put = _s.Call("PUT", "/api/drivers/siemens/tags", new
        {
            connectionId = c, opcItemId = "Siemens.s7rest.rt", address = "DB1.DBW4", offset = 4, dataType = "Int", accessRights = 3
        });
        Assert.True(put.Status == 200, put.Body);
        // Seeing -1234 shows the updated tag now polls DBW4 (the Int) rather than DBW2.
        ServerFixture.WaitFor(() => Value("Siemens.s7rest.rt").GetProperty("value").GetInt32() == -1234, 20000, "tag moved to DBW4");

        var del = _s.Call("DELETE", "/api/drivers/siemens/connections", new { id = c });
        Assert.True(del.Status == 200, del.Body);
        Assert.DoesNotContain(_s.Call("GET", "/api/drivers/siemens/connections").Json.EnumerateArray(),
            x => x.GetProperty("id").GetInt32() == c);
        // The driver is reloaded too: the deleted connection's tag is no longer written.
        ServerFixture.WaitFor(() => _s.Call("POST", "/api/drivers/write/Siemens.s7rest.rt", "{\"value\":\"-1234\"}").Status != 200,
            10000, "driver without the deleted connection");
    }

    [Fact]
    public void Tools_test_read_bytes_and_scan()
    {
        var test = _s.Call("POST", "/api/drivers/siemens/proxy/test", new { host = Host, rack = 0, slot = 1, cpuType = "S71500" }).Json;
        Assert.True(test.GetProperty("connected").GetBoolean(), test.ToString());
        Assert.Equal("RUN", test.GetProperty("statusText").GetString());

        var read = _s.Call("POST", "/api/drivers/siemens/proxy/read-bytes", new
        {
            host = Host, rack = 0, slot = 1, cpuType = "S71500",
            reads = new object[] { new { area = "DB", db = 1, offset = 1, count = 5 }, new { area = "M", offset = 10, count = 2 }, new { area = "DB", db = 99, offset = 0, count = 1 } }
        }).Json;
        var res = read.GetProperty("results");
        // Bytes 1 to 5 of DB1 hold 0x2A (42), then 1234 (04D2) and -1234 (FB2E) big-endian,
        // matching the Word and Int tags at offsets 2 and 4.
        Assert.Equal("2A04D2FB2E", res[0].GetProperty("bytes").GetString());
        // MW10 holds 500, which is 01F4.
        Assert.Equal("01F4", res[1].GetProperty("bytes").GetString());
        // Reading DB99 gives an error string in that entry without failing the other reads.
        Assert.Equal(JsonValueKind.String, res[2].GetProperty("error").ValueKind);

        int last = int.Parse(Host.Split('.')[3]);
        var scan = _s.Call("POST", "/api/drivers/siemens/scan", new { network = Host[..Host.LastIndexOf('.')], from = last, to = last, slot = 1 }).Json;
        var found = Assert.Single(scan.GetProperty("results").EnumerateArray());
        Assert.True(found.GetProperty("s7").GetBoolean(), found.ToString());
        Assert.Equal("RUN", found.GetProperty("status").GetString());
    }

    /// <summary>Starts a PLC stand-in of a test's own (stubs/s7-plc/plc.js) on host:port.</summary>
    private static Process StartPlc(string host, int port)
    {
        // Walks up from the test output folder until it finds the stub script.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "s7-plc", "plc.js"))) dir = Path.GetDirectoryName(dir)!;
        var psi = new ProcessStartInfo("node", Path.Combine(dir, "stubs", "s7-plc", "plc.js")) { RedirectStandardOutput = true };
        psi.Environment["S7_PLC_HOST"] = host;
        psi.Environment["S7_PLC_PORT"] = port.ToString();
        var p = Process.Start(psi)!;
        // Blocks until the stub's first output line reports it is listening, so no test connects
        // before its port is open.
        Assert.Contains("listening", p.StandardOutput.ReadLine());
        return p;
    }

    [Fact]
    public void Tools_and_driver_reach_a_plc_on_another_port()
    {
        int port = ServerFixture.FreePort();
        // A free port makes the driver and tools use a non-default port rather than 102.
        using var plc = StartPlc("127.0.0.3", port);
        try
        {
            var test = _s.Call("POST", "/api/drivers/siemens/proxy/test", new { host = "127.0.0.3", port, rack = 0, slot = 1, cpuType = "S71500" }).Json;
            Assert.True(test.GetProperty("connected").GetBoolean(), test.ToString());
            var read = _s.Call("POST", "/api/drivers/siemens/proxy/read-bytes", new
            {
                host = "127.0.0.3", port, rack = 0, slot = 1, cpuType = "S71500", reads = new object[] { new { area = "DB", db = 1, offset = 1, count = 1 } }
            }).Json;
            Assert.Equal("2A", read.GetProperty("results")[0].GetProperty("bytes").GetString());

            int c = Connection("s7port", "127.0.0.3", port);
            Tag(c, "pw", "DB1.DBW2", 2, "Word");
            ServerFixture.WaitFor(() => Good("Siemens.s7port.pw") && Value("Siemens.s7port.pw").GetProperty("value").GetInt32() == 1234,
                20000, "polled through the connection's port");
            Assert.Equal(200, _s.Call("POST", "/api/drivers/write/Siemens.s7port.pw", "{\"value\":\"4321\"}").Status);
            // Removed so the connection doesn't keep polling once this PLC is killed.
            _s.Call("DELETE", "/api/drivers/siemens/connections", new { id = c });
        }
        finally { plc.Kill(); }
    }

    [Fact]
    public void Lost_plc_gives_bad_quality_and_reconnects()
    {
        // A PLC of this test's own on 127.0.0.2:102, so the shared one keeps running.
        Process Start() => StartPlc("127.0.0.2", 102);
        var plc = Start();
        try
        {
            int c = Connection("s7lost", "127.0.0.2");
            Tag(c, "lw", "DB1.DBW2", 2, "Word");
            ServerFixture.WaitFor(() => Good("Siemens.s7lost.lw"), 20000, "Good before");
            plc.Kill();
            plc.WaitForExit();
            ServerFixture.WaitFor(() => !Good("Siemens.s7lost.lw"), 20000, "Bad after the PLC went away");
            plc = Start();
            // A longer timeout allows for the driver's reconnect attempts after the new PLC
            // process starts.
            ServerFixture.WaitFor(() => Good("Siemens.s7lost.lw"), 30000, "Good after reconnect");
            _s.Call("DELETE", "/api/drivers/siemens/connections", new { id = c });
        }
        finally { if (!plc.HasExited) plc.Kill(); }
    }

    [Fact]
    public void Library_decodes_big_endian_values_and_strings()
    {
        // Reads the shared PLC directly with S7.Net, bypassing the server, to check its decoding
        // of the PLC data.
        using var plc = OpenPlc();
        Assert.Equal((short)-1234, plc.Read(DataType.DataBlock, 1, 4, VarType.Int, 1));
        Assert.Equal(123456, plc.Read(DataType.DataBlock, 1, 6, VarType.DInt, 1));
        Assert.Equal(3.5f, plc.Read(DataType.DataBlock, 1, 10, VarType.Real, 1));
        // Two Words from offset 2: 1234, then the -1234 Int at offset 4 read unsigned as 64302
        // (FB2E).
        Assert.Equal(new ushort[] { 1234, 64302 }, plc.Read(DataType.DataBlock, 1, 2, VarType.Word, 2));
        // STRING: [max, current] + Latin-1; WSTRING: [max16, current16] + UTF-16BE.
        Assert.Equal("Hello S7", plc.Read(DataType.DataBlock, 1, 14, VarType.S7String, 20));
        Assert.Equal("Ahoj ěšč", plc.Read(DataType.DataBlock, 1, 36, VarType.S7WString, 10));
        // Longer than one PDU: split into several requests, bytes in order.
        var all = plc.ReadBytes(DataType.DataBlock, 1, 0, 512);
        Assert.Equal(512, all.Length);
        // Offset 0 is 0x05, which has bit 2 set for the x tag, then 42 and 1234 as above.
        Assert.Equal(new byte[] { 0x05, 42, 0x04, 0xD2 }, all[..4]);
        // 0x81 has bit 7 set, the same bit the mx tag (M0.7) reads as true.
        Assert.Equal((byte)0x81, plc.Read(DataType.Memory, 0, 0, VarType.Byte, 1));
    }
}
