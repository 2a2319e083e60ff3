using System;
using System.Xml.Serialization;

namespace DormeLor.Api.Models
{
    /// <summary>
    /// Configuration for a Modbus tag
    /// </summary>
    public class ModbusTagConfig
    {
        /// <summary>
        /// ConnectionId is null when the tag is not bound to an existing connection.
        /// </summary>
        public int? ConnectionId { get; set; }
        public string OpcItemId { get; set; }
        // Original OpcItemId před rename v GUI - potřebné pro správnou identifikaci
        // taku v handleUpdateModbusTag (filter by opcItemId vrací 0 nebo >1 match
        // v situaci kdy nový OpcItemId už existuje jinde v adresáři).
        public string OriginalOpcItemId { get; set; }
        /// <summary>
        /// Host, Port, Transport and SlaveId address the device directly.
        /// </summary>
        public string Host { get; set; }
        public int Port { get; set; }
        public string Transport { get; set; }
        public int SlaveId { get; set; }
        public string RegisterType { get; set; }
        public int Address { get; set; }
        public double Scale { get; set; }
        public double Offset { get; set; }
        public string DataType { get; set; }
        public int PollIntervalMs { get; set; }
        /// <summary>
        /// RegisterCount, when positive, overrides the count derived from DataType.
        /// </summary>
        public int RegisterCount { get; set; }
        public string ByteOrder { get; set; }
        public string WordOrder { get; set; }
        public int StringLength { get; set; }
        public string StringEncoding { get; set; }
        // 1 = OPC_READABLE
        public int AccessRights { get; set; } = 1;
        public object CurrentValue { get; set; }
        public string Status { get; set; }
        public DateTime? LastUpdate { get; set; }
        public bool IsSimulated { get; set; }
        public string InitialValue { get; set; }
        public string TypeSpecific { get; set; }

        /// <summary>
        /// Calculate the effective register count based on data type
        /// </summary>
        public int GetEffectiveRegisterCount()
        {
            // A positive explicit count always wins, even when it does not match DataType.
            if (RegisterCount > 0)
            {
                return RegisterCount;
            }

            // A null or unknown DataType falls through to one register.
            switch (DataType?.ToUpperInvariant())
            {
                case "BOOL":
                case "INT16":
                case "UINT16":
                    return 1;
                case "INT32":
                case "UINT32":
                case "FLOAT":
                case "FLOAT32":
                    return 2;
                case "INT64":
                case "UINT64":
                case "DOUBLE":
                case "FLOAT64":
                    return 4;
                case "STRING":
                    // For STRING, calculate based on StringLength (2 bytes per register)
                    if (StringLength <= 0)
                    {
                        // Without a StringLength, strings default to 16 registers, which is 32
                        // bytes.
                        return 16;
                    }
                    // Example: StringLength 5 gives (5 + 1) / 2 = 3 registers.
                    return (StringLength + 1) / 2; // Round up bytes to registers
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Get the effective byte order (defaults to ABCD if not specified)
        /// </summary>
        public string GetEffectiveByteOrder()
        {
            if (!string.IsNullOrEmpty(ByteOrder))
            {
                // The byte order is returned uppercased, so callers can compare it against "ABCD"
                // and similar values exactly.
                return ByteOrder.ToUpperInvariant();
            }
            return "ABCD";
        }
    }
}
