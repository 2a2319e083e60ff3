/*
 * Polls Siemens S7 PLCs over TCP through S7.Net and publishes the values as OPC tags in a shared
 * AddressSpace. Start and ReloadConnections first register every configured tag with a default or
 * simulated value, then start one background ConnectionLoop thread for each connection. Each
 * thread connects, reads device info, then reads its tags in a loop until it is stopped, paused,
 * reloaded or disconnected, and reconnects after a delay. Threads share the connection list under
 * _connectionsLock and read the volatile _running, _paused and _generation flags, so a reload can
 * retire old threads by bumping the generation. WriteTag finds a configured tag and writes to the
 * PLC over its own short-lived connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DormeLor.Drivers.Input
{
    /// <summary>
    /// Siemens S7 TCP/IP driver využívající knihovnu S7.NET.
    /// Podporuje paralelní připojení na více PLC (ConnectionLoop na thread).
    /// Navázáno na DormeLor.Drivers.Core.IDriver.
    /// </summary>
    public class SiemensTcpDriver : DormeLor.Drivers.Core.IDriver, IDisposable
    {
        /// <summary>
        /// This is the list passed to the constructor, not a copy, so ReloadConnections clearing
        /// and refilling it also changes the caller's list.
        /// </summary>
        private readonly List<SiemensConnection> _connections;
        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Guards _connections, each connection's Tags list while it is enumerated or edited, and
        /// the _connectionThreads list during a reload.
        /// </summary>
        private readonly object _connectionsLock = new object();
        /// <summary>
        /// Worker threads re-read these flags on every loop pass, and volatile makes changes from
        /// the control thread visible to them without a lock.
        /// </summary>
        private volatile bool _running;
        private volatile bool _paused;
        /// <summary>
        /// Each worker captures this value when it starts and keeps running only while it is
        /// unchanged. Incrementing it makes every earlier worker leave its loops at its next check.
        /// </summary>
        private volatile int _generation;
        /// <summary>
        /// Filled by Start and ReloadConnections, and emptied by Stop and ReloadConnections after
        /// joining the threads.
        /// </summary>
        private readonly List<Thread> _connectionThreads = new List<Thread>();

        #region IDriver properties

        /// <summary>
        /// The count is read under the lock because ReloadConnections may be clearing and refilling
        /// the list at the same moment.
        /// </summary>
        public string Name
        {
            get
            {
                lock (_connectionsLock)
                    return $"SiemensS7 ({_connections.Count} connections)";
            }
        }

        public DormeLor.Drivers.Core.DriverCategory Category => 
            DormeLor.Drivers.Core.DriverCategory.Input;

        /// <summary>
        /// Reflects only the last Start, Stop, Pause, Resume or reload call, not whether any PLC is
        /// actually connected.
        /// </summary>
        public DormeLor.Drivers.Core.DriverState State => _state;
        private DormeLor.Drivers.Core.DriverState _state;

        public int ConnectionCount
        {
            get
            {
                lock (_connectionsLock) return _connections.Count;
            }
        }

        /// <summary>
        /// Sums the tags of every connection, including simulated tags and tags without an OPC item
        /// id.
        /// </summary>
        public int TagCount
        {
            get
            {
                lock (_connectionsLock)
                {
                    int c = 0;
                    foreach (var conn in _connections)
                        c += conn.Tags.Count;
                    return c;
                }
            }
        }

        /// <summary>
        /// False while paused and false after a Start with no connections, because that path sets
        /// Paused without setting _running.
        /// </summary>
        public bool IsHealthy
        {
            get { return _running && _state == DormeLor.Drivers.Core.DriverState.Running; }
        }

        /// <summary>
        /// Counts poll cycles, across all connections, in which at least one tag read well or the
        /// connection had no tags at all.
        /// </summary>
        public long SuccessCount => _successCount;
        private long _successCount;

        /// <summary>
        /// Raised once for each tag read that throws and once for each connection failure. A read
        /// that only returns null marks the tag BAD but is not counted here.
        /// </summary>
        public long ErrorCount => _errorCount;
        private long _errorCount;

        /// <summary>
        /// UTC time of the most recent cycle that raised SuccessCount.
        /// </summary>
        public DateTime? LastSuccessTime => _lastSuccessTime;
        private DateTime? _lastSuccessTime;

        /// <summary>Počet připojení v posledním poll cyklu, která odpověděla na Open().</summary>
        public int LastCycleConnectedCount => _lastCycleConnectedCount;
        /// <summary>
        /// Only incremented, on each successful Open, and no method here resets it, so it is a
        /// running total over all connections and reconnects.
        /// </summary>
        private int _lastCycleConnectedCount;

        /// <summary>Počet připojení v posledním poll cyklu, která se nepodařilo otevřít (timeout, reset peer, firewall).</summary>
        public int LastCycleFailedCount => _lastCycleFailedCount;
        /// <summary>
        /// Likewise only incremented, once for each time the outer catch of a worker runs.
        /// </summary>
        private int _lastCycleFailedCount;

        /// <summary>Počet úspěšně čtených tagů v posledním poll cyklu.</summary>
        public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
        /// <summary>
        /// Overwritten at the end of each poll cycle by whichever connection thread finishes a
        /// cycle, so with several PLCs it shows the latest cycle of one of them.
        /// </summary>
        private int _lastCycleGoodTagCount;

        /// <summary>Počet neúspěšně čtených tagů v posledním poll cyklu.</summary>
        public int LastCycleBadTagCount => _lastCycleBadTagCount;
        /// <summary>
        /// Written together with the good count by the same thread at the end of its cycle.
        /// </summary>
        private int _lastCycleBadTagCount;

        #endregion

        /// <summary>
        /// A null list becomes an empty one, so Start later goes idle instead of failing. The
        /// address space is stored unchecked.
        /// </summary>
        public SiemensTcpDriver(List<SiemensConnection> connections, AddressSpace addressSpace)
        {
            _connections = connections ?? new List<SiemensConnection>();
            _addressSpace = addressSpace;
        }

        #region IDriver implementation

        /// <summary>
        /// The order is: register tags so OPC clients can browse them immediately, then start one
        /// worker per connection, all sharing the current generation.
        /// </summary>
        public void Start()
        {
            if (_connections.Count == 0)
            {
                ConsoleLogger.Info("[SiemensS7] Žádná připojení – driver idle");
                // Returns before setting _running, so no threads start and IsHealthy stays false.
                _state = DormeLor.Drivers.Core.DriverState.Paused;
                return;
            }

            _running = true;
            _state = DormeLor.Drivers.Core.DriverState.Running;

            // Pre-registrovat datové tagy v AddressSpace (s defaultní hodnotou a kvalitou BAD),
            // aby se objevily v OPC browse listě hned po spuštění, ještě před první úspěšnou četbou PLC.
            int dataTagCount = 0;
            // Registering happens before any thread starts, so clients see each tag with a default
            // value before the first PLC read.
            foreach (var conn in _connections)
            {
                foreach (var tag in conn.Tags)
                {
                    // Tags without an OPC item id get no address space entry.
                    if (string.IsNullOrEmpty(tag.OpcItemId)) continue;
                    // The configured data type picks both the type of the initial value and the
                    // VarEnum given to the address space.
                    var vt = DataTypeToVarEnum(tag.DataType);
                    object initialVal;
                    if (tag.IsSimulated)
                    {
                        // A simulated tag starts from its configured value, scaled. For example,
                        // "10" with scale 2 and offset 1 on a VT_I4 tag registers 21.
                        initialVal = SimulatedInitialValue(tag.InitialValue, vt, tag.Scale, tag.ScaleOffset);
                    }
                    else
                    {
                        initialVal = DefaultValue(vt);
                    }
                    // The unit is always empty for data tags, and the access rights come from the
                    // tag configuration.
                    _addressSpace.RegisterTag(tag.OpcItemId, initialVal, vt, "", tag.AccessRights);
                    dataTagCount++;
                }
            }
            if (dataTagCount > 0)
            {
                ConsoleLogger.Info($"[SiemensS7] Pre-registrováno {dataTagCount} datových tagů v AddressSpace");
            }

            ConsoleLogger.Ok($"[SiemensS7] Start: {_connections.Count} připojení, {TagCount} tagů");

            // Read once, so every thread from this Start shares one generation and a later reload
            // retires all of them together.
            int gen = _generation;
            foreach (var conn in _connections)
            {
                // Each thread's lambda gets its own connection reference.
                var localConn = conn;
                // The thread name carries host and port, so workers can be told apart in a
                // debugger.
                var thread = new Thread(() => ConnectionLoop(localConn, gen))
                {
                    IsBackground = true,
                    Name = $"Siemens_{conn.Host}_{conn.Port}"
                };
                // Background threads do not keep the process alive if Stop is never called.
                thread.Start();
                _connectionThreads.Add(thread);
            }
        }

        /// <summary>
        /// Clearing _running makes each worker leave its loops at its next check. A worker that is
        /// still sleeping or inside a PLC call may take longer than the 2 s join. Such a thread is
        /// not aborted: it is dropped from the list and exits on its own later.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _state = DormeLor.Drivers.Core.DriverState.Stopped;
            foreach (var t in _connectionThreads)
            {
                // Each thread is joined for at most 2 s, so Stop can take about 2 s per stuck
                // thread.
                if (t != null && t.IsAlive)
                    t.Join(2000);
            }
            _connectionThreads.Clear();
            MyOpcDaServer.Log("[SiemensS7] Zastaven");
        }

        /// <summary>
        /// Odebere tag z běžícího pollingu - odstraní ho z collected seznamu všech připojení.
        /// Používá se při smazání tagu z GUI, aby nepadal "PLC connection not open".
        /// Volá se z GUI threadu, jen z jednoho rozhraní se zde drží _connectionsLock.
        /// </summary>
        public bool RemoveTag(string opcItemId)
        {
            // A null or empty id returns false and changes nothing.
            if (string.IsNullOrEmpty(opcItemId)) return false;
            bool any = false;
            lock (_connectionsLock)
            {
                foreach (var conn in _connections)
                {
                    // Matching ignores case, and the tag is removed from every connection that has
                    // it, not just the first. Workers poll from a snapshot taken under the same
                    // lock, so they stop reading the tag from their next cycle.
                    int removed = conn.Tags.RemoveAll(t => string.Equals(t.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase));
                    if (removed > 0) any = true;
                }
            }
            if (any)
            {
                // The address space entry is removed only when some connection had the tag. This
                // happens outside the lock.
                _addressSpace.RemoveTag(opcItemId);
                ConsoleLogger.Ok($"[SiemensS7] Tag odebrán z pollingu: {opcItemId}");
            }
            return any;
        }

        /// <summary>
        /// Povolí baterii threadů po restartu driveru. Staré thready jež ještě stále běží čekají dokud nedostanou povolení od _generation -
        /// po zvýšení _generation budou všechny staré skončeny a nová baterie startuje.
        /// </summary>
        public void ReloadConnections(List<SiemensConnection> newConnections)
        {
            ConsoleLogger.Info("[SiemensS7] Reloading connections...");

            // Invalidate old threads
            Interlocked.Increment(ref _generation);
            // Bumping the generation already stops old workers. Clearing _running as well makes
            // them leave the inner poll loop too. _running is set back to true only after the new
            // generation is read, and the generation check keeps any old worker that outlived its
            // join from resuming.
            _running = false;

            // Wait for old threads to stop before touching shared state
            List<Thread> oldThreads;
            lock (_connectionsLock)
            {
                // The thread list is copied under the lock and joined outside it, so RemoveTag and
                // HasTag are not blocked while the old threads wind down.
                oldThreads = new List<Thread>(_connectionThreads);
            }
            foreach (var t in oldThreads)
            {
                if (t != null && t.IsAlive)
                {
                    // Up to 3 s per thread. A worker in its 5 s reconnect sleep can outlast this,
                    // and then only a warning is logged and the reload goes on.
                    if (!t.Join(3000))
                        ConsoleLogger.Warn($"[SiemensS7] Thread {t.Name} did not stop in time");
                }
            }

            // Now safe to clear shared state
            lock (_connectionsLock)
            {
                // The old threads have either finished or are past their generation check, so the
                // lists can be replaced.
                _connectionThreads.Clear();
                _connections.Clear();
                // A null list leaves no connections, which leads to the idle branch below.
                if (newConnections != null)
                    foreach (var c in newConnections)
                        _connections.Add(c);
            }

            // Snapshot connections under lock
            List<SiemensConnection> snapshot;
            // The count and snapshot let the registration below run without holding the lock.
            int count;
            lock (_connectionsLock)
            {
                // The count is taken under the same lock as the snapshot, so the two agree.
                count = _connections.Count;
                snapshot = new List<SiemensConnection>(_connections);
            }
            
            // Pokud se po reloadu nenašla žádná připojení, vypnout
            if (count == 0)
            {
                // _running is still false here, so no old worker resumes and no new one starts,
                // and IsHealthy reports false.
                _state = DormeLor.Drivers.Core.DriverState.Paused;
                ConsoleLogger.Info("[SiemensS7] Reload: žádná připojení – driver idle");
                return;
            }

            // Pre-registrovat datové tagy s kvalitou BAD, aby se objevily v OPC browse listě před prvním připojením.
            foreach (var conn in snapshot)
            {
                // Same pre-registration as Start: simulated tags get their scaled initial value,
                // and the others get a typed default.
                foreach (var tag in conn.Tags)
                {
                    if (string.IsNullOrEmpty(tag.OpcItemId)) continue;
                    var vt = DataTypeToVarEnum(tag.DataType);
                    object initialVal;
                    if (tag.IsSimulated)
                    {
                        initialVal = SimulatedInitialValue(tag.InitialValue, vt, tag.Scale, tag.ScaleOffset);
                    }
                    else
                    {
                        initialVal = DefaultValue(vt);
                    }
                    _addressSpace.RegisterTag(tag.OpcItemId, initialVal, vt, "", tag.AccessRights);
                }
            }

            // Start new connection worker threads
            _running = true;
            // The state is set before the threads start, so a worker's first loop check already
            // sees _running.
            _state = DormeLor.Drivers.Core.DriverState.Running;
            // Capture current generation AFTER _connections is populated and state re-started.
            int gen = _generation;
            // Threads are created under the lock, so a concurrent RemoveTag or HasTag waits until
            // the whole new set has started.
            lock (_connectionsLock)
            {
                foreach (var conn in _connections)
                {
                    var localConn = conn;
                    var thread = new Thread(() => ConnectionLoop(localConn, gen))
                    {
                        IsBackground = true,
                        Name = $"Siemens_{conn.Host}_{conn.Port}"
                    };
                    thread.Start();
                    _connectionThreads.Add(thread);
                }
            }
            // ConnectionCount and TagCount take the lock themselves, so this line runs after it
            // has been released.
            ConsoleLogger.Ok($"[SiemensS7] Reloaded: {ConnectionCount} connections, {TagCount} tags");
        }

        /// <summary>
        /// Workers leave their poll loop at the next check, which closes the PLC connection in the
        /// finally block. They then wait 5 s and idle in 500 ms steps. Tag qualities are not set to
        /// BAD by a pause.
        /// </summary>
        public void Pause()
        {
            _paused = true;
            _state = DormeLor.Drivers.Core.DriverState.Paused;
            MyOpcDaServer.Log("[SiemensS7] Pozastaven");
        }

        /// <summary>
        /// Workers reconnect at their next check, which happens after their current 500 ms or 5 s
        /// sleep.
        /// </summary>
        public void Resume()
        {
            _paused = false;
            _state = DormeLor.Drivers.Core.DriverState.Running;
            MyOpcDaServer.Log("[SiemensS7] Obnoven");
        }

        /// <summary>
        /// Disposal is just Stop, with the same 2 s per thread join limit.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        #endregion

        #region Worker

        /// <summary>
        /// The outer loop is one connection attempt followed by a 5 s back-off. The inner loop is
        /// one poll cycle over all tags. Both end as soon as the driver is stopped or reloaded.
        /// </summary>
        private void ConnectionLoop(SiemensConnection conn, int myGeneration)
        {
            while (_running && _generation == myGeneration)
            {
                // Pause - čekej v krátkých intervalech na proměnnou změnu (reload nebo stop)
                if (_paused)
                {
                    // Sleeps in short steps so Resume, Stop or a reload is noticed within about
                    // 500 ms.
                    Thread.Sleep(500);
                    continue;
                }

                S7.Net.Plc plc = null;
                try
                {
                    // A new Plc object is built on every reconnect. Rack and slot are narrowed to
                    // short for the S7.Net constructor.
                    plc = new S7.Net.Plc(conn.CpuType, conn.Host, conn.Port, (short)conn.Rack, (short)conn.Slot);
                    // A failed Open throws into the outer catch, which counts the failure, marks
                    // the tags BAD and retries after 5 s.
                    plc.Open();
                    conn.IsConnectedRuntime = true;
                    _lastCycleConnectedCount++;
                    // Device info is read once per successful connection. An exception from it
                    // that is not caught inside it reaches the outer catch and triggers a
                    // reconnect.
                    ConsoleLogger.Ok($"[SiemensS7] Připojeno: {conn.Name}");

                    // Číst Device Info (best-effort - selhání nepřeruší hlavní polling loop)
                    ReadDeviceInfo(plc, conn);

                    // Poll loop - log tag chyby jen v 1. cyklu (eliminuje console spam)
                    bool firstPollCycle = true;
                    // Collects tag failures only during the first cycle after each connect, so
                    // they are printed once as a list instead of on every poll.
                    var badTagErrors = new List<string>();

                    // The cycle also ends when S7.Net reports the link as disconnected, which
                    // leads to a reconnect.
                    while (_running && _generation == myGeneration && !_paused && plc.IsConnected)
                    {
                        // Per-cycle counters, copied to the driver-wide figures once the cycle
                        // ends.
                        int cycleGood = 0;
                        int cycleBad = 0;

                        // Snímek seznamu tagů - druhý thread může v průběhu cyklu provést RemoveTag
                        List<SiemensTagEntry> tagsSnapshot;
                        // The copy is taken under the lock, so RemoveTag on another thread cannot
                        // change the list while it is being enumerated.
                        lock (_connectionsLock)
                            tagsSnapshot = new List<SiemensTagEntry>(conn.Tags);

                        foreach (var tag in tagsSnapshot)
                        {
                            // Simulované tagy - žádné PLC čtení, hodnota z OPC Value Setteru
                            if (tag.IsSimulated)
                            {
                                // Simulated tags are never read from the PLC. Only their quality
                                // is set, and their value is left as written elsewhere.
                                _addressSpace.SetQuality(tag.OpcItemId, (byte)OPCQuality.GOOD);
                                cycleGood++;
                                continue;
                            }

                            try
                            {
                                // ReadTag returns null when a string read yields nothing, and that
                                // case is handled below as a bad read without an exception.
                                var val = ReadTag(plc, tag);
                                if (val != null)
                                {
                                    // Scaling uses the tag's declared type, so a scaled INT stays
                                    // a short after the arithmetic.
                                    var scaled = ScaledValue(val, tag.Scale, tag.ScaleOffset, DataTypeToVarEnum(tag.DataType));
                                    _addressSpace.WriteValue(tag.OpcItemId, scaled);
                                    _addressSpace.SetQuality(tag.OpcItemId, (byte)OPCQuality.GOOD);
                                    cycleGood++;
                                }
                                else
                                {
                                    // Only the quality changes, so the last good value stays in
                                    // the address space.
                                    _addressSpace.SetQuality(tag.OpcItemId, (byte)OPCQuality.BAD);
                                    cycleBad++;
                                    if (firstPollCycle)
                                    {
                                        // The entry shows the DB number, byte offset and data
                                        // type, so a wrong address can be found from the console.
                                        badTagErrors.Add($"{tag.OpcItemId} (db={tag.DbNumber}, offset={tag.StartByte}, type={tag.DataType})");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // One failing tag does not end the cycle. The loop moves on to the
                                // next tag with the same connection.
                                _addressSpace.SetQuality(tag.OpcItemId, (byte)OPCQuality.BAD);
                                cycleBad++;
                                // Counted atomically because several worker threads update it.
                                Interlocked.Increment(ref _errorCount);
                                if (firstPollCycle)
                                {
                                    badTagErrors.Add($"{tag.OpcItemId}: {ex.Message}");
                                }
                            }
                        }

                        // Výstup prvního cyklu - souhrn + seznam tag chyb
                        if (firstPollCycle)
                        {
                            // The total is read from the live list, not the snapshot, so it can
                            // differ if a tag was removed during the cycle.
                            int total = conn.Tags.Count;
                            if (cycleBad == 0)
                            {
                                ConsoleLogger.Ok($"[SiemensS7] {conn.Name}: {total} tagů – všechny OK");
                            }
                            else
                            {
                                ConsoleLogger.Warn($"[SiemensS7] {conn.Name}: {total} tagů – {cycleGood} OK, {cycleBad} BAD");
                                foreach (var err in badTagErrors)
                                    ConsoleLogger.Warn($"  ✗ {err}");
                            }
                            firstPollCycle = false;
                        }

                        // Unsynchronised writes: with several connections the last thread to
                        // finish a cycle wins.
                        _lastCycleGoodTagCount = cycleGood;
                        _lastCycleBadTagCount = cycleBad;

                        // For example, a cycle with 1 good and 2 bad tags still counts as a
                        // success. A connection with no tags counts every cycle.
                        if (cycleGood > 0 || conn.Tags.Count == 0)
                        {
                            Interlocked.Increment(ref _successCount);
                            _lastSuccessTime = DateTime.UtcNow;
                        }

                        // A zero or negative poll interval falls back to 1000 ms.
                        Thread.Sleep(conn.PollIntervalMs > 0 ? conn.PollIntervalMs : 1000);
                    }
                }
                catch (Exception ex)
                {
                    // Reached on a failed Open or on any exception outside the per-tag try, such
                    // as one from ReadDeviceInfo.
                    conn.IsConnectedRuntime = false;
                    _lastCycleFailedCount++;
                    Interlocked.Increment(ref _errorCount);
                    // After logging, every tag of this connection is marked BAD, and any error
                    // from doing so is swallowed so the loop survives.
                    ConsoleLogger.Error($"[SiemensS7] Chyba připojení {conn.Name}: {ex.Message}");

                    // Označit všechny tagy jako BAD
                    try { SetAllBad(conn); } catch { }
                }
                finally
                {
                    // Runs on every exit path, including a normal exit caused by pause, stop,
                    // reload or lost connection.
                    conn.IsConnectedRuntime = false;
                    if (plc != null)
                    {
                        // Close and Dispose are each wrapped, so a failure in one still lets the
                        // other run and never ends the worker.
                        try { plc.Close(); } catch { }
                        try { ((IDisposable)plc).Dispose(); } catch { }
                    }
                }

                // Čekat před reconnect - jen pokud je stále aktivní a stejná generace
                if (_running && _generation == myGeneration)
                {
                    // This also runs after a pause ends the poll loop, so a pause is followed by
                    // this message and a 5 s wait. Stop and reload skip it.
                    try { ConsoleLogger.Warn($"[SiemensS7] Odpojeno od {conn.Name}, opakuji za 5 s..."); } catch { }
                    Thread.Sleep(5000);
                }
            }
        }

        #endregion

        #region Snapshot

        /// <summary>
        /// The keys are Host:Port, so two connections to the same endpoint share one key and the
        /// later one overwrites the earlier.
        /// </summary>
        public Dictionary<string, string> GetConnectionStatuses()
        {
            // Stavy všech připojení jako stringy pod klíčem Host:Port
            List<SiemensConnection> conns;
            lock (_connectionsLock)
                conns = new List<SiemensConnection>(_connections);

            var result = new Dictionary<string, string>();
            foreach (var conn in conns)
            {
                // A status is "running" only while the worker holds an open connection. It becomes
                // "stopped" again in the worker's finally block.
                string key = $"{conn.Host}:{conn.Port}";
                result[key] = conn.IsConnectedRuntime ? "running" : "stopped";
            }
            return result;
        }

        #endregion

        #region Device Info

        /// <summary>
        /// Čte informace o PLC a zapisuje je do OPC tagů:
        /// Siemens.{ip}.Device.CpuType / OrderNumber / Firmware / Serial / State / MaxPDU.
        /// Vše best-effort: pokud čtení selže, tag nese hodnotu N/A.
        /// </summary>
        private void ReadDeviceInfo(S7.Net.Plc plc, SiemensConnection conn)
        {
            // instanční jméno (InstanceName) se bere jako Siemens.{instanceName}.Device. Pokud je prázdné, použije se IP adresa jako instanční jméno.
            string prefix = string.IsNullOrEmpty(conn.InstanceName) ?
                $"Siemens.{conn.Host.Replace('.', '_')}.Device" :
                $"Siemens.{conn.InstanceName}.Device";

            // 1. CPU Typ z konfigurace
            string cpuType = conn.CpuType.ToString();

            // 2. SZL 0x0011 (Identification data) - Order number + Firmware
            string orderNo = "N/A";
            // Every field starts as "N/A", and that is what gets published when the matching read
            // fails.
            string firmware = "N/A";
            string serial = "N/A";
            string state = "N/A";
            // Taken from the Plc object after Open, as S7.Net reports it for this connection.
            int maxPdu = plc.MaxPDUSize;

            // SZL 0x0011 = CPU Identification (Order Number + Firmware version)
            // S7.Net nepodporuje explicitní SZL čtení - fallback na dostupné informace
            try
            {
                // Fallback na známé hodnoty z konfigurace
                orderNo = $"{conn.CpuType} (rack {conn.Rack}, slot {conn.Slot})";
                // The order number is built from the configured CPU type, rack and slot rather
                // than read from the device.
                firmware = "N/A (SZL nepodporováno)";
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[SiemensS7] SZL 0x0011 chyba ({conn.Host}): {ex.Message}");
            }

            // SZL 0x001C = Component identification (Serial number)
            // S7.Net nepodporuje SZL - fallback
            try
            {
                // The serial number is always published as "N/A".
                serial = $"N/A";
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[SiemensS7] SZL 0x001C chyba ({conn.Host}): {ex.Message}");
            }

            // ReadStatus() = stav PLC (0x04 = STOP, 0x08 = RUN)
            try
            {
                // Only this value actually comes from the PLC. A failure is logged and leaves
                // "N/A".
                byte status = plc.ReadStatus();
                // Any value not listed is shown in hex. For example, 5 becomes "0x05".
                state = status switch
                {
                    0x04 => "STOP",
                    0x08 => "RUN",
                    _ => $"0x{status:X2}"
                };
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[SiemensS7] ReadStatus chyba ({conn.Host}): {ex.Message}");
            }

            // 7. Console vypis
            Console.WriteLine($"  ┌────────────────────────────────────────────────────");
            // A boxed summary is printed to the console on every successful connect.
            Console.WriteLine($"  │ Siemens PLC: {conn.Name}");
            Console.WriteLine($"  │  CPU typ:         {cpuType}");
            Console.WriteLine($"  │  Objednací číslo: {orderNo}");
            Console.WriteLine($"  │  Firmware:        {firmware}");
            Console.WriteLine($"  │  Sériové číslo:   {serial}");
            Console.WriteLine($"  │  Stav PLC:        {state}");
            Console.WriteLine($"  │  Max PDU:         {maxPdu} B");
            Console.WriteLine($"  └────────────────────────────────────────────────────");

            // 8. RegisterTag + WriteValue do AddressSpace
            _addressSpace.RegisterTag($"{prefix}.CpuType", cpuType, VarEnum.VT_BSTR, "", 1);
            // All info tags are registered with the same access value 1. IP, Rack and Slot get
            // their value only here and are not written again below.
            _addressSpace.RegisterTag($"{prefix}.OrderNumber", orderNo, VarEnum.VT_BSTR, "", 1);
            _addressSpace.RegisterTag($"{prefix}.Firmware", firmware, VarEnum.VT_BSTR, "", 1);
            _addressSpace.RegisterTag($"{prefix}.Serial", serial, VarEnum.VT_BSTR, "", 1);
            _addressSpace.RegisterTag($"{prefix}.State", state, VarEnum.VT_BSTR, "", 1);
            _addressSpace.RegisterTag($"{prefix}.MaxPDU", maxPdu, VarEnum.VT_I4, "B", 1);
            _addressSpace.RegisterTag($"{prefix}.IP", conn.Host, VarEnum.VT_BSTR, "", 1);
            _addressSpace.RegisterTag($"{prefix}.Rack", conn.Rack, VarEnum.VT_I4, "", 1);
            _addressSpace.RegisterTag($"{prefix}.Slot", conn.Slot, VarEnum.VT_I4, "", 1);

            // Only the six values that may have been read are written again, in case the tags
            // already existed from an earlier connect.
            _addressSpace.WriteValue($"{prefix}.CpuType", cpuType);
            _addressSpace.WriteValue($"{prefix}.OrderNumber", orderNo);
            _addressSpace.WriteValue($"{prefix}.Firmware", firmware);
            _addressSpace.WriteValue($"{prefix}.Serial", serial);
            _addressSpace.WriteValue($"{prefix}.State", state);
            _addressSpace.WriteValue($"{prefix}.MaxPDU", maxPdu);

            // All nine info tags are set to GOOD, including those whose value is "N/A".
            _addressSpace.SetQuality($"{prefix}.CpuType", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.OrderNumber", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.Firmware", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.Serial", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.State", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.MaxPDU", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.IP", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.Rack", (byte)OPCQuality.GOOD);
            _addressSpace.SetQuality($"{prefix}.Slot", (byte)OPCQuality.GOOD);

            // For a prefix of Siemens.a_b_c.Device, Split('.')[1] gives a_b_c. An instance name
            // that contains a dot shows only its part before the first dot.
            ConsoleLogger.Ok($"[SiemensS7] Info-tagy vytvořeny: {prefix.Split('.')[1]}.Device.*");
        }

        #endregion

        /// <summary>Čte hodnotu tagu z PLC podle jeho DataType.</summary>
        private object ReadTag(S7.Net.Plc plc, SiemensTagEntry tag)
        {
            // The DB number is used only for data-block tags, and 0 is passed for the other areas.
            var area = MapArea(tag.Area);
            // db je jen pro OD (DB) - pro ostatní zóny neplatí
            int db = tag.Area == SiemensArea.DataBlock ? tag.DbNumber : 0;
            // A null data type reads as REAL. Upper-casing lets "real" or "Bool" match the checks
            // below.
            string vt = (tag.DataType ?? "VT_R4").ToUpperInvariant();

            // Boolean - čte celý byte, pak vybere konkrétní bit (BitNumber 0-7).
            if (vt == "VT_BOOL" || vt == "BOOL")
            {
                // With a bit number set, one byte is read and one bit is taken from it. For
                // example, byte 5 with bit 2 gives (5 >> 2) & 1 = 1, so true. With a negative bit
                // number, control falls through to the whole-byte branch further down.
                if (tag.BitNumber >= 0)  // jen pokud je nastaven konkrétní bit ve tagu (jinak se bere jako celý byte bool hodnota)
                {
                    var b = Convert.ToByte(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Byte, 1));
                    // A bit number above 7 reads bit 0.
                    int bn = tag.BitNumber >= 0 && tag.BitNumber <= 7 ? tag.BitNumber : 0;
                    return ((b >> bn) & 1) != 0;
                }
            }

            // REAL / FLOAT
            if (vt == "VT_R4" || vt == "FLOAT" || vt == "REAL")
            {
                // The S7 REAL is read as one 4-byte value at StartByte.
                return Convert.ToSingle(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Real, 1));
            }

            // 32bit integer - VT_I4 / INT32 / DINT
            if (vt == "VT_I4" || vt == "INT32" || vt == "DINT")
            {
                // A 4-byte DINT at StartByte.
                return Convert.ToInt32(plc.Read(area, db, tag.StartByte, S7.Net.VarType.DInt, 1));
            }

            // 16bit signed integer - VT_I2 / INT / INT16
            if (vt == "VT_I2" || vt == "INT" || vt == "INT16")
            {
                // A 2-byte signed INT at StartByte.
                return Convert.ToInt16(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Int, 1));
            }

            // 16bit unsigned integer - VT_UI2 / UINT / WORD
            if (vt == "VT_UI2" || vt == "UINT" || vt == "WORD" || vt == "UINT16")
            {
                // A 2-byte WORD at StartByte, returned unsigned.
                return Convert.ToUInt16(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Word, 1));
            }

            // Boolean - celý byte
            if (vt == "VT_BOOL" || vt == "BOOL")
            {
                // Reached only for BOOL tags without a bit number. Any non-zero byte reads as
                // true.
                return Convert.ToBoolean(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Byte, 1));
            }

            // String - STRING (Siemens STRING) - celý řetězec až do konce zóny nebo nulové terminace
            if (vt == "VT_BSTR" || vt == "STRING")
            {
                // Explicitní délka z konfigurace nebo výchozí 254
                int strLen = tag.StringLength > 0 ? tag.StringLength : 254;
                // The length comes from the tag, or 254 if none is set. A null result is returned
                // as null, and the poll loop marks the tag BAD.
                var val = plc.Read(area, db, tag.StartByte, S7.Net.VarType.S7String, strLen);
                return val?.ToString();
            }

            // WString - Unicode
            if (vt == "WSTRING" || vt == "VT_WSTR")
            {
                // Same length rule as STRING, read as an S7 WSTRING. Any type not matched above
                // falls to the REAL read that follows this block.
                int wLen = tag.StringLength > 0 ? tag.StringLength : 254;
                var val = plc.Read(area, db, tag.StartByte, S7.Net.VarType.S7WString, wLen);
                return val?.ToString();
            }

            // Výchozí fallback - float32 (VT_R4). Nejčastější typ pro Siemens měření; při neznámém typu se nevrátí chyba, ale výchozí hodnota.
            return Convert.ToSingle(plc.Read(area, db, tag.StartByte, S7.Net.VarType.Real, 1));
        }

        /// <summary>Maps our SiemensArea enum to S7.Net DataType enum.</summary>
        private static S7.Net.DataType MapArea(SiemensArea area)
        {
            // Every area not listed, including DataBlock itself, maps to DataBlock.
            switch (area)
            {
                case SiemensArea.Input: return S7.Net.DataType.Input;
                case SiemensArea.Output: return S7.Net.DataType.Output;
                case SiemensArea.Memory: return S7.Net.DataType.Memory;
                default: return S7.Net.DataType.DataBlock;
            }
        }

        #region Write to PLC

        /// <summary>Checks whether a tag exists in any running Siemens connection.</summary>
        public bool HasTag(string opcItemId)
        {
            // Uses the same case-insensitive match as RemoveTag and WriteTag, under the lock.
            lock (_connectionsLock)
            {
                foreach (var conn in _connections)
                    foreach (var tag in conn.Tags)
                        if (string.Equals(tag.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase))
                            return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a value to the PLC for a tag from running config.
        /// Returns null on success, or error message on failure.
        /// </summary>
        public string WriteTag(string opcItemId, string value)
        {
            // There are three kinds of result: null for success, the sentinel "__not_found__" for
            // an unknown tag, and any other string as an error message.
            SiemensTagEntry targetTag = null;
            SiemensConnection targetConn = null;

            // Find the tag across all running connections
            lock (_connectionsLock)
            {
                // The first matching tag in connection order is used if several connections define
                // the same id.
                foreach (var conn in _connections)
                {
                    foreach (var tag in conn.Tags)
                    {
                        if (string.Equals(tag.OpcItemId, opcItemId, StringComparison.OrdinalIgnoreCase))
                        {
                            targetTag = tag;
                            targetConn = conn;
                            break;
                        }
                    }
                    if (targetTag != null) break;
                }
            }

            if (targetTag == null)
                return "__not_found__";

            try
            {
                // Write via S7.Net
                var plc = new S7.Net.Plc(targetConn.CpuType, targetConn.Host, targetConn.Port, (short)targetConn.Rack, (short)targetConn.Slot);
                // Each write opens its own connection, separate from the polling worker's. A
                // failed Open throws into the catch below and returns the exception message.
                plc.Open();

                // A second guard for an Open that returns without a connection, reported as its
                // own message.
                if (!plc.IsConnected)
                    return $"Nelze se připojit k PLC {targetConn.Host}";

                try
                {
                    // Parse errors, such as text sent to an INT tag, throw here and reach the
                    // outer catch after Close runs.
                    WriteSiemensTag(plc, targetTag, value);
                }
                finally
                {
                    // Close is wrapped so that a failing Close does not hide the result of the
                    // write.
                    try { plc.Close(); } catch { }
                }

                ConsoleLogger.Ok($"[SiemensS7] WriteTag '{opcItemId}' = '{value}' OK");
                // Success does not update the address space. The new value appears after the next
                // poll cycle reads it back.
                return null; // success
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[SiemensS7] WriteTag '{opcItemId}' failed: {ex.Message}");
                return ex.Message;
            }
        }

        /// <summary>Writes a value to a specific Siemens PLC tag.</summary>
        private static void WriteSiemensTag(S7.Net.Plc plc, SiemensTagEntry tag, string value)
        {
            // Area, DB number and type are resolved the same way as in ReadTag, so reads and
            // writes address the same bytes.
            var area = MapArea(tag.Area);
            int db = tag.Area == SiemensArea.DataBlock ? tag.DbNumber : 0;
            string vt = (tag.DataType ?? "VT_R4").ToUpperInvariant();

            // Boolean with bit number
            if ((vt == "VT_BOOL" || vt == "BOOL") && tag.BitNumber >= 0)
            {
                // "1", "true" and "yes" (any case) mean true. Anything else, including null,
                // writes false to that single bit.
                bool parsedVal = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
                plc.WriteBit(area, db, tag.StartByte, tag.BitNumber, parsedVal);
                return;
            }

            // Boolean without bit
            if (vt == "VT_BOOL" || vt == "BOOL")
            {
                // Without a bit number the whole byte is written as 1 or 0, and "yes" is not
                // accepted as true here.
                bool parsedVal = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                plc.Write(area, db, tag.StartByte, (byte)(parsedVal ? 1 : 0));
                return;
            }

            // REAL / FLOAT
            if (vt == "VT_R4" || vt == "FLOAT" || vt == "REAL")
            {
                // Parsing is culture-invariant, so "1.5" is read as one and a half on any system
                // locale.
                float fv = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                plc.Write(area, db, tag.StartByte, fv);
                return;
            }

            // INT / INT32 / DINT
            if (vt == "VT_I4" || vt == "INT32" || vt == "DINT")
            {
                // Uses the current culture. Empty, non-numeric or out-of-range text throws, and
                // WriteTag returns the message.
                int iv = int.Parse(value);
                plc.Write(area, db, tag.StartByte, iv);
                return;
            }

            // INT16 / INT
            if (vt == "VT_I2" || vt == "INT" || vt == "INT16")
            {
                // Values outside the short range, such as "40000", throw an OverflowException.
                short iv = short.Parse(value);
                plc.Write(area, db, tag.StartByte, iv);
                return;
            }

            // UINT16 / WORD
            if (vt == "VT_UI2" || vt == "UINT" || vt == "WORD" || vt == "UINT16")
            {
                // Negative text such as "-1" throws, because the range starts at 0.
                ushort iv = ushort.Parse(value);
                plc.Write(area, db, tag.StartByte, iv);
                return;
            }

            // STRING (Siemens STRING)
            if (vt == "VT_BSTR" || vt == "STRING")
            {
                // A null value is written as an empty string.
                plc.Write(area, db, tag.StartByte, value ?? "");
                return;
            }

            // WString - Unicode
            if (vt == "WSTRING" || vt == "VT_WSTR")
            {
                // Encoded with the configured maximum length, or 254 if none is set, which matches
                // the length ReadTag uses.
                int wLen = tag.StringLength > 0 ? tag.StringLength : 254;
                plc.WriteBytes(area, db, tag.StartByte, S7.Net.Types.S7WString.ToByteArray(value ?? "", wLen));
                return;
            }

            // Default: float
            {
                // Unrecognised types are written as REAL, matching the REAL fallback used for
                // reads.
                float fv = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                plc.Write(area, db, tag.StartByte, fv);
            }
        }

        #endregion

        /// <summary>
        /// Marks every tag of the connection BAD, simulated ones included. Values are left as they
        /// were.
        /// </summary>
        private void SetAllBad(SiemensConnection conn)
        {
            foreach (var tag in conn.Tags)
            {
                _addressSpace.SetQuality(tag.OpcItemId, (byte)OPCQuality.BAD);
            }
        }

        /// <summary>
        /// Maps the configured type text to the VarEnum used for registration and scaling. WSTRING
        /// maps to VT_BSTR, and unknown or null types map to VT_R4.
        /// </summary>
        private static VarEnum DataTypeToVarEnum(string dataType)
        {
            string vt = (dataType ?? "VT_R4").ToUpperInvariant();
            if (vt == "VT_BOOL" || vt == "BOOL") return VarEnum.VT_BOOL;
            if (vt == "VT_I2" || vt == "INT" || vt == "INT16") return VarEnum.VT_I2;
            if (vt == "VT_I4" || vt == "DINT" || vt == "INT32") return VarEnum.VT_I4;
            if (vt == "VT_UI2" || vt == "UINT" || vt == "WORD" || vt == "UINT16") return VarEnum.VT_UI2;
            if (vt == "VT_BSTR" || vt == "STRING" || vt == "WSTRING" || vt == "VT_WSTR") return VarEnum.VT_BSTR;
            return VarEnum.VT_R4;
        }

        /// <summary>Vrací výchozí hodnotu pro daný VarEnum typ (použito pro pre-registraci).</summary>
        private static object DefaultValue(VarEnum vt)
        {
            // These typed zero values are used before the first read and whenever a simulated
            // initial value cannot be used.
            switch (vt)
            {
                case VarEnum.VT_BOOL: return false;
                case VarEnum.VT_I2: return (short)0;
                case VarEnum.VT_I4: return 0;
                case VarEnum.VT_UI2: return (ushort)0;
                case VarEnum.VT_BSTR: return "";
                default: return 0f;
            }
        }

        /// <summary>Parse the simulated initial value and scale it to the target VT type.</summary>
        private static object SimulatedInitialValue(string initVal, VarEnum vt, double scale, double scaleOffset)
        {
            // Blank text gives the typed default. Text that does not parse also gives the default,
            // through the catch.
            if (string.IsNullOrWhiteSpace(initVal))
                return DefaultValue(vt);
            try
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                switch (vt)
                {
                    case VarEnum.VT_BOOL:
                        // Only "1" or "true" (any case) give true. Booleans and strings are not
                        // scaled.
                        return initVal == "1" || initVal.Equals("true", StringComparison.OrdinalIgnoreCase);
                    case VarEnum.VT_BSTR:
                        return initVal;
                    case VarEnum.VT_I2:
                        {
                            // Casting to an integer cuts off the fraction. For example, "2.7" with
                            // scale 1 and offset 0 gives 2.
                            double v = double.Parse(initVal, ci) * scale + scaleOffset;
                            return (short)v;
                        }
                    case VarEnum.VT_I4:
                        {
                            double v = double.Parse(initVal, ci) * scale + scaleOffset;
                            return (int)v;
                        }
                    case VarEnum.VT_UI2:
                        {
                            double v = double.Parse(initVal, ci) * scale + scaleOffset;
                            return (ushort)v;
                        }
                    default:
                        {
                            double v = double.Parse(initVal, ci) * scale + scaleOffset;
                            return (float)v;
                        }
                }
            }
            catch
            {
                return DefaultValue(vt);
            }
        }

        /// <summary>
        /// Applies value * scale + offset and casts the result back to the tag's type. For example,
        /// a raw short 100 with scale 0.5 and offset -5 gives 45.0 and then (short)45. Types not
        /// listed, including booleans and numeric strings, come out as float.
        /// </summary>
        private static object ScaledValue(object raw, double scale, double scaleOffset, VarEnum vt)
        {
            // When the scale is exactly 1 and the offset 0, the raw value is returned untouched,
            // so strings and booleans keep their type.
            if (scale == 1.0 && scaleOffset == 0.0) return raw;
            try
            {
                double dv = Convert.ToDouble(raw) * scale + scaleOffset;
                switch (vt)
                {
                    case VarEnum.VT_I2: return (short)dv;
                    case VarEnum.VT_I4: return (int)dv;
                    case VarEnum.VT_UI2: return (ushort)dv;
                    case VarEnum.VT_R8: return dv;
                    default: return (float)dv;
                }
            }
            catch
            {
                // A value that cannot be converted to double, such as non-numeric text, is
                // returned unscaled.
                return raw;
            }
        }
    }
}
