using System;

namespace DormeLor.Drivers.Core
{
    /// <summary>
    /// A driver that DriverManager starts, stops, pauses and reports on.
    /// </summary>
    public interface IDriver : IDisposable
    {
        string Name { get; }
        DriverCategory Category { get; }
        DriverState State { get; }
        bool IsHealthy { get; }
        long SuccessCount { get; }
        long ErrorCount { get; }
        DateTime? LastSuccessTime { get; }
        void Start();
        void Stop();
        void Pause();
        void Resume();
    }

    /// Stopped is the default: DriverManager starts only a stopped driver.
    public enum DriverState
    {
        Stopped,
        Running,
        Paused,
        Error,
    }

    public enum DriverCategory
    {
        Input,
        Output,
        Processing,
    }

    /// The names equal the Drivers.type_code values (see LicenseFeatures.ForDriverType).
    public enum DriverType
    {
        ModbusTcp,
        Siemens,
        Http,
        HttpServer,
        Mqtt,
        Bacnet,
        EthernetIp,
        OpcUa,
        OpcDaWrapper,
    }
}
