namespace DormeLor.Drivers
{
    /// OPC DA quality codes as clients see them (AddressSpace uses the same numbers).
    public enum OpcQuality
    {
        Bad = 0x00,
        Good = 0xC0,
    }

    /// The same quality codes under the names SiemensTcpDriver uses.
    public static class OPCQuality
    {
        public const OpcQuality GOOD = OpcQuality.Good;
        public const OpcQuality BAD = OpcQuality.Bad;
    }

    /// Modbus table; ModbusTcpDriver maps each to its function code.
    public enum ModbusRegisterType
    {
        HoldingRegister,
        InputRegister,
        Coil,
        DiscreteInput,
    }

    /// S7 memory area. DB and DataBlock are one value: DriverManager sets DB, SiemensTcpDriver tests DataBlock.
    public enum SiemensArea
    {
        DataBlock,
        DB = DataBlock,
        Input,
        Output,
        Memory,
    }
}
