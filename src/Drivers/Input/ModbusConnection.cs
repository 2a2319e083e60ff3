using System.Collections.Generic;
using System;
using System.Linq;

namespace DormeLor.Drivers.Input
{
    /// <summary>Spojení k jednomu Modbus zařízení (host:port + slave) s vlastním
    /// sdíleným transportem.</summary>
    public class ModbusConnection
    {
        private readonly object _tlock = new object();
        private ModbusTransport? _transport;

        public string? Host { get; set; }
        public int Port { get; set; }
        public byte SlaveId { get; set; }
        public System.Collections.Generic.List<ModbusTagEntry> Tags { get; set; } = new System.Collections.Generic.List<ModbusTagEntry>();
        public int PollIntervalMs { get; set; }
        public int TimeoutMs { get; set; }

        /// <summary>Sdílený transport pro dané spojení (TCP socket / sériový port).
        /// Vytváří se líně pod zámkem.</summary>
        public ModbusTransport Transport
        {
            get
            {
                lock (_tlock)
                {
                    if (_transport == null)
                    {
                        // Example: TimeoutMs 5000 gives 1000 ms on a serial line and 3000 ms
                        // otherwise; 0 or less means 3000. The settings are read only when the
                        // transport is created, so later changes need CloseTransport.
                        int cto = TimeoutMs > 0 ? TimeoutMs : 3000;
                        // Sériová linka: timeout nejvýše 1000 ms, jinak nejvýše 3000 ms.
                        cto = Settings.IsSerial ? Math.Min(cto, 1000) : Math.Min(cto, 3000);
                        _transport = ModbusTransport.Create(Settings, Host, Port, cto);
                    }
                    return _transport;
                }
            }
        }

        /// <summary>Konfigurace transportu (TCP / RTU-over-TCP / SERIAL). Default = TCP.</summary>
        public ModbusTransportSettings Settings { get; set; } = new ModbusTransportSettings();

        /// <summary>Zavře sdílený transport (při rekonfiguraci/mazání zařízení).</summary>
        public void CloseTransport()
        {
            ModbusTransport? t;
            // The transport is detached under the lock but closed outside it, so a slow close does
            // not block Transport or IsConnected. The next Transport access creates a new one.
            lock (_tlock) { t = _transport; _transport = null; }
            try { t?.Close(); } catch { /* ignore */ }
        }

        public bool IsConnected
        {
            get
            {
                ModbusTransport? t;
                // Unlike Transport, this never creates a transport.
                lock (_tlock) { t = _transport; }
                try { return t != null && t.IsOpen; } catch { return false; }
            }
        }
        public string Name
        {
            // U sériové linky popis z Settings.Describe(), jinak "host:port".
            get
            {
                if (Settings.IsSerial)
                    return Host + " " + Settings.Describe() + " [slave=" + SlaveId + "]";
                else
                    return Host + ":" + Port + (Settings.Mode == ModbusMode.RtuOverTcp ? " RTU" : "") + " [slave=" + SlaveId + "]";
            }
        }
    }
}
