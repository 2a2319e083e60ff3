/*
 * Integration tests that run Modbus jobs through the running server's REST API against a Python
 * peer process, started per test on its own free loopback port. Each test starts the peer, creates
 * tags with POST /api/drivers/modbus/tags, then polls GET /api/tags until a tag reports quality
 * 192 and the expected value text. Writes are sent through REST or OPC UA and checked by reading
 * the peer's registers directly with hand-built Modbus TCP frames, bypassing the server. Every
 * process a test starts is recorded in _procs and killed in Dispose, so no peer outlives its test.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using DormeLor.Api;
using DormeLor.Drivers.Input;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Modbus jobs through the running program against stubs/modbus-peer (Debian python3-pymodbus,
/// started per test on its own loopback port; its register contents are listed at its top).
/// </summary>
[Collection("server")]
public class ModbusTests : IDisposable
{
    readonly ServerFixture _f;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port and its own peer,
    /// and tags of different tests never poll the same peer.
    /// </summary>
    readonly int _port = ServerFixture.FreePort();
    readonly List<Process> _procs = new();
    public ModbusTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Resolved once, when the class is first used; a missing script fails every test in the class.
    /// </summary>
    static readonly string PeerScript = FindPeer();
    /// <summary>
    /// Walks up from the test binary's directory, parent by parent, so the script is found whatever
    /// the build output depth; it throws once the file-system root is passed.
    /// </summary>
    static string FindPeer()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var p = Path.Combine(d.FullName, "stubs", "modbus-peer", "peer.py");
            if (File.Exists(p)) return p;
        }
        throw new FileNotFoundException("stubs/modbus-peer/peer.py");
    }

    /// <summary>
    /// Both output streams are redirected and drained asynchronously by empty handlers, so a chatty
    /// child cannot block on a full pipe.
    /// </summary>
    Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { }; p.OutputDataReceived += (_, _) => { };
        p.BeginErrorReadLine(); p.BeginOutputReadLine();
        _procs.Add(p);
        return p;
    }

    /// <summary>
    /// The wait lambda checks on each try that the peer is still running, then tries a TCP connect;
    /// it gives up after 10 s.
    /// </summary>
    Process StartPeer()
    {
        Assert.True(File.Exists("/usr/bin/python3"), "Debian python3 with python3-pymodbus is needed (.ci/setup-modbus.sh)");
        var p = Start("/usr/bin/python3", PeerScript, _port.ToString());
        ServerFixture.WaitFor(() =>
        {
            Assert.False(p.HasExited, "modbus peer exited (is python3-pymodbus installed?)");
            try { using var c = new TcpClient("127.0.0.1", _port); return true; } catch { return false; }
        }, 10000, "modbus peer");
        return p;
    }

    /// <summary>
    /// Kill(true) takes the whole process tree. Errors, such as from a process that has already
    /// exited, are swallowed so cleanup of the remaining processes goes on.
    /// </summary>
    public void Dispose()
    {
        foreach (var p in _procs) { try { p.Kill(true); p.WaitForExit(3000); } catch { } }
    }

    /// <summary>
    /// Default body: slave 1, 200 ms polling, AccessRights 3 and this test's port. Properties of
    /// the anonymous extra object are copied in by name and override defaults; for example new {
    /// RegisterCount = 2, WordOrder = "CDAB" } adds those two keys.
    /// </summary>
    void AddTag(string name, string regType, int addr, string dataType, object extra = null, string host = "127.0.0.1",
        string transport = null)
    {
        var body = new Dictionary<string, object>
        {
            ["OpcItemId"] = name, ["Host"] = host, ["Port"] = _port, ["SlaveId"] = 1, ["RegisterType"] = regType,
            ["Address"] = addr, ["DataType"] = dataType, ["PollIntervalMs"] = 200, ["AccessRights"] = 3,
        };
        if (transport != null) body["Transport"] = transport;
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) body[p.Name] = p.GetValue(extra);
        var r = _f.Call("POST", "/api/drivers/modbus/tags", body);
        Assert.True(r.Status == 201, r.Body);
    }

    /// <summary>The tag of GET /api/tags whose id ends with ".{name}".</summary>
    JsonElement? Tag(string name)
    {
        // The test knows only the short name, so a tag is matched by its id ending in "." + name,
        // ignoring case; the first match wins.
        foreach (var t in _f.Call("GET", "/api/tags").Json.EnumerateArray())
            if (t.GetProperty("id").GetString().EndsWith("." + name, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    string Id(string name) => Tag(name)?.GetProperty("id").GetString();

    /// <summary>
    /// JsonElement is not IConvertible, so Convert.ToString uses its ToString: numbers give their
    /// raw JSON text and booleans give "True"/"False", which is why Bool tags are compared with
    /// "True".
    /// </summary>
    bool GoodValue(string name, string expected)
    {
        var t = Tag(name);
        return t != null && t.Value.GetProperty("quality").GetInt32() == 192
            && Convert.ToString(t.Value.GetProperty("value"), System.Globalization.CultureInfo.InvariantCulture)
               is var s && s == expected;
    }

    void WaitValue(string name, string expected, int ms = 15000)
        => ServerFixture.WaitFor(() => GoodValue(name, expected), ms, $"{name} = {expected} (now {Tag(name)})");

    /// <summary>Reads holding registers (fc 3) or coils (fc 1) straight from the peer, bypassing the program.</summary>
    ushort[] PeerRead(byte fc, int addr, int count)
    {
        using var c = new TcpClient("127.0.0.1", _port);
        var s = c.GetStream();
        // MBAP header with transaction id 9, protocol 0, length 6 and unit 1, then the function
        // code, a big-endian start address and a count whose high byte is 0, so at most 255 items.
        s.Write(new byte[] { 0, 9, 0, 0, 0, 6, 1, fc, (byte)(addr >> 8), (byte)addr, 0, (byte)count });
        var buf = new byte[260];
        // Reads until the 9-byte header (MBAP, function code, byte count at buf[8]) and then
        // buf[8] data bytes have arrived, as TCP may split the answer.
        int n = 0;
        while (n < 9 || n < 9 + buf[8]) n += s.Read(buf, n, buf.Length - n);
        // Coils are packed LSB first: coil 9 is bit 1 of buf[10].
        if (fc == 1) return Enumerable.Range(0, count).Select(i => (ushort)((buf[9 + i / 8] >> (i % 8)) & 1)).ToArray();
        return Enumerable.Range(0, count).Select(i => (ushort)(buf[9 + 2 * i] << 8 | buf[10 + 2 * i])).ToArray();
    }

    [Fact]
    public void Polling_decodes_every_register_type_data_type_and_byte_order_then_goes_bad_and_recovers()
    {
        var peer = StartPeer();
        AddTag("mbP_coil", "Coil", 0, "Bool");
        AddTag("mbP_di", "DiscreteInput", 1, "Bool");
        AddTag("mbP_i16", "InputRegister", 0, "Int16");
        AddTag("mbP_u16", "InputRegister", 1, "UInt16");
        AddTag("mbP_ba", "InputRegister", 1, "UInt16", new { ByteOrder = "BA" });
        // The expected "4" is the value after Scale and Offset are applied.
        AddTag("mbP_fABCD", "HoldingRegister", 0, "Float32", new { RegisterCount = 2, WordOrder = "ABCD", Scale = 2.0, Offset = 1.0 });
        AddTag("mbP_fCDAB", "HoldingRegister", 2, "Float32", new { RegisterCount = 2, WordOrder = "CDAB" });
        AddTag("mbP_fBADC", "HoldingRegister", 4, "Float32", new { RegisterCount = 2, WordOrder = "BADC" });
        AddTag("mbP_fDCBA", "HoldingRegister", 6, "Float32", new { RegisterCount = 2, WordOrder = "DCBA" });
        AddTag("mbP_i32", "HoldingRegister", 8, "Int32", new { RegisterCount = 2 });
        AddTag("mbP_u32", "HoldingRegister", 10, "UInt32", new { RegisterCount = 2 });
        AddTag("mbP_f64", "HoldingRegister", 12, "Float64", new { RegisterCount = 4 });
        AddTag("mbP_str", "HoldingRegister", 16, "String", new { StringLength = 5 });

        WaitValue("mbP_coil", "True");
        WaitValue("mbP_di", "True");
        WaitValue("mbP_i16", "-5");
        WaitValue("mbP_u16", "1234");
        WaitValue("mbP_ba", "53764"); // 0x04D2 read byte-swapped
        WaitValue("mbP_fABCD", "4");
        foreach (var o in new[] { "CDAB", "BADC", "DCBA" }) WaitValue("mbP_f" + o, "1.5");
        WaitValue("mbP_i32", "-100000");
        WaitValue("mbP_u32", "3000000000");
        WaitValue("mbP_f64", "-2.25");
        WaitValue("mbP_str", "HELLO");

        // Online is true when a connection on this test's port reports isOnline.
        bool Online() => _f.Call("GET", "/api/connections/all").Json.EnumerateArray()
            .Any(c => c.GetProperty("port").ToString() == _port.ToString() && c.GetProperty("isOnline").GetBoolean());
        Assert.True(Online());
        // Killing the peer must turn the tag's quality to 0 (Bad) and the connection offline; a
        // peer restarted on the same port must be picked up again without re-adding tags.
        peer.Kill(true); peer.WaitForExit();
        ServerFixture.WaitFor(() => Tag("mbP_i16")?.GetProperty("quality").GetInt32() == 0 && !Online(), 15000, "Bad quality");
        StartPeer();
        WaitValue("mbP_i16", "-5");
        WaitValue("mbP_str", "HELLO");
        Assert.True(Online());
    }

    [Fact]
    public void Rest_writes_reach_the_peer_as_fc05_fc06_and_fc16()
    {
        StartPeer();
        AddTag("mbW_coil", "Coil", 5, "Bool");
        AddTag("mbW_i16", "HoldingRegister", 20, "Int16");
        AddTag("mbW_f32", "HoldingRegister", 22, "Float32", new { RegisterCount = 2, WordOrder = "CDAB" });
        AddTag("mbW_i64", "HoldingRegister", 26, "Int64");
        WaitValue("mbW_i16", "0");
        foreach (var (name, value) in new[] { ("mbW_coil", "1"), ("mbW_i16", "-7"), ("mbW_f32", "2.5"), ("mbW_i64", "-2") })
        {
            var r = _f.Call("POST", "/api/drivers/write/" + Id(name), new { value });
            Assert.True(r.Status == 200, name + ": " + r.Body);
        }
        Assert.Equal(new ushort[] { 1 }, PeerRead(1, 5, 1));
        // Register 20 holds -7 as 0xFFF9, register 21 is untouched, and 2.5 (0x40200000) lies in
        // registers 22–23 low word first because of CDAB.
        Assert.Equal(new ushort[] { 0xFFF9, 0, 0x0000, 0x4020 }, PeerRead(3, 20, 4));
        WaitValue("mbW_f32", "2.5");
        // No RegisterCount is given, so Int64 takes four registers from its data type; -2 is
        // 0xFFFF FFFF FFFF FFFE, high word first.
        Assert.Equal(new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFE }, PeerRead(3, 26, 4));
        WaitValue("mbW_i64", "-2");
        // A value that does not parse as the tag's type is refused with 422.
        Assert.Equal(422, _f.Call("POST", "/api/drivers/write/" + Id("mbW_i16"), new { value = "x" }).Status);
    }

    [Fact]
    public void Opc_ua_client_write_to_a_modbus_tag_reaches_the_peer()
    {
        StartPeer();
        AddTag("mbU_i16", "HoldingRegister", 40, "Int16");
        WaitValue("mbU_i16", "0");
        // The OPC UA node id is the tag id in namespace 1; -9 must arrive as 0xFFF7.
        var r = OpcUaTests.Run($"opc.tcp://127.0.0.1:{_f.OpcUaPort}", "write", "ns=1;s=" + Id("mbU_i16"), "Int16", "-9");
        Assert.Equal("Good", r.GetProperty("status").GetString());
        Assert.Equal(new ushort[] { 0xFFF7 }, PeerRead(3, 40, 1));
    }

    [Fact]
    public void Modbus_tag_rest_lists_updates_and_reloads_without_restart()
    {
        StartPeer();
        AddTag("mbR_reg", "InputRegister", 0, "Int16");
        WaitValue("mbR_reg", "-5");
        var row = _f.Call("GET", "/api/drivers/modbus/tags").Json.EnumerateArray()
            .Single(t => t.GetProperty("OpcItemId").GetString().EndsWith(".mbR_reg"));
        // Moving the tag to register 1 as UInt16 must change the polled value to 1234 with no
        // restart.
        var put = _f.Call("PUT", "/api/drivers/modbus/tags", new
        {
            OpcItemId = row.GetProperty("OpcItemId").GetString(), RegisterType = "InputRegister", Address = 1,
            DataType = "UInt16", PollIntervalMs = 200,
        });
        Assert.True(put.Status == 200, put.Body);
        WaitValue("mbR_reg", "1234");
        // A second tag under an existing name is refused with 409.
        Assert.Equal(409, _f.Call("POST", "/api/drivers/modbus/tags",
            new { OpcItemId = "mbR_reg", Host = "127.0.0.1", Port = _port }).Status);
        // A deleted tag's name can be taken again.
        Assert.Equal(200, _f.Call("DELETE", "/api/tags/" + Uri.EscapeDataString(Id("mbR_reg"))).Status);
        AddTag("mbR_reg", "InputRegister", 0, "Int16");
        WaitValue("mbR_reg", "-5");

        // A multi-register tag's word order reads back as chosen, after create and after update.
        AddTag("mbR_f", "HoldingRegister", 0, "Float32", new { RegisterCount = 2, WordOrder = "ABCD" });
        JsonElement Listed() => _f.Call("GET", "/api/drivers/modbus/tags").Json.EnumerateArray()
            .Single(t => t.GetProperty("OpcItemId").GetString().EndsWith(".mbR_f"));
        Assert.Equal("ABCD", Listed().GetProperty("WordOrder").GetString());
        // The PUT names a different word order, and the listing must show it afterwards.
        put = _f.Call("PUT", "/api/drivers/modbus/tags", new
        {
            OpcItemId = Listed().GetProperty("OpcItemId").GetString(), RegisterType = "HoldingRegister", DataType = "Float32",
            RegisterCount = 2, WordOrder = "BADC",
        });
        Assert.True(put.Status == 200, put.Body);
        Assert.Equal("BADC", Listed().GetProperty("WordOrder").GetString());
    }

    [Fact]
    public void Live_test_reads_the_variables_and_stores_the_result()
    {
        StartPeer();
        var r = _f.Call("POST", "/api/drivers/modbus/test", new
        {
            Host = "127.0.0.1", Port = _port, SlaveId = 1,
            Variables = new object[]
            {
                new { Name = "f", StartRegister = 2, RegisterCount = 2, DataType = "Float", FunctionCode = 3, ByteOrder = "CDAB" },
                new { Name = "u", StartRegister = 1, RegisterCount = 1, DataType = "UInt16", FunctionCode = 4 },
            },
        });
        Assert.True(r.Status == 200 && r.Json.GetProperty("success").GetBoolean(), r.Body);
        // Stored results are keyed by host, port and slave id; an unknown key gives 404.
        string key = ModbusTestResultStore.MakeConnectionKey("127.0.0.1", _port, 1);
        var all = _f.Call("GET", "/api/drivers/modbus/test/results");
        Assert.Contains(key, all.Body);
        var one = _f.Call("GET", "/api/drivers/modbus/test/results/" + key);
        Assert.True(one.Status == 200, one.Body);
        // GoodCount 2 means both variables, a CDAB float from function code 3 and a UInt16 from
        // function code 4, were read without error.
        Assert.Equal(2, one.Json.GetProperty("GoodCount").GetInt32());
        Assert.Contains("1.5", one.Body);
        Assert.Contains("1234", one.Body);
        Assert.Equal(404, _f.Call("GET", "/api/drivers/modbus/test/results/nothing-here").Status);
    }

    [Fact]
    public void Rtu_over_a_pseudo_terminal_pair_polls_and_writes()
    {
        Assert.True(File.Exists("/usr/bin/socat"), "socat is needed (.ci/setup-modbus.sh)");
        // socat links two pseudo-terminals at a and b: the peer serves RTU on b while the server's
        // tags open a as their host.
        string dir = Directory.CreateTempSubdirectory("mbpty").FullName, a = dir + "/a", b = dir + "/b";
        Start("/usr/bin/socat", $"pty,raw,echo=0,link={a}", $"pty,raw,echo=0,link={b}");
        ServerFixture.WaitFor(() => File.Exists(a) && File.Exists(b), 5000, "pty pair");
        Start("/usr/bin/python3", PeerScript, "rtu", b);
        // The transport string gives baud rate, data bits, parity and stop bits; the first value
        // may take up to 20 s over the serial link.
        AddTag("mbS_u16", "InputRegister", 1, "UInt16", host: a, transport: "rtu:9600,8,N,1");
        AddTag("mbS_i16", "HoldingRegister", 30, "Int16", host: a, transport: "rtu:9600,8,N,1");
        WaitValue("mbS_u16", "1234", 20000);
        Assert.Equal(200, _f.Call("POST", "/api/drivers/write/" + Id("mbS_i16"), new { value = "42" }).Status);
        WaitValue("mbS_i16", "42");
    }

    [Fact]
    public void Register_count_follows_the_data_type_unless_given()
    {
        // Count builds a tag config and asks it for its effective register count.
        int Count(string type, int strLen = 0, int regs = 0)
            => new DormeLor.Api.Models.ModbusTagConfig { DataType = type, StringLength = strLen, RegisterCount = regs }.GetEffectiveRegisterCount();
        // Expected: 1 for 16-bit, 2 for 32-bit and 4 for 64-bit types; 3 for a 5-character string
        // and 16 for a string without length; 1 for an unknown type; an explicit RegisterCount of
        // 6 overrides the type.
        Assert.Equal(new[] { 1, 2, 2, 4, 3, 16, 1, 6 },
            new[] { Count("int16"), Count("Float32"), Count("UInt32"), Count("Float64"), Count("String", 5), Count("String"),
                    Count("unknown"), Count("Float32", regs: 6) });
    }
}
