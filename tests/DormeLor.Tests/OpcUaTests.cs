/*
 * Checks the OPC UA server through a node-opcua client started as a child process for each
 * scenario. The UA server publishes the same AddressSpace as the DA server, so tags registered
 * here show up to the client. Run waits for a one-shot command and parses its last JSON line,
 * while the subscribe test reads the client's output line by line as values arrive. The last two
 * tests call the binary encoder and decoder directly, without a network.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DormeLor.Drivers;
using DormeLor.OpcUa;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// The started program's OPC UA server driven by a real client: npm node-opcua through
/// stubs/opcua-client/client.js (installed by .ci/setup-opcua.sh, which exports DORMELOR_TEST_OPCUA_CLIENT).
/// </summary>
[Collection("server")]
public class OpcUaTests
{
    private readonly ServerFixture _s;
    public OpcUaTests(ServerFixture s) => _s = s;
    private AddressSpace Space => _s.Host.OpcDaServer.AddressSpace;
    /// <summary>
    /// A port of 0 means the fixture's own OPC UA port.
    /// </summary>
    private string Endpoint(int port = 0) => $"opc.tcp://127.0.0.1:{(port == 0 ? _s.OpcUaPort : port)}";

    private static Process StartClient(params string[] args)
    {
        // The test fails at once if the environment variable does not point at an existing client
        // script.
        string client = Environment.GetEnvironmentVariable("DORMELOR_TEST_OPCUA_CLIENT");
        Assert.True(File.Exists(client), "DORMELOR_TEST_OPCUA_CLIENT is not set to client.js: source .ci/setup-opcua.sh first");
        var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(client);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }

    /// <summary>
    /// Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill and
    /// block the child. The last line starting with '{' or '[' is the client's answer, because
    /// node-opcua also logs to stdout.
    /// </summary>
    internal static JsonElement Run(params string[] args)
    {
        using var p = StartClient(args);
        var err = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "client timed out");
        Assert.True(p.ExitCode == 0, "client failed: " + err.Result);
        return JsonDocument.Parse(stdout.Split('\n').Last(l => l.StartsWith('{') || l.StartsWith('['))).RootElement;
    }

    /// <summary>
    /// Single throws unless exactly one browsed tag has this path.
    /// </summary>
    private static JsonElement Tag(JsonElement browse, string path) =>
        browse.GetProperty("tags").EnumerateArray().Single(t => t.GetProperty("path").GetString() == path);

    [Fact]
    public void Client_connects_browses_the_project_folder_and_reads_values_and_server_status()
    {
        // A dotted tag id appears as the folder path /INDUSTRY/UaTest/Browse/... with the node id
        // "ns=1;s=" plus the id.
        Space.RegisterTag("UaTest.Browse.Temp", 21.5, VarEnum.VT_R8);
        Space.RegisterTag("UaTest.Browse.Count", 7, VarEnum.VT_I4);
        Space.RegisterTag("UaTest.Browse.On", true, VarEnum.VT_BOOL);
        var b = Run(Endpoint(), "browse");
        // The Objects folder is expected to hold only the standard Server object and the project
        // folder, in that order.
        Assert.Equal(new[] { "Server", "INDUSTRY" }, b.GetProperty("objects").EnumerateArray().Select(o => o.GetString()));
        var temp = Tag(b, "/INDUSTRY/UaTest/Browse/Temp");
        Assert.Equal(("ns=1;s=UaTest.Browse.Temp", 21.5, "Double"),
            (temp.GetProperty("nodeId").GetString(), temp.GetProperty("value").GetDouble(), temp.GetProperty("dataType").GetString()));
        Assert.Equal((7, "Int32"), (Tag(b, "/INDUSTRY/UaTest/Browse/Count").GetProperty("value").GetInt32(),
                                    Tag(b, "/INDUSTRY/UaTest/Browse/Count").GetProperty("dataType").GetString()));
        Assert.True(Tag(b, "/INDUSTRY/UaTest/Browse/On").GetProperty("value").GetBoolean());
        Assert.Equal(0, b.GetProperty("serverState").GetInt32());   // Running
        // The server time must be current, within the last minute.
        Assert.True(b.GetProperty("currentTime").GetDateTime() > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void Client_writes_a_writable_tag_into_the_address_space_and_a_read_only_tag_is_refused()
    {
        // Access rights 3 make the first tag writable; 1 makes the second read-only.
        Space.RegisterTag("UaTest.Write.Set", 1.0, VarEnum.VT_R8, "", 3);
        Space.RegisterTag("UaTest.Write.Ro", 1.0, VarEnum.VT_R8, "", 1);
        Assert.Equal("Good", Run(Endpoint(), "write", "ns=1;s=UaTest.Write.Set", "Double", "3.5").GetProperty("status").GetString());
        Assert.Equal(3.5, Convert.ToDouble(Space.ReadValue("UaTest.Write.Set")));
        // The refused write answers BadNotWritable and leaves the value at 1.0.
        Assert.Equal("BadNotWritable", Run(Endpoint(), "write", "ns=1;s=UaTest.Write.Ro", "Double", "9").GetProperty("status").GetString());
        Assert.Equal(1.0, Convert.ToDouble(Space.ReadValue("UaTest.Write.Ro")));
    }

    [Fact]
    public void Subscribed_client_receives_a_data_change_when_the_tag_changes()
    {
        Space.RegisterTag("UaTest.Sub.Level", 1, VarEnum.VT_I4);
        // The client subscribes to one node and is expected to exit on its own after two
        // notifications.
        using var p = StartClient(Endpoint(), "subscribe", "ns=1;s=UaTest.Sub.Level", "2");
        int NextValue()   // the client's next JSON line (node-opcua also logs to stdout)
        {
            string line;
            // A null line means the client has ended, and its stderr goes into the failure
            // message.
            do line = p.StandardOutput.ReadLine() ?? throw new Xunit.Sdk.XunitException("client ended: " + p.StandardError.ReadToEnd());
            while (!line.StartsWith('{'));
            return JsonDocument.Parse(line).RootElement.GetProperty("value").GetInt32();
        }
        // The subscription first delivers the current value 1, and only then the change to 2.
        Assert.Equal(1, NextValue());
        Space.WriteValue("UaTest.Sub.Level", 2);
        Assert.Equal(2, NextValue());
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void Opcua_settings_are_read_and_saved_and_the_new_port_serves_after_restart()
    {
        // The fixture starts with OPC UA enabled on its own port.
        var get = _s.Call("GET", "/api/settings/opcua");
        Assert.Equal((200, _s.OpcUaPort, true), (get.Status, get.Json.GetProperty("port").GetInt32(), get.Json.GetProperty("enabled").GetBoolean()));
        int port = ServerFixture.FreePort();
        try
        {
            Assert.Equal(200, _s.Call("PUT", "/api/settings/opcua", new { port }).Status);
            Assert.Equal(port, _s.Call("GET", "/api/settings/opcua").Json.GetProperty("port").GetInt32());
            // The drivers as the program starts them from the configuration: the OPC UA server takes the new port.
            using var da = new MyOpcDaServer();
            // A fresh DA server and DriverManager start the drivers from the saved configuration,
            // so a server on the new port must answer.
            using var drivers = new DriverManager(da.AddressSpace, da);
            drivers.Start();
            // ns=0;i=2259 is the standard ServerStatus State node, and 0 there means Running.
            Assert.Equal(0, Run(Endpoint(port), "read", "ns=0;i=2259")[0].GetProperty("value").GetInt32());
            drivers.Stop();
        }
        finally { _s.Call("PUT", "/api/settings/opcua", new { port = _s.OpcUaPort }); }
    }

    [Fact]
    public void NodeIds_take_the_smallest_binary_form_and_decode_back()
    {
        // The expected bytes follow the UA binary NodeId forms: 00 for namespace 0 with id below
        // 256, and 01 for a one-byte namespace with id below 65536 (1000 = 0x03E8 gives E8 03). 02
        // is the full numeric form (70000 = 0x00011170 gives 70 11 01 00), 03 a string with an
        // Int32 length (3) before its UTF-8 bytes, and 04 a GUID whose first three fields are
        // little-endian.
        var cases = new (UaNodeId Id, string Hex)[]
        {
            (UaNodeId.FromNumeric(0, 85), "0055"),
            (UaNodeId.FromNumeric(1, 1000), "0101E803"),
            (UaNodeId.FromNumeric(0, 70000), "020000701101 00".Replace(" ", "")),
            (UaNodeId.FromString(1, "A.b"), "0301000300000041 2E62".Replace(" ", "")),
            (UaNodeId.FromGuid(2, new Guid("00112233-4455-6677-8899-aabbccddeeff")), "040200" + "33221100554477668899AABBCCDDEEFF"),
        };
        foreach (var (id, hex) in cases)
        {
            var e = new UaEncoder();
            e.NodeId(id);
            byte[] bytes = e.ToArray();
            Assert.Equal(hex, Convert.ToHexString(bytes));
            // Decoding must give an id equal to the one encoded, so the form chosen loses nothing.
            Assert.Equal(id, new UaDecoder(bytes).NodeId());
        }
    }

    [Fact]
    public void Variants_of_each_mapped_tag_type_carry_the_builtin_type_id_and_round_trip()
    {
        // Size counts the value bytes after the one-byte type id. "Žluť" takes a 4-byte length
        // plus 6 UTF-8 bytes, since Ž and ť take two each, and a date takes 8 bytes.
        var cases = new (VarEnum Vt, object Value, byte TypeId, int Size)[]
        {
            (VarEnum.VT_BOOL, true, 1, 1), (VarEnum.VT_I1, (sbyte)-5, 2, 1), (VarEnum.VT_UI1, (byte)200, 3, 1),
            (VarEnum.VT_I2, (short)-300, 4, 2), (VarEnum.VT_UI2, (ushort)60000, 5, 2), (VarEnum.VT_I4, -70000, 6, 4),
            (VarEnum.VT_UINT, 4000000000u, 7, 4), (VarEnum.VT_I8, -5000000000L, 8, 8), (VarEnum.VT_UI8, 10000000000UL, 9, 8),
            (VarEnum.VT_R4, 1.5f, 10, 4), (VarEnum.VT_R8, -2.25, 11, 8), (VarEnum.VT_BSTR, "Žluť", 12, 4 + 6),
            (VarEnum.VT_DATE, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), 13, 8),
        };
        foreach (var (vt, value, typeId, size) in cases)
        {
            byte mapped = UaNodeManager.MapVarEnum(vt);
            Assert.Equal(typeId, mapped);
            var e = new UaEncoder();
            e.Variant(UaVariant.Scalar(mapped, value));
            byte[] bytes = e.ToArray();
            // The first byte is the bare builtin type id, with no array bits set, and the total is
            // that byte plus the value.
            Assert.Equal((typeId, 1 + size), (bytes[0], bytes.Length));
            var back = new UaDecoder(bytes).Variant();
            // A decoded date is turned to UTC before comparing, since the expected value is UTC.
            Assert.Equal(value, back.Value is DateTime d ? d.ToUniversalTime() : back.Value);
        }
    }
}
