/*
 * Checks that a Modbus transport setting string parses into its mode and serial line values, and
 * that ToString writes a canonical form that parses back to the same text.
 */
using System.IO.Ports;
using DormeLor.Drivers.Input;
using Xunit;

namespace DormeLor.Tests;

public class ModbusTransportTests
{
    [Fact]
    public void Parse_reads_line_settings_and_round_trips_through_ToString()
    {
        var p = ModbusTransportSettings.Parse("ascii:19200 8N2");
        Assert.Equal(ModbusMode.Ascii, p.Mode);
        Assert.Equal(19200, p.BaudRate);
        Assert.Equal(8, p.DataBits);
        Assert.Equal(Parity.None, p.Parity);
        Assert.Equal(StopBits.Two, p.StopBits);
        Assert.Equal("ascii:19200,8,N,2", p.ToString());
        Assert.Equal(p.ToString(), ModbusTransportSettings.Parse(p.ToString()).ToString());

        // With no line part, ASCII mode takes 7 data bits and even parity, and an empty string
        // gives plain TCP, whose text form is just "tcp".
        var a = ModbusTransportSettings.Parse("ascii:9600");
        Assert.Equal(7, a.DataBits);
        Assert.Equal(Parity.Even, a.Parity);
        Assert.Equal(ModbusMode.RtuOverTcp, ModbusTransportSettings.Parse("rtu-tcp").Mode);
        Assert.Equal("tcp", ModbusTransportSettings.Parse("").ToString());
    }
}
