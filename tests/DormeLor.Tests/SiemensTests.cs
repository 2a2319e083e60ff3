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
    private static readonly string Host = Environment.GetEnvironmentVariable("DORMELOR_TEST_S7_HOST")
        ?? throw new InvalidOperationException("DORMELOR_TEST_S7_HOST not set: source .ci/setup-s7.sh first");

    public SiemensTests(ServerFixture s) => _s = s;

    private int Connection(string name, string host)
    {
        var r = _s.Call("POST", "/api/drivers/siemens/connections",
            new { instanceName = name, host, port = 102, rack = 0, slot = 1, plcType = "S7-1500", pollInterval = 200 });
        Assert.Equal(200, r.Status);
        var list = _s.Call("GET", "/api/drivers/siemens/connections").Json;
        return list.EnumerateArray().First(c => c.GetProperty("instanceName").GetString() == name).GetProperty("id").GetInt32();
    }

    private void Tag(int conn, string name, string address, int offset, string type, int bit = -1, int len = 0)
    {
        var r = _s.Call("POST", "/api/drivers/siemens/tags", new
        {
            connectionId = conn, itemId = name, address, offset, dataType = type, bitNumber = bit,
            stringLength = len, accessRights = 3
        });
        Assert.True(r.Status is 200 or 201, r.Body);
    }

    private JsonElement Value(string id)
    {
        var r = _s.Call("GET", "/api/tags/" + Uri.EscapeDataString(id));
        return r.Status == 200 ? r.Json : default;
    }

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
        ServerFixture.WaitFor(() => expect.Keys.All(k => Good("Siemens.s7poll." + k)), 20000, "all S7 tags Good");
        foreach (var (k, v) in expect)
            Assert.Equal(v.ToString(), Value("Siemens.s7poll." + k).GetProperty("value").ToString(), ignoreCase: true);
        Assert.Equal("RUN", Value("Siemens.s7poll.Device.State").GetProperty("value").GetString());
        Assert.True(Value("Siemens.s7poll.Device.MaxPDU").GetProperty("value").GetInt32() > 0);
    }
}
