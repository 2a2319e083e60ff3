/*
 * Polls Modbus TCP devices on one background thread per configured connection. Each thread reads
 * its due tags, decodes the returned registers by OPC data type and byte order, and stores the
 * value with Good quality in the shared AddressSpace. When a cycle fails, every tag of that
 * connection is marked Bad and its transport is closed, and the next cycle calls Open again.
 * Start, Stop and ReloadConnections start and join the threads; Pause and Resume flip a volatile
 * flag that the loops check. WriteTag goes the other way: it encodes a text value into coil or
 * holding-register bytes and sends it on the connection's transport.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Input
{
    /// <summary>
    /// ModbusTcpDriver — multi-connection Modbus TCP polling driver.
    /// Spravuje N ModbusConnection, každé vlastní thread.
    /// </summary>
    public class ModbusTcpDriver : IDriver
    {
        /// <summary>
        /// Shared between the polling threads and the public methods. ReloadConnections clears and
        /// refills this same list instance instead of replacing it.
        /// </summary>
        private readonly List<ModbusConnection> _connections;
        /// <summary>
        /// Used only in the start log line. The fallback interval for each tag in ConnectionLoop
        /// comes from each connection's PollIntervalMs instead.
        /// </summary>
        private readonly int _pollIntervalMs;
        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Only changes what GetConnectionStatuses and SimulTagCount report. ConnectionLoop does
        /// not read it; per-tag simulation is decided by the AddressSpace IsSimulated flag.
        /// </summary>
        private readonly bool _simulate;
        /// <summary>
        /// Read by every connection thread without a lock. Clearing it ends each loop after its
        /// current cycle, and Stop and ReloadConnections then join those threads.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// While set, the loops only sleep in 100 ms steps, and the tags keep their last values and
        /// quality.
        /// </summary>
        private volatile bool _paused;
        private readonly object _lock = new object();
        private DriverState _state;
        /// <summary>
        /// Incremented with Interlocked from the connection threads, once per poll cycle per
        /// connection rather than once per tag.
        /// </summary>
        private long _successCount;
        private long _errorCount;
        /// <summary>
        /// In UTC. Set by whichever connection last completed a full cycle.
        /// </summary>
        private DateTime? _lastSuccessTime;

        // Per-cycle stats tracking
        private int _lastCycleConnectedConnectionCount;
        private int _lastCycleFailedConnectionCount;
        private int _lastCycleGoodTagCount;
        private int _lastCycleBadTagCount;
        private readonly List<Thread> _connectionThreads = new List<Thread>();
        /// <summary>
        /// Holds the last cycle outcome for each connection name, compared case-insensitively. It
        /// is used to log only changes (first error, recovery) instead of every failed cycle.
        /// Connections with the same name share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _connLastOk = new(StringComparer.OrdinalIgnoreCase);

        public string Name => $"ModbusTCP ({_connections.Count} connections)";
        public DriverCategory Category => DriverCategory.Input;
        /// <summary>
        /// True only when the loops are running and no Pause or Stop has changed the state.
        /// </summary>
        public bool IsHealthy => _running && _state == DriverState.Running;
        public long SuccessCount => _successCount;
        public long ErrorCount => _errorCount;
        public DateTime? LastSuccessTime => _lastSuccessTime;
        public DriverState State => _state;
        public int ConnectionCount => _connections.Count;
        /// <summary>
        /// Counts the live tag lists, so the total drops after RemoveTag.
        /// </summary>
        public int TagCount => _connections.Sum(c => c.Tags.Count);
        public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
        public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
        public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
        public int LastCycleBadTagCount => _lastCycleBadTagCount;
        
        /// <summary>
        /// When the driver was built with simulate set, every configured tag counts as simulated.
        /// </summary>
        public int SimulTagCount => _simulate ? _connections.Sum(c => c.Tags.Count) : 0;

        /// <summary>
        /// Odebere tag z pollingu (požadavek na simulaci).
        /// </summary>
        public bool RemoveTag(string opcItemId)
        {
            // A null or empty id matches nothing, so the method returns false without scanning.
            if (string.IsNullOrEmpty(opcItemId)) return false;
            bool found = false;
            foreach (var conn in _connections)
            {
                var before = conn.Tags.Count;
                // Removes every case-insensitive match in every connection, duplicates included.
                // Each polling loop re-filters conn.Tags on every pass, so the removed tag stops
                // being read on the next cycle.
                conn.Tags.RemoveAll(t => string.Equals(t.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase));
                if (conn.Tags.Count < before) found = true;
            }
            if (found)
                ConsoleLogger.Ok($"[ModbusTCP] Tag odebrán z pollingu: {opcItemId}");
            return found;
        }

        /// <summary>
        /// Zkontroluje, zda tag existuje (je registrován v tomto driveru).
        /// </summary>
        public bool HasTag(string opcItemId)
        {
            // Linear scan over all connections. The comparison is case-insensitive, as in
            // RemoveTag and WriteTag.
            foreach (var conn in _connections)
            {
                foreach (var tag in conn.Tags)
                {
                    if (string.Equals(tag.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zapíše hodnotu do Modbus registru.
        /// </summary>
        public string WriteTag(string opcItemId, string value)
        {
            // Najdi tag
            ModbusTagEntry tag = null;
            ModbusConnection conn = null;
            // The first match in connection order wins. The method returns null on success, the
            // marker "__not_found__" when no tag matches, or an error text.
            foreach (var c in _connections)
            {
                foreach (var t in c.Tags)
                {
                    if (string.Equals(t.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase))
                    {
                        tag = t;
                        conn = c;
                        break;
                    }
                }
                if (tag != null) break;
            }

            if (tag == null)
                return "__not_found__";

            // Read-only register types
            if (tag.RegisterType == ModbusRegisterType.DiscreteInput ||
                tag.RegisterType == ModbusRegisterType.InputRegister)
                return $"Register je read-only (DiscreteInput/InputRegister)";

            try
            {
                var transport = conn.Transport;

                // The FC05 request is the function code, the big-endian address, then 0xFF00 for
                // on or 0x0000 for off. For example, address 0x0010 set to true gives 05 00 10 FF
                // 00.
                if (tag.RegisterType == ModbusRegisterType.Coil)
                {
                    // Write Single Coil (FC05)
                    bool boolVal = ParseBoolValue(value);
                    transport.Transact(tag.SlaveId, new byte[]
                    {
                        (byte)0x05,
                        (byte)(tag.Address >> 8), (byte)(tag.Address & 0xFF),
                        (byte)(boolVal ? 0xFF : 0x00),
                        (byte)0x00
                    });
                }
                else // HoldingRegister
                {
                    // Zkus zjistit data type z OPC tag
                    byte[] writeData = BuildWriteRegisters(tag, value);
                    // Null means the text could not be parsed for the tag's data type.
                    // BuildWriteRegisters swallows the parse exception and returns null.
                    if (writeData == null)
                        return $"Nelze převést hodnotu '{value}' na registry";

                    // Exactly one register (2 bytes) goes out as FC06. This includes a VT_BSTR tag
                    // whose RegisterCount is 1 or 0.
                    if (writeData.Length == 2)
                    {
                        // Single register – FC06
                        transport.Transact(tag.SlaveId, new byte[]
                        {
                            (byte)0x06,
                            (byte)(tag.Address >> 8), (byte)(tag.Address & 0xFF),
                            writeData[0], writeData[1]
                        });
                    }
                    else
                    {
                        // More registers – FC16
                        int regCount = writeData.Length / 2;
                        // The FC16 request is the function code, the start address (2 bytes), the
                        // register quantity (2 bytes), the byte count (1 byte), then the data,
                        // which gives a 6-byte header. For example, a VT_R4 tag at address 100
                        // gives 10 00 64 00 02 04 followed by 4 data bytes.
                        byte[] reqData = new byte[6 + writeData.Length];
                        reqData[0] = 0x10;
                        reqData[1] = (byte)(tag.Address >> 8);
                        reqData[2] = (byte)(tag.Address & 0xFF);
                        reqData[3] = (byte)(regCount >> 8);
                        reqData[4] = (byte)(regCount & 0xFF);
                        reqData[5] = (byte)writeData.Length;
                        Array.Copy(writeData, 0, reqData, 6, writeData.Length);
                        transport.Transact(tag.SlaveId, reqData);
                    }
                }

                ConsoleLogger.Ok($"[Modbus] WriteTag '{opcItemId}' = '{value}' OK");
                // Callers treat null as success. Any exception from Transact is turned into its
                // message below.
                return null; // success
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[Modbus] WriteTag '{opcItemId}' failed: {ex.Message}");
                return ex.Message;
            }
        }

        /// <summary>
        /// Trims the text and compares it case-insensitively. Only 1, true, yes and on give true;
        /// null, empty and any other text give false.
        /// </summary>
        static bool ParseBoolValue(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes" || s == "on";
        }

        /// <summary>
        /// Zpětná konverze OPC hodnoty na bajtové registry.
        /// </summary>
        static byte[] BuildWriteRegisters(ModbusTagEntry entry, string value)
        {
            try
            {
                // Encodes the value for the same data types that ParseValue decodes, using the
                // same names for byte orders.
                var vt = entry.OpcDataType;
                // ABCD means the registers are sent in their natural big-endian, high-word-first
                // order.
                string bo = entry.ByteOrder ?? "ABCD";

                // The text is ASCII-encoded into RegisterCount*2 bytes, padded with zero bytes or
                // cut off at that size. For example, "AB" with RegisterCount 2 gives 41 42 00 00.
                // No byte order is applied on this path.
                if (vt == VarEnum.VT_BSTR)
                {
                    int sz;
                    if (entry.RegisterCount > 0) sz = entry.RegisterCount; else sz = 1;
                    int maxBytes = sz * 2;
                    byte[] bytes = new byte[maxBytes];
                    byte[] strBytes = Encoding.ASCII.GetBytes(value ?? "");
                    Array.Copy(strBytes, bytes, Math.Min(strBytes.Length, maxBytes));
                    return bytes;
                }
                else if (vt == VarEnum.VT_BOOL || vt == VarEnum.VT_I2 || vt == VarEnum.VT_UI2)
                {
                    // The short parse followed by the cast keeps two's complement, so "-1" for
                    // VT_I2 becomes 0xFFFF. A Boolean becomes 0 or 1 in one register.
                    ushort rv;
                    if (vt == VarEnum.VT_BOOL)
                        rv = (ushort)(ParseBoolValue(value) ? 1 : 0);
                    else if (vt == VarEnum.VT_I2)
                        rv = (ushort)short.Parse(value);
                    else
                        rv = ushort.Parse(value);
                    ushort[] regs2 = new ushort[] { rv };
                    ApplyByteOrderForWrite(regs2, bo);
                    return RegsToBytes(regs2);
                }
                else if (vt == VarEnum.VT_I4)
                {
                    int iv = int.Parse(value);
                    // The high word goes first, before byte ordering. For example, 0x12345678
                    // becomes {0x1234, 0x5678}: CDAB sends 56 78 12 34, BADC sends 34 12 78 56,
                    // and DCBA sends 78 56 34 12.
                    ushort[] regs2 = new ushort[] { (ushort)(iv >> 16), (ushort)(iv & 0xFFFF) };
                    ApplyByteOrderForWrite(regs2, bo);
                    return RegsToBytes(regs2);
                }
                else if (vt == VarEnum.VT_UI4)
                {
                    uint uv = uint.Parse(value);
                    ushort[] regs2 = new ushort[] { (ushort)(uv >> 16), (ushort)(uv & 0xFFFF) };
                    ApplyByteOrderForWrite(regs2, bo);
                    return RegsToBytes(regs2);
                }
                else if (vt == VarEnum.VT_R4)
                {
                    float fv = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    // The float's IEEE bits are reinterpreted as a uint through the same byte
                    // array. For example, 1.0f becomes 0x3F800000, which gives the registers
                    // {0x3F80, 0x0000}.
                    uint fb = BitConverter.ToUInt32(BitConverter.GetBytes(fv), 0);
                    ushort[] regs2 = new ushort[] { (ushort)(fb >> 16), (ushort)(fb & 0xFFFF) };
                    ApplyByteOrderForWrite(regs2, bo);
                    return RegsToBytes(regs2);
                }
                else if (vt == VarEnum.VT_R8 || vt == VarEnum.VT_I8 || vt == VarEnum.VT_UI8)
                {
                    // The 64-bit pattern from the long, ulong or double bits is split into four
                    // registers from highest to lowest. For example, the long 1 gives {0, 0, 0,
                    // 1}.
                    ulong db = vt == VarEnum.VT_I8 ? (ulong)long.Parse(value) : vt == VarEnum.VT_UI8 ? ulong.Parse(value)
                        : BitConverter.ToUInt64(BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)), 0);
                    ushort[] regs2 = new ushort[]
                    {
                        (ushort)(db >> 48), (ushort)((db >> 32) & 0xFFFF),
                        (ushort)((db >> 16) & 0xFFFF), (ushort)(db & 0xFFFF)
                    };
                    ApplyByteOrderForWrite(regs2, bo);
                    return RegsToBytes(regs2);
                }
                else
                {
                    // Any other data type is sent as one unsigned 16-bit register, big-endian,
                    // with no byte order applied.
                    ushort u = ushort.Parse(value);
                    return new byte[] { (byte)(u >> 8), (byte)(u & 0xFF) };
                }
            }
            catch
            {
                // Format errors, overflow and null text all land here. WriteTag turns the
                // resulting null into a "cannot convert" message.
                return null;
            }
        }

        /// <summary>
        /// Performs the same operations as ApplyByteOrder. A byte swap and a pair swap each undo
        /// themselves and can be applied in either order, so the same transform encodes values for
        /// writing and decodes them for reading.
        /// </summary>
        static void ApplyByteOrderForWrite(ushort[] regs, string order)
        {
            // A null or empty order leaves the registers unchanged, and so do AB, ABCD and any
            // unknown name, which fall through the switch.
            if (regs == null || string.IsNullOrEmpty(order)) return;
            switch (order.ToUpperInvariant())
            {
                case "BA":
                case "BADC":
                    for (int i = 0; i < regs.Length; i++)
                        regs[i] = (ushort)((regs[i] & 0xFF) << 8 | (regs[i] >> 8));
                    break;
                case "CDAB":
                    // Swaps neighbouring registers: two registers become (1, 0), and four become
                    // (1, 0, 3, 2). A trailing odd register stays in place.
                    for (int i = 0; i + 1 < regs.Length; i += 2)
                    { ushort t = regs[i]; regs[i] = regs[i + 1]; regs[i + 1] = t; }
                    break;
                case "DCBA":
                    // For a single register no pair exists, so DCBA comes down to the byte swap
                    // below.
                    if (regs.Length >= 2)
                    {
                        for (int i = 0; i + 1 < regs.Length; i += 2)
                        { ushort t = regs[i]; regs[i] = regs[i + 1]; regs[i + 1] = t; }
                    }
                    for (int i = 0; i < regs.Length; i++)
                        regs[i] = (ushort)((regs[i] & 0xFF) << 8 | (regs[i] >> 8));
                    break;
            }
        }

        /// <summary>
        /// Writes each register high byte first, which is the byte order Modbus uses on the wire.
        /// For example, {0x1234} gives 12 34.
        /// </summary>
        static byte[] RegsToBytes(ushort[] regs)
        {
            byte[] result = new byte[regs.Length * 2];
            for (int i = 0; i < regs.Length; i++)
            {
                result[i * 2] = (byte)(regs[i] >> 8);
                result[i * 2 + 1] = (byte)(regs[i] & 0xFF);
            }
            return result;
        }

        /// <summary>
        /// Keyed by "host:port", so two connections to the same endpoint overwrite each other's
        /// entry. In simulate mode every connection reports running.
        /// </summary>
        public Dictionary<string, string> GetConnectionStatuses()
        {
            var result = new Dictionary<string, string>();
            foreach (var conn in _connections)
            {
                string key = $"{conn.Host}:{conn.Port}";
                result[key] = _simulate || conn.IsConnected ? "running" : "stopped";
            }
            return result;
        }

        public ModbusTcpDriver(
            List<ModbusConnection> connections,
            int pollIntervalMs,
            AddressSpace addressSpace,
            bool simulate = false)
        {
            // A null list becomes an empty one, so Start launches no threads and TagCount is 0.
            _connections = connections ?? new List<ModbusConnection>();
            _pollIntervalMs = pollIntervalMs;
            _addressSpace = addressSpace;
            _simulate = simulate;
        }

        /// <summary>
        /// Does nothing while already running. Each connection gets its own loop thread, and the
        /// threads are kept so that Stop and ReloadConnections can join them.
        /// </summary>
        public void Start()
        {
            if (_running) return;
            _paused = false;
            _running = true;
            _state = DriverState.Running;

            int totalTags = _connections.Sum(c => c.Tags.Count);
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ INPUT DRIVER:  {Name}  (interval={_pollIntervalMs}ms, connections={_connections.Count}, tags={totalTags}, sim={_simulate})");

            foreach (var conn in _connections)
            {
                Console.WriteLine($"  Connection: {conn.Name} ({conn.Tags.Count} tags)");
                var localConn = conn;
                // Background threads do not keep the process alive if Stop is never called.
                var t = new Thread(() => ConnectionLoop(localConn))
                {
                    IsBackground = true,
                    Name = $"Modbus_{conn.Host}_{conn.Port}"
                };
                t.Start();
                _connectionThreads.Add(t);
            }

            Console.WriteLine();
            MyOpcDaServer.Log($"[{Name}] Started – {_connectionThreads.Count} threads");
        }

        // ================================================================
        //  Per-connection polling loop
        // ================================================================
        private void ConnectionLoop(ModbusConnection conn)
        {
            // Kept per thread, so after Start or ReloadConnections every tag has no entry and is
            // polled in the first cycle.
            var lastPolled = new Dictionary<string, DateTime>();
            while (_running)
            {
                try
                {
                    // Checked at the top of each cycle, so a Pause takes effect only after the
                    // current cycle's reads finish.
                    if (_paused)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    var now = DateTime.UtcNow;
                    var polledTags = new List<string>();

                    // Filter tags that need polling this cycle
                    var tagsToPoll = conn.Tags.Where(entry =>
                    {
                        // Checked on every cycle, so switching a tag's simulation on or off in the
                        // AddressSpace takes effect without a restart. While simulated, the tag's
                        // value is not overwritten by reads.
                        if (IsSimulatedTag(entry.OpcItemId)) return false;
                        // A tag's own PollInterval overrides the connection's interval. For
                        // example, a PollInterval of 0 on a connection set to 1000 means the tag
                        // is due once at least 1000 ms have passed.
                        int interval = entry.PollInterval > 0 ? entry.PollInterval : conn.PollIntervalMs;
                        // The check last > now makes a tag due at once if the clock steps
                        // backwards, instead of waiting for the gap to catch up.
                        return !lastPolled.TryGetValue(entry.OpcItemId, out var last)
                            || last > now
                            || (now - last).TotalMilliseconds >= interval;
                    }).ToList();

                    // If no tags need polling, just sleep and retry
                    if (tagsToPoll.Count == 0)
                    {
                        // With nothing due, the loop checks again in about 100 ms. This sets how
                        // finely the intervals are resolved.
                        Thread.Sleep(100);
                        continue;
                    }

                    try
                    {
                        // Called on every cycle that has due tags; a closed transport is reopened
                        // here.
                        EnsureConnected(conn);

                        foreach (var entry in tagsToPoll)
                        {
                            // A Stop during the cycle leaves polledTags shorter than tagsToPoll,
                            // which leads to the failure branch below.
                            if (!_running) break;
                            ReadEntry(conn, entry);
                            // Stamped with the time the cycle started, not the time the read
                            // finished, so slow reads do not push a tag's schedule later.
                            lastPolled[entry.OpcItemId] = now;
                            polledTags.Add(entry.OpcItemId);
                        }

                        // Every due tag was read without an exception. A single full cycle counts
                        // as one success for the connection.
                        if (polledTags.Count == tagsToPoll.Count)
                        {
                            Interlocked.Increment(ref _successCount);
                            _lastSuccessTime = DateTime.UtcNow;
                            _state = DriverState.Running;

                            // Logs recovery only when the previous outcome was a failure. A first
                            // success with no prior entry stays silent.
                            if (_connLastOk.TryGetValue(conn.Name, out var lastOk) && !lastOk)
                            {
                                Console.ForegroundColor = ConsoleColor.Green;
                                MyOpcDaServer.Log($"[ModbusTCP] {conn.Name} → OK (recovered)");
                                Console.ResetColor();
                            }
                            _connLastOk[conn.Name] = true;
                        }
                        else
                        {
                            // Reached only when _running was cleared partway through the cycle,
                            // since a read failure throws into the catch block below.
                            Interlocked.Increment(ref _errorCount);
                            SetAllBad(conn);
                            Disconnect(conn);
                            _connLastOk[conn.Name] = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first failing Open or read ends the cycle, and no further tags are
                        // read. The whole connection is then marked Bad, including tags that were
                        // read successfully this cycle.
                        Interlocked.Increment(ref _errorCount);
                        // Logs only the first error after a success or on the first attempt. Later
                        // consecutive failures are counted but not logged until the connection
                        // recovers.
                        if (!_connLastOk.TryGetValue(conn.Name, out var lastOk) || lastOk)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            MyOpcDaServer.Log($"[ModbusTCP] {conn.Name} → ERROR: {GetShortErrorMessage(ex.Message)}");
                            Console.ResetColor();
                        }
                        _connLastOk[conn.Name] = false;
                        SetAllBad(conn);
                        // Closing the transport makes the next cycle's EnsureConnected open a
                        // fresh connection.
                        Disconnect(conn);
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside the read block so that the thread keeps
                    // looping instead of dying.
                    MyOpcDaServer.Log("[ModbusTCP] ConnectionLoop fatal: " + ex.Message);
                }

                // Paces the loop at about 100 ms plus the read time between cycles.
                Thread.Sleep(100);
            }
        }

        // ================================================================
        //  Connect / Disconnect helpers
        // ================================================================
        private void EnsureConnected(ModbusConnection conn)
        {
            // Relies on Transport.Open being called on every due cycle, including when the
            // transport is already open.
            conn.Transport.Open();
        }

        private void Disconnect(ModbusConnection conn)
        {
            // Used after failures and during Stop and Reload so that the next Open starts a new
            // connection.
            conn.CloseTransport();
        }

        // ================================================================
        //  Read single tag from Modbus
        // ================================================================
        private bool IsSimulatedTag(string opcItemId)
        {
            // Without an address space, or for an unknown id, the tag counts as not simulated and
            // is polled.
            if (string.IsNullOrEmpty(opcItemId)) return false;
            var t = _addressSpace?.GetTag(opcItemId);
            return t != null && t.IsSimulated;
        }

        /// <summary>
        /// Builds a read request of the function code, the big-endian start address and the
        /// big-endian quantity, from the tag's register type, Address and RegisterCount. For coils
        /// and discrete inputs, the quantity is a count of bits.
        /// </summary>
        private void ReadEntry(ModbusConnection conn, ModbusTagEntry entry)
        {
            // Sestav Modbus request
            byte fc = GetFunctionCode(entry.RegisterType);
            ushort addr = entry.Address;
            ushort count = entry.RegisterCount;

            var req = new byte[]
            {
                fc,
                (byte)(addr >> 8), (byte)(addr & 0xFF),
                (byte)(count >> 8), (byte)(count & 0xFF)
            };

            // The response is expected to start with the function code. A different code, such as
            // an exception response, throws below.
            var response = conn.Transport.Transact(entry.SlaveId, req);

            // Response: FC(1) + ByteCount(1) + Data(n)
            if (response.Length < 2 || response[0] != fc)
                throw new Exception("Neočekávaná odpověď");

            // For example, reading 2 holding registers can return 03 04 12 34 56 78: the byte
            // count is 4 and the data is 12 34 56 78. A byte count larger than the bytes received
            // throws.
            int byteCount = response[1];
            if (2 + byteCount > response.Length)
                throw new Exception("Invalid response length");

            byte[] data = new byte[byteCount];
            Array.Copy(response, 2, data, 0, byteCount);

            object value = ParseValue(data, entry.RegisterType, entry.OpcDataType,
                entry.ByteOrder, entry.StringLength, entry.Scale, entry.Offset, entry.BitNumber);

            // The value is written first and the quality second. A parse exception skips both,
            // leaving the catch in ConnectionLoop to mark the tags Bad.
            _addressSpace.WriteValue(entry.OpcItemId, value);
            _addressSpace.SetQuality(entry.OpcItemId, (int)OpcQuality.Good);
        }

        private object ParseValue(byte[] data, ModbusRegisterType regType,
            VarEnum vt, string byteOrder, int strLen, double scale, double offset,
            int bitNumber = -1)
        {
            // Coils / Discrete inputs = single bit
            if (regType == ModbusRegisterType.Coil || regType == ModbusRegisterType.DiscreteInput)
            {
                // Only bit 0 of the first data byte is used, even when RegisterCount asks for more
                // than one bit.
                bool bit = (data[0] & 0x01) != 0;
                return bit;
            }

            // String
            if (vt == VarEnum.VT_BSTR)
            {
                byte[] swapped = ApplyStringByteOrder(data, byteOrder ?? "ABCD");
                // strLen, when positive, caps the length at the number of bytes received. Trailing
                // zero bytes are trimmed, so padded registers give a shorter string.
                int len = Math.Min(strLen > 0 ? strLen : swapped.Length, swapped.Length);
                byte[] final = new byte[len];
                Array.Copy(swapped, 0, final, 0, len);
                return Encoding.ASCII.GetString(final).TrimEnd('\0');
            }

            // Numeric – registers
            int regCount = data.Length / 2;
            ushort[] regs = new ushort[regCount];
            for (int i = 0; i < regCount; i++)
                regs[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);

            ApplyByteOrder(regs, byteOrder ?? "ABCD");

            // Scale and offset are applied only to R4 and R8; integer and Boolean types come back
            // raw. I4, UI4, I8 and UI8 take regs[0] as the high word after byte ordering. For VT_BOOL, a
            // BitNumber of 0–15 selects that bit of the first register; otherwise any nonzero
            // register is true.
            return vt switch
            {
                VarEnum.VT_BOOL => bitNumber >= 0 && bitNumber <= 15
                    ? ((regs[0] >> bitNumber) & 1) != 0
                    : regs[0] != 0,
                VarEnum.VT_I2   => (short)regs[0],
                VarEnum.VT_UI2  => regs[0],
                VarEnum.VT_I4   => (regs[0] << 16) | regs[1],
                VarEnum.VT_UI4  => ((uint)regs[0] << 16) | regs[1],
                VarEnum.VT_R4   => (float)(BitConverter.ToSingle(
                                        BitConverter.GetBytes(((uint)regs[0] << 16) | regs[1]), 0) * scale + offset),
                VarEnum.VT_I8   => (long)(((ulong)regs[0] << 48) | ((ulong)regs[1] << 32) | ((ulong)regs[2] << 16) | regs[3]),
                VarEnum.VT_UI8  => ((ulong)regs[0] << 48) | ((ulong)regs[1] << 32) | ((ulong)regs[2] << 16) | regs[3],
                VarEnum.VT_R8   => BitConverter.ToDouble(
                                        BitConverter.GetBytes(
                                        ((ulong)regs[0] << 48) | ((ulong)regs[1] << 32) |
                                        ((ulong)regs[2] << 16) | regs[3]), 0) * scale + offset,
                _               => regs[0]
            };
        }

        /// <summary>
        /// Works on a copy, but data shorter than 2 bytes is returned as the same array. For
        /// example, BADC turns the bytes e H l l into "Hell".
        /// </summary>
        private byte[] ApplyStringByteOrder(byte[] data, string order)
        {
            if (data.Length < 2) return data;

            // Pro string braná zvlášť
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);

            // order must not be null; ParseValue passes ABCD when the tag has none.
            switch (order.ToUpperInvariant())
            {
                case "BA":
                case "BADC":
                    // Swap bytes per register (2 bytes)
                    for (int i = 0; i + 1 < result.Length; i += 2)
                    {
                        byte tmp = result[i];
                        result[i] = result[i + 1];
                        result[i + 1] = tmp;
                    }
                    break;
                case "CDAB":
                    // Swap register order (4 bytes)
                    for (int i = 0; i + 3 < result.Length; i += 4)
                    {
                        byte a = result[i], b = result[i + 1];
                        result[i] = result[i + 2];
                        result[i + 1] = result[i + 3];
                        result[i + 2] = a;
                        result[i + 3] = b;
                    }
                    break;
                case "DCBA":
                    // Reverse per 4 bytes
                    for (int i = 0; i + 3 < result.Length; i += 4)
                    {
                        byte a = result[i], b = result[i + 1];
                        result[i] = result[i + 3];
                        result[i + 1] = result[i + 2];
                        result[i + 2] = b;
                        result[i + 3] = a;
                    }
                    break;
                // "AB" / "ABCD" = žádná úprava
            }

            return result;
        }

        /// <summary>
        /// Decodes registers after reading, in place. Being internal static, it can be called
        /// without a driver instance.
        /// </summary>
        internal static void ApplyByteOrder(ushort[] regs, string order)
        {
            // Null or empty input and the orders AB, ABCD or any unknown name leave the registers
            // unchanged.
            if (regs == null || regs.Length == 0 || string.IsNullOrEmpty(order)) return;

            switch (order.ToUpperInvariant())
            {
                case "BA":
                case "BADC":
                    // Jen swap bytes per register
                    SwapBytes(regs);
                    break;
                case "CDAB":
                    // Jen swap pořadí registerů
                    if (regs.Length >= 2)
                        SwapWords(regs);
                    break;
                // For two registers this reverses all four bytes: {0x1234, 0x5678} becomes
                // {0x7856, 0x3412}. For four registers it byte-swaps within the pairs (1, 0, 3,
                // 2), which is not a full 8-byte reversal.
                case "DCBA":
                    // Reverse ALL bytes across entire array
                    if (regs.Length >= 2)
                        SwapWords(regs);
                    SwapBytes(regs);
                    break;
                // "AB"/"ABCD" = none
            }
        }

        /// <summary>
        /// Swaps registers two at a time from index 0. With an odd count, the last register stays
        /// in place.
        /// </summary>
        private static void SwapWords(ushort[] regs)
        {
            for (int i = 0; i + 1 < regs.Length; i += 2)
            {
                ushort tmp = regs[i];
                regs[i] = regs[i + 1];
                regs[i + 1] = tmp;
            }
        }
        
        /// <summary>
        /// Swaps the high and low byte of every register, for example 0x1234 to 0x3412.
        /// </summary>
        private static void SwapBytes(ushort[] regs)
        {
            for (int i = 0; i < regs.Length; i++)
            {
                ushort v = regs[i];
                regs[i] = (ushort)(((v & 0xFF) << 8) | (v >> 8));
            }
        }

        // ================================================================
        //  Helpers
        // ================================================================
        internal static byte GetFunctionCode(ModbusRegisterType registerType) => registerType switch
        {
            ModbusRegisterType.Coil            => 0x01,
            ModbusRegisterType.DiscreteInput   => 0x02,
            ModbusRegisterType.InputRegister   => 0x04,
            _                                   => 0x03  // Holding
        };

        /// <summary>
        /// The order of the checks matters: the specific host, refused and timeout cases come
        /// before the broad "host" match. Unmatched messages are cut to their first 120 characters.
        /// </summary>
        private string GetShortErrorMessage(string full)
        {
            if (string.IsNullOrEmpty(full)) return "Unknown error";
            var lower = full.ToLowerInvariant();
            if (lower.Contains("noroutetohost") || lower.Contains("no route to host")) return "Host Unreachable";
            if (lower.Contains("actively refused") || lower.Contains("connectionrefused") || lower.Contains("refused")) return "Connection Refused";
            if (lower.Contains("timedout") || lower.Contains("timeout")) return "Timeout";
            if (lower.Contains("denied")) return "Access Denied";
            if (lower.Contains("host")) return "Host Error";
            return full.Length > 120 ? full.Substring(0, 120) : full;
        }

        // ================================================================
        //  Reload
        // ================================================================
        public void ReloadConnections(List<ModbusConnection> newConnections)
        {
            // Stops all threads completely and then starts new ones for the new list. Tags are
            // therefore polled at once, and transition logging starts over.
            ConsoleLogger.Info("[ModbusTCP] Reloading connections...");
            _running = false;

            foreach (var conn in _connections)
                Disconnect(conn);

            // Each thread is given up to 2 s to exit, so with N stuck connections the worst-case
            // wait is N×2 s. The reload continues either way, after a warning.
            foreach (var t in _connectionThreads)
                if (t != null && t.IsAlive)
                {
                    if (!t.Join(2000))
                        ConsoleLogger.Warn($"[ModbusTCP] Thread {t.Name} did not stop in time");
                }
            _connectionThreads.Clear();
            // Clearing this means the first error on a new connection is always logged.
            _connLastOk.Clear();

            // The existing list is cleared before the new entries are copied in, so newConnections
            // must be a different list object or nothing gets added.
            _connections.Clear();
            if (newConnections != null)
                foreach (var c in newConnections)
                    _connections.Add(c);

            if (_connections.Count > 0)
            {
                _running = true;
                _state = DriverState.Running;
                var totalTags = _connections.Sum(c => c.Tags.Count);
                ConsoleLogger.Ok($"[ModbusTCP] Reloaded: {_connections.Count} connections, {totalTags} tags");

                foreach (var conn in _connections)
                {
                    Console.WriteLine($"  Connection: {conn.Name} ({conn.Tags.Count} tags)");
                    var localConn = conn;
                    var t = new Thread(() => ConnectionLoop(localConn))
                    {
                        IsBackground = true,
                        Name = $"Modbus_{conn.Host}_{conn.Port}"
                    };
                    t.Start();
                    _connectionThreads.Add(t);
                }
            }
            else
            {
                ConsoleLogger.Info("[ModbusTCP] No connections configured - driver idle");
                // With no connections, no threads run and _running stays false. State reports
                // Paused and IsHealthy is false.
                _state = DriverState.Paused;
            }
        }

        // ================================================================
        //  Lifecycle
        // ================================================================
        public void Stop()
        {
            // The flag is cleared before the transports are closed, so loops that see an I/O error
            // from the closing transport end after their current cycle.
            _running = false;
            _state = DriverState.Stopped;

            foreach (var conn in _connections)
                Disconnect(conn);

            foreach (var t in _connectionThreads)
                if (t != null && t.IsAlive)
                    t.Join(2000);
            _connectionThreads.Clear();

            MyOpcDaServer.Log($"[{Name}] Stopped");
        }

        public void Pause()
        {
            // The threads notice the flag at the start of their next cycle, within about 100 ms
            // once any reads in progress finish.
            _paused = true;
            _state = DriverState.Paused;
            MyOpcDaServer.Log($"[{Name}] Paused");
        }

        public void Resume()
        {
            _paused = false;
            _state = DriverState.Running;
            MyOpcDaServer.Log($"[{Name}] Resumed");
        }

        /// <summary>
        /// Dispose does the same as Stop, including the joins of up to 2 s per thread.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Changes quality only. The last read values stay in the AddressSpace, so clients see
        /// stale values marked Bad.
        /// </summary>
        private void SetAllBad(ModbusConnection conn)
        {
            foreach (var entry in conn.Tags)
                _addressSpace.SetQuality(entry.OpcItemId, (int)OpcQuality.Bad);
        }

        /// <summary>
        /// Stores the value and sets Good quality in the same order as ReadEntry, but with no
        /// Modbus I/O.
        /// </summary>
        private void WriteSimTag(string itemId, object value, VarEnum vt)
        {
            _addressSpace.WriteValue(itemId, value);
            _addressSpace.SetQuality(itemId, (int)OpcQuality.Good);
        }
    }
}
