using System;
using System.Collections.Generic;

namespace DormeLor.Api.Models
{
    /// <summary>
    /// Položka pro testování připojení a čtení proměnných z Modbus zařízení
    /// bez ukládání do adresáře táků
    /// </summary>
    public class ModbusTestRequest
    {
        public string Host { get; set; }
        /// <summary>
        /// These defaults are the standard Modbus TCP port and unit 1, used when the request omits
        /// them.
        /// </summary>
        public int Port { get; set; } = 502;
        public int SlaveId { get; set; } = 1;
        /// <summary>
        /// The list is never null after construction. An empty list means only the connection is
        /// tested.
        /// </summary>
        public List<ModbusTestVariable> Variables { get; set; } = new List<ModbusTestVariable>();
    }

    public class ModbusTestVariable
    {
        public string Name { get; set; }
        public int StartRegister { get; set; }
        /// <summary>
        /// RegisterCount and ByteOrder are passed as given and are not derived from DataType as
        /// they are for tags.
        /// </summary>
        public int RegisterCount { get; set; } = 1;
        public string DataType { get; set; } = "UInt16";
        // 0x03 = FC3 Holding Registers (R/W), 0x04 = FC4 Input Registers (RO)
        public byte FunctionCode { get; set; } = 3;
        public string ByteOrder { get; set; } = "ABCD";
    }

    /// <summary>
    /// Výsledek testu čtení proměnných z Modbus zařízení.
    /// </summary>
    public class ModbusTestResult
    {
        /// <summary>ID existujícího Modbus připojení v adresáři táků</summary>
        public int ConnectionId { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int SlaveId { get; set; }
        /// <summary>
        /// GoodCount and BadCount should add up to the number of variable results.
        /// </summary>
        public string ConnectionKey { get; set; }
        public List<ModbusVariableResult> Variables { get; set; } = new List<ModbusVariableResult>();
        public DateTime TestTime { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public int GoodCount { get; set; }
        public int BadCount { get; set; }
    }

    public class ModbusVariableResult
    {
        public string Name { get; set; }
        public int StartRegister { get; set; }
        public int RegisterCount { get; set; }
        public string DataType { get; set; }
        public byte FunctionCode { get; set; }
        public string ByteOrder { get; set; }
        /// <summary>
        /// Value holds the converted reading. RawValue holds the registers as read.
        /// </summary>
        public string Value { get; set; }
        public string RawValue { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Error marks the variable as failed, and Status carries the reason.
        /// </summary>
        public bool Error { get; set; }
    }
}
