/*
 * Builds the service's drivers from the configuration database and the current license, sorts them
 * into input, processing and output lists, and runs their lifecycle. Start opens the database and
 * hands the licensed configurations to StartWithConfigs, which creates the drivers and starts them
 * output first, then input, then processing; Stop runs in the reverse direction. A 30-second timer
 * watches the demo runtime and, once it expires, stops the input drivers and blocks them from
 * being restarted. Tag writes from REST or from the address space are sent to whichever input
 * driver owns the tag, and the reload methods rebuild Modbus, S7, gateway and bridge configuration
 * without restarting the service.
 */
using System.Runtime.InteropServices;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers.Core;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Input;
using DormeLor.Drivers.Output;
using DormeLor.Drivers.Processing;
using DormeLor.Platform;

namespace DormeLor.Drivers
{
    /// <summary>
    /// DriverManager - creates, starts and stops all drivers of the service.
    ///
    /// This manager coordinates lifecycle, ordered operation, and signaling for all the drivers in:
    /// - Input drivers (Modbus TCP, Siemens S7, data gateways HTTP/MQTT)
    /// - Output drivers (OPC UA server, OPC DA wrapper, archive, notifications, time sync)
    /// - Processing drivers (alarms, signals, trends, bridges, calculations)
    /// </summary>
    public class DriverManager : IDisposable
    {
        /// <summary>
        /// Null until Start opens a database or SetDatabase supplies one. Most consumers check for
        /// null and fall back: gateways get no connections, the S7 driver is skipped, OPC UA counts
        /// as enabled and OPC DA as disabled. Drivers receive the lambda () =&gt; _db rather than
        /// the value, so they read the field at call time and see a database set later, or null
        /// after Dispose.
        /// </summary>
        private ConfigDatabase? _db;
        /// <summary>
        /// Each driver sits in exactly one of these three lists, and the list decides its place in
        /// the start and stop order. _inputDrivers is also the lock object used by GetGatewayDriver
        /// and by the runtime add in ReloadGatewayDriver.
        /// </summary>
        private readonly List<IDriver> _inputDrivers = new List<IDriver>();
        private readonly List<IDriver> _processingDrivers = new List<IDriver>();
        private readonly List<IDriver> _outputDrivers = new List<IDriver>();
        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Passed only to OpcDaServerDriver; it may be null when no OPC DA server object is shared.
        /// </summary>
        private readonly MyOpcDaServer? _sharedServer;

        /// <summary>
        /// Enables simulation in the ModbusTcpDriver.
        /// </summary>
        public static bool UseSimulation = false;

        // Lock objekty pro thread-safe operace
        private readonly object _learnLock = new object();
        /// <summary>
        /// Makes the background writes queued by DeviceWriteAsync run one at a time. It does not
        /// make them run in the order they were queued; they run in whatever order their tasks
        /// acquire the lock.
        /// </summary>
        private readonly object _deviceWriteLock = new object();

        // Licence: kontrola uplynutí demo času běhu
        private System.Threading.Timer? _licenseTimer;
        /// <summary>
        /// Set on the timer thread and read from REST and caller threads, hence volatile. Nothing
        /// in this class clears it again, so once the demo time has expired only a new instance,
        /// meaning a service restart, can start input drivers again.
        /// </summary>
        private volatile bool _demoStopped;
        /// <summary>
        /// Read and written only inside _learnLock. Once set it is never cleared, so the tag-limit
        /// message is logged once per instance even if the limit is reached again later.
        /// </summary>
        private bool _learnLimitLogged;

        /// <summary>
        /// The hook is registered before any driver exists. Until input drivers are created,
        /// OwnsTag returns false, so every hook call answers "__not_owned__" and nothing is written
        /// to a device.
        /// </summary>
        public DriverManager(AddressSpace addressSpace, MyOpcDaServer? sharedServer = null)
        {
            _addressSpace = addressSpace;
            _sharedServer = sharedServer;

            // HMI zápis adresovaný přímo driveru; zápis do zařízení běží asynchronně,
            // aby volající neblokoval.
            if (_addressSpace != null) _addressSpace.DeviceWriteHook = DeviceWriteAsync;
        }

        /// <summary>
        /// Spusti všechny drivery načtené z databáze.
        /// </summary>
        public void Start()
        {
            // Start always assigns a new ConfigDatabase here, replacing any database given earlier
            // through SetDatabase.
            string dbPath = AppPaths.ConfigDb;
            _db = new ConfigDatabase(dbPath);
            _db.Open();

            // Načtou se jen licencované drivery – typy, na které licence nemá, se nenačtou vůbec.
            var configs = _db.LoadLicensedDrivers();
            // Only drivers that passed the license filter reach creation. Licensing is still
            // checked again per feature inside the Create methods.
            StartWithConfigs(configs);
        }

        /// <summary>
        /// Spustí drivery s poskytnutými konfiguracemi (pro REST API).
        /// </summary>
        public void StartWithConfigs(List<DriverConfig> configs)
        {
            // Creation order fixes the order within each list, which is also the start order
            // inside each category. When StartWithConfigs is called directly with no database set,
            // the S7 driver is not created and gateway drivers get empty connection lists.
            CreateInputDrivers(configs);
            CreateOutputDrivers();
            CreateProcessingDrivers();
            StartDriversByCategory();

            // The first check runs 30 s after start and then every 30 s on a thread-pool thread.
            // Exceptions are logged inside the callback so that one failed check does not end the
            // periodic checking.
            _licenseTimer = new System.Threading.Timer(_ =>
            {
                try { CheckDemoRuntime(); }
                catch (Exception ex) { MyOpcDaServer.Log($"[License] Kontrola demo režimu: {ex.Message}"); }
            }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        // ==================================================================
        // LICENCOVÁNÍ
        // ==================================================================

        /// <summary>
        /// True, pokud licence povoluje danou funkci (LicenseFeatures). Pokud ne, zaloguje to a driver
        /// se nestartuje.
        /// </summary>
        private static bool Licensed(string feature, string what)
        {
            // Every refused call writes its own log line. A feature checked for several drivers
            // can therefore log several times.
            if (LicenseService.Current.IsFeatureAllowed(feature)) return true;
            MyOpcDaServer.Log($"[License] {what} se nespustí – funkce {feature} ({LicenseFeatures.DisplayName(feature)}) není v licenci.");
            return false;
        }

        /// <summary>
        /// Na demo instalaci hlídá povolený čas běhu. Po uplynutí se zastaví vstupní drivery
        /// a DB tagy se označí jako Bad – server zůstává živý; další start služby dá další demo běh.
        /// </summary>
        private void CheckDemoRuntime()
        {
            // The early return makes the check run its shutdown only once: after the first expiry
            // every later tick returns at once. Only input drivers are stopped; output and
            // processing drivers keep running, so clients stay connected and can see the Bad
            // quality.
            if (_demoStopped || !LicenseService.Current.IsRuntimeExpired) return;
            _demoStopped = true;
            MyOpcDaServer.Log($"[License] ■ Demo režim: povolený čas běhu ({LicenseService.DemoRuntime.TotalHours} h) vypršel – zastavuji vstupní drivery. Pro trvalý provoz nainstalujte licenci ({"https://licensing.example/licence"}). Restart služby spustí další demo běh.");
            // A copy of the list is iterated, and each Stop has its own try, so one driver that
            // throws does not stop the rest from being stopped.
            foreach (var drv in _inputDrivers.ToList())
            {
                try { drv.Stop(); } catch (Exception ex) { MyOpcDaServer.Log($"[License] Stop {drv.Name}: {ex.Message}"); }
            }
            _addressSpace?.MarkAllDbTagsBad(); // klienti vidí konec běhu na SCADA tazích (DB tag Bad)
        }

        private void CreateInputDrivers(List<DriverConfig> configs)
        {
            // All Modbus configurations are merged into a single ModbusTcpDriver with one
            // connection per configuration. Without the MODBUS feature the list is cleared and the
            // condition below is false, so no driver is created. With the feature but no
            // configurations, an empty driver is still created so that ReloadModbusDriver has
            // something to fill later.
            var modbusConfigs = configs.Where(c => c.Type == DriverType.ModbusTcp.ToString()).ToList();
            if (!LicenseService.Current.IsFeatureAllowed("MODBUS"))
                modbusConfigs.Clear(); // bez licencované feature ModbusTcpDriver se vůbec nenastartuje
            if (modbusConfigs.Count > 0 || LicenseService.Current.IsFeatureAllowed("MODBUS"))
            {
                var connections = new List<ModbusConnection>();
                foreach (var cfg in modbusConfigs)
                    connections.Add(BuildModbusConnection(cfg));
                // The driver polls at the shortest configured interval. For example,
                // configurations with 500 and 2000 ms give 500. The raw values are compared here,
                // whereas BuildModbusConnection turns a per-connection value of zero or less into
                // 1000.
                int pollInterval = modbusConfigs.Count > 0 ?
                    modbusConfigs.Min(c => c.PollInterval) : 1000;
                var modbusDriver = new ModbusTcpDriver(connections, pollInterval, _addressSpace, UseSimulation);
                _inputDrivers.Add(modbusDriver);
            }

            // Konfigurovaná data-gateway připojení (Http klient/server, Mqtt) – přenosové
            // implementace jsou součástí služby.
            foreach (string gwType in GatewayStore.Types)
            {
                // Returns null for types that are not licensed or not recognised, and those are
                // simply not added.
                var gwDriver = CreateGatewayDriver(gwType);
                if (gwDriver != null) _inputDrivers.Add(gwDriver);
            }

            // Konfigurace Siemens – spojení a tagy z databáze
            if (_db != null && Licensed("S7", "Driver Siemens S7"))
            {
                var siemensConnections = BuildSiemensConnections();
                var siemensDriver = new SiemensTcpDriver(siemensConnections, _addressSpace);
                _inputDrivers.Add(siemensDriver);
            }
        }

        /// <summary>
        /// Order inside the output list: OPC UA, OPC DA, archive, notifications, time sync. Archive
        /// and notifications each depend on their own license feature. Time sync is added with no
        /// license check.
        /// </summary>
        private void CreateOutputDrivers()
        {
            // OPC UA server – port ze systémového nastavení opcua.port.
            bool uaEnabled = (_db == null || _db.IsDriverActive("OpcUa"))
                             && Licensed("OPCUA", "OPC UA server");
            // OPC DA needs a database row that marks it active. As with OPC UA, the license is
            // checked and logged only after that.
            bool opcDaEnabled = _db != null && _db.IsDriverActive(DriverType.OpcDaWrapper.ToString())
                                && Licensed("OPCDA", "OPC DA server");

            if (uaEnabled)
            {
                int uaPort = 4840;
                // A failed parse leaves uaPort at 0, and the next line maps 0 or a negative value
                // to 4840. For example "abc" gives 4840, "-1" gives 4840 and "4841" gives 4841.
                if (_db != null) int.TryParse(_db.GetSystemSetting("opcua.port", "4840"), out uaPort);
                if (uaPort <= 0) uaPort = 4840;
                _outputDrivers.Add(new OpcUaServerDriver(_addressSpace, uaPort));
            }
            else
                MyOpcDaServer.Log("[DriverManager] OPC UA server je vypnutý (Drivers.active=0).");

            if (opcDaEnabled)
            {
                // The driver is skipped with a log line in a 64-bit process, so DA support depends
                // on the process bitness and not only on the configuration.
                if (Environment.Is64BitProcess)
                    MyOpcDaServer.Log("[DriverManager] OPC DA wrapper je aktivní, ale proces je 64-bit – klasické OPC DA vyžaduje 32-bit build. Přeskočeno.");
                else
                    _outputDrivers.Add(new OpcDaServerDriver(_addressSpace, _sharedServer));
            }

            // Archivace (historizace DB tagů) – výstupní třída: zastavuje se až po vstupních
            // driverech, takže archivuje i poslední hodnoty při vypnutí
            if (Licensed("HISTORIAN", "Archivace (Historian)"))
                _outputDrivers.Add(new ArchiveDriver(_addressSpace, () => _db));

            // Notifikace SMS (stav brány)
            if (Licensed("SMS", "Notifikace SMS (stav brány)"))
                _outputDrivers.Add(new NotificationDriver(_addressSpace, () => _db));

            // Synchronizace času
            _outputDrivers.Add(new TimeSyncDriver(_addressSpace, () => _db));
        }

        /// <summary>
        /// Order inside the processing list: alarm (only with ALARMS), signal, trend, bridge,
        /// calculation. The bridge receives a rule loader that returns an empty list when there is
        /// no database, OwnsTag to decide which tags belong to a device, and DeviceWriteAsync to
        /// send bridged values to that device.
        /// </summary>
        private void CreateProcessingDrivers()
        {
            // Alarmy – registrují se před SignalDriverem, který je přes GetAlarmDriver používá
            if (Licensed("ALARMS", "Alarmy"))
                _processingDrivers.Add(new AlarmDriver(_addressSpace, () => _db));

            // The alarm driver is passed as a lambda that is looked up each time it is called.
            // Without the ALARMS license it returns null, and SignalDriver has to cope with that.
            _processingDrivers.Add(new SignalDriver(
                _addressSpace,
                () => _db,
                () => GetAlarmDriver()));

            // Trendy
            _processingDrivers.Add(new TrendDriver(_addressSpace));

            // Bridges – mostík mezi tagy. DeviceWrite (zápis do zařízení) jde přímo na driver,
            // který tag vlastní.
            _processingDrivers.Add(new BridgeDriver(
                _addressSpace,
                () => _db != null ? GatewayStore.LoadBridges(_db, true) : new List<BridgeRule>(),
                OwnsTag,
                DeviceWriteAsync));

            // Calculation – poslední v processing skupině.
            _processingDrivers.Add(new CalculationDriver(_addressSpace));
        }

        /// <summary>
        /// Spustí drivery v pořadí Output → Input → Processing.
        /// </summary>
        private void StartDriversByCategory()
        {
            // Nejdřív Output – OPC servery musí být připraveny před tím, než Input začnou zapisovat data do nich
            foreach (var driver in _outputDrivers)
            {
                // Start is synchronous and blocks the caller, with a 200 ms pause after each
                // driver. For example, 4 output, 3 input and 5 processing drivers make 12 drivers
                // and at least 2.4 s of pauses.
                driver.Start();
                Thread.Sleep(200);
            }

            // Pak Input – Modbus, Gateway i Siemens připojení
            foreach (var driver in _inputDrivers)
            {
                // By this point the output servers are already running, so the first values read
                // by the input drivers have somewhere to go.
                driver.Start();
                Thread.Sleep(200);
            }

            // A až nakonec Processing – alarmy/trendy/bridge vycházejí z naplněné paměti
            foreach (var driver in _processingDrivers)
            {
                // Processing starts last so that alarms, trends, bridges and calculations see an
                // address space that the input drivers have already begun to fill.
                driver.Start();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Writes one console line per driver, with the name padded to 32 characters. Modbus,
        /// gateway and S7 drivers add connection and tag counts; any other driver prints only its
        /// name.
        /// </summary>
        private void PrintDriverLine(string category, IDriver d)
        {
            if (d is ModbusTcpDriver m)
                Console.WriteLine($"  [{category}]  {d.Name,-32}  conn={m.ConnectionCount}  tags={m.TagCount}  simul={m.SimulTagCount}");
            else if (d is GatewayDriverBase g)
                Console.WriteLine($"  [{category}]  {d.Name,-32}  conn={g.ConnectionCount}  tags={g.TagCount}");
            else if (d is SiemensTcpDriver s)
                Console.WriteLine($"  [{category}]  {d.Name,-32}  conn={s.ConnectionCount}  tags={s.TagCount}");
            else
                Console.WriteLine($"  [{category}]  {d.Name}");
        }


        /// <summary>
        /// Reload Modbus driveru bez restartu služby.
        /// Načte nově konfigurace z databáze a znovu sestaví spojení i s tagy.
        /// </summary>
        public void ReloadModbusDriver()
        {
            // The reload needs a database. It does not open one itself.
            if (_db == null)
            {
                ConsoleLogger.Warn("[DriverManager] ReloadModbusDriver: Database not initialized");
                return;
            }

            ConsoleLogger.Info("[DriverManager] Reloading Modbus driver from database...");

            try
            {
                // Najdi existující ModbusTcpDriver
                var modbusDriver = _inputDrivers.OfType<ModbusTcpDriver>().FirstOrDefault();
                // A reload never creates a Modbus driver; it only refills the one made at start.
                // If MODBUS was not licensed then, there is nothing to reload.
                if (modbusDriver == null)
                {
                    ConsoleLogger.Warn("[DriverManager] No ModbusTcpDriver found to reload");
                    return;
                }

                // Načti konfigurace z databáze (jen licencovaná spojení/typy)
                var configs = _db.LoadLicensedDrivers().Where(c => c.Type == DriverType.ModbusTcp.ToString()).ToList();

                // An empty result still goes through ReloadConnections with an empty list, which
                // leaves the driver running with no connections rather than keeping the old ones.
                if (configs.Count == 0)
                {
                    ConsoleLogger.Info("[DriverManager] No Modbus configurations in database - clearing driver");
                    modbusDriver.ReloadConnections(new List<ModbusConnection>());
                    return;
                }

                // Sestav nové připojení
                var connections = new List<ModbusConnection>();
                foreach (var cfg in configs)
                {
                    var conn = BuildModbusConnection(cfg);
                    connections.Add(conn);
                }

                // Reload bez restartu služby
                modbusDriver.ReloadConnections(connections);

                // The tag total adds up the Tags list of every rebuilt connection.
                ConsoleLogger.Ok($"[DriverManager] Modbus driver reloaded: {connections.Count} connections, {connections.Sum(c => c.Tags.Count)} tags total");
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[DriverManager] ReloadModbusDriver failed", ex);
            }
        }

        /// <summary>
        /// Used only by ReloadSiemensDriver.
        /// </summary>
        private readonly object _siemensReloadLock = new object();

        /// <summary>
        /// Reload Siemens driveru bez restartu služby.
        /// Načte nově konfigurace z databáze a znovu sestaví spojení i s tagy.
        /// </summary>
        public void ReloadSiemensDriver()
        {
            if (_db == null) { ConsoleLogger.Warn("[DriverManager] ReloadSiemensDriver: Database not initialized"); return; }
            ConsoleLogger.Info("[DriverManager] Reloading Siemens driver from database...");

            try
            {
                // Najdi existující SiemensTcpDriver
                var siemensDriver = _inputDrivers.OfType<SiemensTcpDriver>().FirstOrDefault();
                // As with Modbus, a reload only refills an S7 driver that was created at start.
                if (siemensDriver == null)
                {
                    ConsoleLogger.Warn("[DriverManager] No SiemensTcpDriver found to reload");
                    return;
                }

                // Načti spojení a tagy z databáze a reload bez restartu služby. REST calls reload
                // on background threads; one at a time, so an older read can't replace a newer one.
                List<SiemensConnection> newConnections;
                // The database read and the apply are under the same lock. A reload that read the
                // database earlier therefore cannot apply its result after a later reload has
                // applied a newer one.
                lock (_siemensReloadLock)
                {
                    newConnections = BuildSiemensConnections();
                    siemensDriver.ReloadConnections(newConnections);
                }

                ConsoleLogger.Ok($"[DriverManager] Siemens driver reloaded: {newConnections.Count} connections, {newConnections.Sum(c => c.Tags.Count)} tags total");
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[DriverManager] ReloadSiemensDriver failed", ex);
            }
        }

        /// <summary>
        /// Maps one DriverConfig row to one Modbus connection. A poll interval of zero or less
        /// becomes 1000 ms, transport settings are parsed from ConnectionString, and every
        /// TagConfig goes through BuildTagEntry.
        /// </summary>
        private ModbusConnection BuildModbusConnection(DriverConfig cfg)
        {
            var conn = new ModbusConnection
            {
                Host = cfg.Host,
                Port = cfg.Port,
                SlaveId = cfg.SlaveId,
                PollIntervalMs = cfg.PollInterval > 0 ? cfg.PollInterval : 1000,
                TimeoutMs = cfg.TimeoutMs,
                Settings = ModbusTransportSettings.Parse(cfg.ConnectionString),
                Tags = new List<ModbusTagEntry>()
            };

            foreach (var tag in cfg.Tags)
            {
                conn.Tags.Add(BuildTagEntry(tag));
            }

            return conn;
        }

        /// <summary>
        /// Reads connection and tag rows as key/value dictionaries. Any exception is logged, and
        /// the method then returns the connections it had built before the failure, so a bad row
        /// can cut the list short without failing the reload.
        /// </summary>
        private List<SiemensConnection> BuildSiemensConnections()
        {
            var connections = new List<SiemensConnection>();

            try
            {
                var siemensConns = ConfigDatabaseExtensions.GetSiemensConnections(_db);
                if (siemensConns == null || siemensConns.Count == 0)
                    return connections;

                var allTags = ConfigDatabaseExtensions.GetSiemensTags(_db);
                // Tags are grouped by connectionId, and a missing key counts as 0. Tags whose id
                // matches no active connection are never attached to anything.
                var tagsByConnection = new Dictionary<int, List<Dictionary<string, object?>>>();
                if (allTags != null)
                {
                    foreach (var tag in allTags)
                    {
                        int connId = tag.ContainsKey("connectionId") ? Convert.ToInt32(tag["connectionId"]) : 0;
                        if (!tagsByConnection.ContainsKey(connId))
                            tagsByConnection[connId] = new List<Dictionary<string, object?>>();
                        tagsByConnection[connId].Add(tag);
                    }
                }

                foreach (var row in siemensConns)
                {
                    // Convert.ToBoolean accepts bool values, numbers (non-zero is true) and the
                    // strings "True" and "False". Any other string, such as "1", throws and is
                    // treated as inactive. Inactive rows produce no connection at all.
                    bool active = false;
                    var activeObj = row.ContainsKey("active") ? row["active"] : null;
                    try { active = activeObj != null && Convert.ToBoolean(activeObj); }
                    catch { active = false; }

                    if (active)
                    {
                        // A missing key gives the default, for example port 102. A key that is
                        // present with a null value gives 0, because Convert.ToInt32 of null
                        // returns 0.
                        int connId = row.ContainsKey("id") ? Convert.ToInt32(row["id"]) : 0;
                        string host = row.ContainsKey("host") ? row["host"]?.ToString() ?? "" : "";
                        int port = row.ContainsKey("port") ? Convert.ToInt32(row["port"]) : 102;
                        int rack = row.ContainsKey("rack") ? Convert.ToInt32(row["rack"]) : 0;
                        int slot = row.ContainsKey("slot") ? Convert.ToInt32(row["slot"]) : 0;
                        string? instanceName = row.ContainsKey("instanceName") ? row["instanceName"]?.ToString() ?? "" : "";
                        string plcType = row.ContainsKey("plcType") ? row["plcType"]?.ToString() ?? "" : "";
                        // The same null-to-0 rule applies here. A resulting 0 or negative poll
                        // interval is replaced by 1000 ms in the initializer below.
                        int pollInterval = row.ContainsKey("pollInterval") ? Convert.ToInt32(row["pollInterval"]) : 1000;

                        var conn = new SiemensConnection
                        {
                            Host = host,
                            Port = port,
                            Rack = rack,
                            Slot = slot,
                            CpuType = ParseCpuType(plcType),
                            PollIntervalMs = pollInterval > 0 ? pollInterval : 1000,
                            InstanceName = instanceName,
                            Tags = new List<SiemensTagEntry>()
                        };

                        // Only tags grouped under this connection's id are attached.
                        if (tagsByConnection.ContainsKey(connId))
                        {
                            foreach (var tag in tagsByConnection[connId])
                            {
                                // Defaults for missing or null values: area DB, data type VT_R4,
                                // tag poll 1000 ms, bitNumber -1 (no bit), stringLength 0, scale
                                // 1, scaleOffset 0, accessRights 1. Unlike the connection fields,
                                // these numeric fields check for null before converting.
                                string area = tag.ContainsKey("area") ? tag["area"]?.ToString() ?? "DB" : "DB";
                                string opcItemId = tag.ContainsKey("opcItemId") ? tag["opcItemId"]?.ToString() ?? "" : "";
                                int db = (tag.ContainsKey("db") && tag["db"] != null) ? Convert.ToInt32(tag["db"]) : 0;
                                int offset = (tag.ContainsKey("offset") && tag["offset"] != null) ? Convert.ToInt32(tag["offset"]) : 0;
                                string dataType = tag.ContainsKey("dataType") ? tag["dataType"]?.ToString() ?? "VT_R4" : "VT_R4";
                                int pollIntervalMs = (tag.ContainsKey("pollIntervalMs") && tag["pollIntervalMs"] != null) ? Convert.ToInt32(tag["pollIntervalMs"]) : 1000;
                                int bitNumber = (tag.ContainsKey("bitNumber") && tag["bitNumber"] != null) ? Convert.ToInt32(tag["bitNumber"]) : -1;
                                int stringLength = tag.ContainsKey("stringLength") && tag["stringLength"] != null ? Convert.ToInt32(tag["stringLength"]) : 0;
                                // isSimulated can be stored either as a bool or as a number, and
                                // only the number 1 counts as true. Any other number, or a missing
                                // value, gives false.
                                bool isSimulated = tag.ContainsKey("isSimulated") && tag["isSimulated"] is bool isSim ? isSim
                                    : (tag.ContainsKey("isSimulated") && tag["isSimulated"] != null) && Convert.ToInt32(tag["isSimulated"]) == 1;
                                double scale = (tag.ContainsKey("scale") && tag["scale"] != null) ? Convert.ToDouble(tag["scale"]) : 1;
                                double scaleOffset = (tag.ContainsKey("scaleOffset") && tag["scaleOffset"] != null) ? Convert.ToDouble(tag["scaleOffset"]) : 0;
                                string? initialValue = tag.ContainsKey("initialValue") ? tag["initialValue"]?.ToString() : null;
                                int accessRights = (tag.ContainsKey("accessRights") && tag["accessRights"] != null) ? Convert.ToInt32(tag["accessRights"]) : 1;

                                var tagEntry = new SiemensTagEntry
                                {
                                    OpcItemId = opcItemId,
                                    DbNumber = db,
                                    StartByte = offset,
                                    DataType = dataType,
                                    PollIntervalMs = pollIntervalMs,
                                    BitNumber = bitNumber,
                                    StringLength = stringLength,
                                    Area = ParseSiemensArea(area),
                                    IsSimulated = isSimulated,
                                    Scale = scale,
                                    ScaleOffset = scaleOffset,
                                    InitialValue = initialValue,
                                    AccessRights = accessRights
                                };
                                conn.Tags.Add(tagEntry);

                                // These are warnings only: a tag with no OpcItemId, or a DB-area
                                // tag at DB 0, is still added to the connection.
                                if (string.IsNullOrEmpty(opcItemId))
                                    ConsoleLogger.Warn($"[SiemensS7] Tag bez OpcItemId v connection {connId}");
                                else if (db == 0 && tagEntry.Area == SiemensArea.DB)
                                    ConsoleLogger.Warn($"[SiemensS7] Tag '{opcItemId}' má db=0 – zkontrolujte adresu v DB");
                            }
                        }
                        connections.Add(conn);
                        ConsoleLogger.Info($"[SiemensS7] Připojení: {conn.Name} ({conn.Tags.Count} tagů, CPU: {conn.CpuType})");
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn($"[SiemensS7] BuildSiemensConnections chyba: {ex.Message}");
            }

            return connections;
        }

        /// <summary>
        /// Parse danych area string jako enum
        /// </summary>
        private static SiemensArea ParseSiemensArea(string? area)
        {
            // Empty or null input means DB. Matching is done on the trimmed upper-case text, and
            // English names, German names and single area letters are accepted.
            if (string.IsNullOrEmpty(area)) return SiemensArea.DB;

            string upper = area.ToUpperInvariant().Trim();

            // Názvy oblastí (anglicky/německy) a samotná písmena oblastí
            switch (upper)
            {
                case "MEMORY":
                case "MERKER":
                case "M":
                    return SiemensArea.Memory;
                case "INPUT":
                case "E":
                case "I":
                    return SiemensArea.Input;
                case "OUTPUT":
                case "A":
                case "Q":
                    return SiemensArea.Output;
            }

            // Adresy s prefixem %I/%Q/%M nebo I/Q/M
            if (upper.StartsWith("%I") || (upper.StartsWith("I") && upper.Length > 1 &&
                (char.IsDigit(upper[1]) || upper[1] == 'W' || upper[1] == 'B' || upper[1] == 'X' || upper[1] == 'D')))
                return SiemensArea.Input;
            if (upper.StartsWith("%Q") || (upper.StartsWith("Q") && upper.Length > 1 &&
                (char.IsDigit(upper[1]) || upper[1] == 'W' || upper[1] == 'B' || upper[1] == 'X' || upper[1] == 'D')))
                return SiemensArea.Output;
            if (upper.StartsWith("%M") || (upper.StartsWith("M") && upper.Length > 1 &&
                (char.IsDigit(upper[1]) || upper[1] == 'W' || upper[1] == 'B' || upper[1] == 'X' || upper[1] == 'D')))
                return SiemensArea.Memory;

            // Anything unrecognised, including "DB10", is treated as a data block.
            return SiemensArea.DB;
        }

        /// <summary>
        /// Parse CPU type string jako S7.Net CpuType enum
        /// </summary>
        private static S7.Net.CpuType ParseCpuType(string? plcType)
        {
            // Empty or unknown types fall back to S71200.
            if (string.IsNullOrEmpty(plcType))
                return S7.Net.CpuType.S71200; // Default

            // Dashes and spaces are removed before matching, so "S7-1500" and "s7 1500" both
            // become "S71500". Any other character stays, so a name containing one is not matched
            // and gets the default.
            string normalized = plcType.ToUpperInvariant().Replace("-", "").Replace(" ", "");

            switch (normalized)
            {
                case "S71500":
                    return S7.Net.CpuType.S71500;
                case "S71200":
                    return S7.Net.CpuType.S71200;
                case "S7300":
                    return S7.Net.CpuType.S7300;
                case "S7400":
                    return S7.Net.CpuType.S7400;
                case "LOGO0BA8":
                    return S7.Net.CpuType.Logo0BA8;
                default:
                    return S7.Net.CpuType.S71200;
            }
        }

        /// <summary>
        /// Vytvoří data-gateway driver daného typu. Implementace jsou součástí služby
        /// (HttpClientDriver, HttpServerDriver, MqttDriver); připojení čte z GatewayStore.
        /// Null = gateway není v licenci nebo typ není známý.
        /// </summary>
        private GatewayDriverBase? CreateGatewayDriver(string type)
        {
            // Typ je pro danou licenci dostupný (stejné mapování jako u ostatních driverů).
            if (!LicenseService.Current.IsFeatureAllowed(LicenseFeatures.ForDriverType(type))) return null;

            var conns = new List<GatewayConnection>();
            if (_db != null)
            {
                // If loading fails, the driver is still created, with an empty connection list,
                // and the error is logged.
                try { conns = GatewayStore.LoadGatewayConnections(_db, type); }
                catch (Exception ex) { MyOpcDaServer.Log($"[DriverManager] {type}: načtení připojení – {ex.Message}"); }
            }
            // Every gateway driver receives this delegate, so auto-learned tags from all gateway
            // types go through LearnTag and share its lock and tag limit.
            GatewayTagLearner learner = (c, name, path, topic, dataType) => LearnTag(c, name, path, topic, dataType);

            // An unknown type returns null, but only after its connections have already been
            // loaded.
            return type switch
            {
                "Http" => new HttpClientDriver(conns, _addressSpace, learner),
                "HttpServer" => new HttpServerDriver(conns, _addressSpace, learner),
                "Mqtt" => new MqttDriver(conns, _addressSpace, learner),
                _ => null
            };
        }

        /// <summary>
        /// Maps the type strings "Http", "HttpServer" and "Mqtt" to their driver classes and
        /// returns the first match, or null.
        /// </summary>
        public GatewayDriverBase? GetGatewayDriver(string type)
        {
            lock (_inputDrivers)
                return _inputDrivers.OfType<GatewayDriverBase>().FirstOrDefault(d =>
                    (type == "Http" && d is HttpClientDriver) ||
                    (type == "HttpServer" && d is HttpServerDriver) ||
                    (type == "Mqtt" && d is MqttDriver));
        }

        /// <summary>
        /// Mostík (BridgeDriver) nebo null, pokud neběží. Používá se k reloadu bez restartu služby.
        /// </summary>
        public BridgeDriver? GetBridgeDriver() => _processingDrivers.OfType<BridgeDriver>().FirstOrDefault();

        /// <summary>
        /// Znovu načte gateway driver daného typu z databáze.
        /// Když driver neběží (typ nebyl v licenci při startu), ale je v licenci teď, doplní ho
        /// za běhu a spustí.
        /// </summary>
        public void ReloadGatewayDriver(string type)
        {
            // With no database, a reload does nothing.
            if (_db == null) return;
            try
            {
                var driver = GetGatewayDriver(type);
                if (driver == null)
                {
                    // CreateGatewayDriver checks the license again here, so a type licensed after
                    // start can be added while the service runs.
                    driver = CreateGatewayDriver(type);
                    if (driver == null) return;
                    // The driver is added even when it is not started, so it appears in the status
                    // lists.
                    lock (_inputDrivers) _inputDrivers.Add(driver);
                    if (!_demoStopped) driver.Start(); // demo limit vypršel → driver zůstane stopnutý
                    return;
                }
                // An existing driver gets a fresh connection list from the database. It is not
                // replaced or restarted here.
                driver.Reload(GatewayStore.LoadGatewayConnections(_db, type));
            }
            catch (Exception ex) { ConsoleLogger.Exception($"[DriverManager] Reload {type}", ex); }
        }

        /// <summary>Reload mostíku bez restartu služby.</summary>
        public void ReloadBridges()
        {
            // If no bridge driver exists, nothing happens.
            try { GetBridgeDriver()?.Reload(); }
            catch (Exception ex) { ConsoleLogger.Exception("[DriverManager] ReloadBridges", ex); }
        }

        /// <summary>
        /// Automatické učení tagu: vytvoří nový tag v konfiguraci pod daným připojením a vrátí ho.
        /// Null při dosažení licencovaného počtu tagů nebo při chybě.
        /// </summary>
        private GatewayTag? LearnTag(GatewayConnection conn, string name, string path, string? topic, string dataType)
        {
            // Runs on whichever gateway thread received the data. It returns null, meaning the tag
            // is not created, when there is no database, when the tag limit is reached, when
            // saving fails, or on any exception.
            if (_db == null) return null;
            lock (_learnLock) // více vláken může učit tagy současně
            {
                try
                {
                    // TagLimit v licenci (0 = bez omezení)
                    int maxTags = LicenseService.Current.TagLimit;
                    // A TagLimit of 0 means no limit. For example, a limit of 500 with 500 active
                    // tags returns null and logs the message only the first time.
                    if (maxTags > 0 && GatewayStore.CountActiveTags(_db) >= maxTags)
                    {
                        if (!_learnLimitLogged)
                        {
                            _learnLimitLogged = true;
                            MyOpcDaServer.Log($"[License] Automatické tagy: dosažen licencovaný počet tagů ({maxTags}).");
                        }
                        return null;
                    }
                    var tag = new GatewayTag
                    {
                        ConnectionId = conn.Id,
                        Name = name,
                        Path = path,
                        Topic = topic,
                        Type = ValueConverter.ParseType(dataType),
                        AutoCreated = true
                    };
                    // A negative id from the save means failure, with the reason in saveErr. On
                    // success, the GatewayTag object that was passed to the save is returned.
                    int tagId = GatewayStore.SaveGatewayTag(_db, tag, "Automaticky z přijatých dat", out string? saveErr);
                    if (tagId < 0) { MyOpcDaServer.Log($"[{conn.Type}] Automatický tag {name}: {saveErr}"); return null; }
                    return tag;
                }
                catch (Exception ex)
                {
                    MyOpcDaServer.Log($"[{conn.Type}] Automatický tag {name}: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// The timer is disposed first, so a demo check can no longer run in the middle of
        /// shutdown. Then processing, input and output are stopped in that order.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine("════════════════════════════════════════════════════════════════");
            Console.WriteLine("  STOPPING DRIVERS");
            Console.WriteLine("════════════════════════════════════════════════════════════════");

            _licenseTimer?.Dispose();
            _licenseTimer = null;

            // Processing + Input první, Output až poslední
            foreach (var drv in _processingDrivers) drv.Stop();
            foreach (var drv in _inputDrivers) drv.Stop();
            foreach (var drv in _outputDrivers) drv.Stop();
        }

        /// <summary>
        /// Stop runs first, then every driver is disposed and the lists and the database are
        /// released. A second call finds empty lists and a null database. After this, any () =&gt;
        /// _db lambda still held by a driver returns null.
        /// </summary>
        public void Dispose()
        {
            Stop();
            foreach (var d in _inputDrivers) d.Dispose();
            foreach (var d in _processingDrivers) d.Dispose();
            foreach (var d in _outputDrivers) d.Dispose();
            _inputDrivers.Clear();
            _processingDrivers.Clear();
            _outputDrivers.Clear();
            _db?.Dispose();
            _db = null;
        }

        /// <summary>
        /// Returns a new list, ordered input, processing, output. Changing it does not change the
        /// manager's lists.
        /// </summary>
        public List<IDriver> GetAllDrivers()
        {
            var all = new List<IDriver>();
            all.AddRange(_inputDrivers);
            all.AddRange(_processingDrivers);
            all.AddRange(_outputDrivers);
            return all;
        }

        /// <summary>Najde alarm driver (nebo null, pokud není nastartován – bez licence ALARMS).</summary>
        public AlarmDriver? GetAlarmDriver()
        {
            return _processingDrivers.OfType<AlarmDriver>().FirstOrDefault();
        }

        /// <summary>Najde signal driver.</summary>
        public SignalDriver? GetSignalDriver()
        {
            return _processingDrivers.OfType<SignalDriver>().FirstOrDefault();
        }

        /// <summary>Najde archivační driver (nebo null).</summary>
        public ArchiveDriver? GetArchiveDriver()
        {
            return _outputDrivers.OfType<ArchiveDriver>().FirstOrDefault();
        }

        /// <summary>Najde TimeSync driver (nebo null).</summary>
        public TimeSyncDriver? GetTimeSyncDriver()
        {
            return _outputDrivers.OfType<TimeSyncDriver>().FirstOrDefault();
        }

        /// <summary>Najde notifikační driver (nebo null).</summary>
        public NotificationDriver? GetNotificationDriver()
        {
            return _outputDrivers.OfType<NotificationDriver>().FirstOrDefault();
        }

        /// <summary>
        /// Returns the first driver with that name in GetAllDrivers order, so if names repeat, an
        /// input driver wins over the others.
        /// </summary>
        public IDriver? FindDriver(string name)
        {
            return GetAllDrivers().FirstOrDefault(d => d.Name == name);
        }

        /// <summary>
        /// Returns false only when no driver has that name. Pausing itself is up to the driver.
        /// </summary>
        public bool PauseDriver(string driverName)
        {
            var driver = FindDriver(driverName);
            if (driver != null)
            {
                driver.Pause();
                return true;
            }
            return false;
        }

        /// <summary>
        /// After demo expiry only input drivers are refused; processing and output drivers can
        /// still be resumed.
        /// </summary>
        public bool ResumeDriver(string driverName)
        {
            var driver = FindDriver(driverName);
            if (driver != null && _demoStopped && _inputDrivers.Contains(driver))
                return false; // demo režim: po vypršení času běhu jde vstup spustit až po restartu služby
            if (driver != null)
            {
                driver.Resume();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stopping is allowed even in demo mode; the demo limit only blocks restarting input
        /// drivers.
        /// </summary>
        public bool StopDriver(string driverName)
        {
            var driver = FindDriver(driverName);
            if (driver != null)
            {
                driver.Stop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Apart from the demo block, only a driver whose state is Stopped is started. A paused or
        /// running driver returns false.
        /// </summary>
        public bool StartDriver(string driverName)
        {
            var driver = FindDriver(driverName);
            if (driver != null && _demoStopped && _inputDrivers.Contains(driver))
            {
                MyOpcDaServer.Log($"[License] Demo čas běhu vypršel – driver {driverName} nelze spustit bez restartu služby.");
                return false;
            }
            if (driver != null && driver.State == DriverState.Stopped)
            {
                driver.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove tag from all drivers when deleted from configuration.
        /// </summary>
        public void RemoveTagFromDrivers(string opcItemId)
        {

            // Every input driver is asked to remove the tag, not only the one that owns it. The
            // address-space entry is removed afterwards.
            foreach (var driver in _inputDrivers)
            {
                if (driver is SiemensTcpDriver s)
                    s.RemoveTag(opcItemId);
                else if (driver is ModbusTcpDriver m)
                    m.RemoveTag(opcItemId);
                else if (driver is GatewayDriverBase g)
                    g.RemoveTag(opcItemId);
            }

            // Remove tag from AddressSpace
            _addressSpace?.RemoveTag(opcItemId);
        }

        /// <summary>
        /// Counts tags of input drivers only. Processing and output drivers are not included.
        /// </summary>
        public int TotalTagCount
        {
            get
            {
                int count = 0;
                foreach (var driver in _inputDrivers)
                {
                    if (driver is SiemensTcpDriver sd)
                        count += sd.TagCount;
                    else if (driver is ModbusTcpDriver md)
                        count += md.TagCount;
                    else if (driver is GatewayDriverBase gd)
                        count += gd.TagCount;

                }
                return count;
            }
        }

        /// <summary>
        /// Zápis tagu z REST API.
        /// Signál s bází se zapisuje přes AddressSpace; jinak se hodnota převede na surovou
        /// a zapíše do zařízení přes driver, který tag vlastní.
        /// Vrací null při úspěchu, nebo chybovou zprávu.
        /// </summary>
        public string? WriteFromRest(string opcItemId, string value)
        {
            // The name may be an alias and is resolved first. A signal that has a base is written
            // through the address space, and only that path turns exceptions into an error
            // message. All other tags have the calibrated value converted to a raw device value
            // and are written to the device.
            if (_addressSpace != null)
            {
                opcItemId = _addressSpace.ResolveSignalName(opcItemId);
                if (_addressSpace.SignalBaseOf(opcItemId, out _) != null)
                {
                    try { _addressSpace.WriteValue(opcItemId, value, "REST"); return null; }
                    catch (Exception ex) { return ex.Message; }
                }
                value = _addressSpace.CalibratedToDevice(opcItemId, value); // kalibrovaná → surová hodnota
            }
            return WriteTagToDevice(opcItemId, value);
        }

        /// <summary>
        /// Zápis hodnoty do zařízení podle OpcItemId (vyhledá driver, který tag vlastní).
        /// Vrací null při úspěchu, nebo chybovou zprávu.
        /// </summary>
        public string? WriteTagToDevice(string opcItemId, string value)
        {
            // Each driver answers "__not_found__" when it does not know the tag, and then the
            // search moves on. The first other answer, which is null on success or an error text,
            // ends the search. A tag found in no driver gets the message below.
            foreach (var driver in _inputDrivers)
            {
                if (driver is SiemensTcpDriver sd)
                {
                    var r = sd.WriteTag(opcItemId, value);
                    if (r != "__not_found__") return r;
                }
                else if (driver is ModbusTcpDriver md)
                {
                    var r = md.WriteTag(opcItemId, value);
                    if (r != "__not_found__") return r;
                }
                else if (driver is GatewayDriverBase gd)
                {
                    var r = gd.WriteTag(opcItemId, value);
                    if (r != "__not_found__") return r;
                }
            }
            return $"Tag '{opcItemId}' nenalezen v žádném driveru";
        }

        /// <summary>True, když tag vlastní některý připojený driver (Siemens/Modbus/Gateway).</summary>
        public bool OwnsTag(string opcItemId)
        {
            // A tag counts as owned if any input driver reports HasTag, whatever type that driver
            // is.
            foreach (var driver in _inputDrivers)
            {
                if (driver is SiemensTcpDriver sd && sd.HasTag(opcItemId)) return true;
                if (driver is ModbusTcpDriver md && md.HasTag(opcItemId)) return true;
                if (driver is GatewayDriverBase gd && gd.HasTag(opcItemId)) return true;
            }
            return false;
        }

        /// <summary>
        /// Zápis do zařízení: vlastní-li tag některý driver, zapíše se asynchronně (pod _deviceWriteLock)
        /// a vrátí se null; chyba zápisu jde do logu. Nevlastní-li tag žádný driver → "__not_owned__".
        /// </summary>
        private string? DeviceWriteAsync(string opcItemId, object? val)
        {
            // Ownership is checked on the caller's thread. The write itself runs later on the
            // thread pool, so the caller never waits for the device.
            if (!OwnsTag(opcItemId)) return "__not_owned__";
            // Invariant culture keeps decimals as "1.5" whatever the system locale is. A null
            // value is sent as an empty string.
            string? sval = val == null ? "" : Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
            _ = Task.Run(() => { lock (_deviceWriteLock) { try { string? err = WriteTagToDevice(opcItemId, sval!); if (!string.IsNullOrEmpty(err) && err != "__not_owned__") MyOpcDaServer.Log($"[Driver] Async zápis '{opcItemId}' selhal: {err}"); } catch (Exception ex) { MyOpcDaServer.Log($"[Driver] Async zápis '{opcItemId}' výjimka: {ex.Message}"); } } });
            // Null here means only that the write was accepted. Device errors and exceptions from
            // the background write are logged and are never reported back to the caller.
            return null; // zápis přijat; reálný výsledek jde do logu
        }

        /// <summary>
        /// Celkový počet chyb čtení/zápisu napříč všemi drivery.
        /// </summary>
        public long GetTotalErrorCount()
        {
            // Each list is copied before summing. If the copy throws, that whole category is
            // skipped, and a driver whose ErrorCount throws adds nothing, so the total can be
            // lower than the real count but the call does not fail.
            long total = 0;
            foreach (var list in new[] { _inputDrivers, _processingDrivers, _outputDrivers })
            {
                IDriver[] snapshot;
                try { snapshot = list.ToArray(); } catch { continue; }
                foreach (var drv in snapshot)
                {
                    try { total += drv.ErrorCount; } catch { }
                }
            }
            return total;
        }

        /// <summary>
        /// Stav spojení input driverů indexovaný jen "host:port" (napříč všemi driver typy).
        /// </summary>
        public Dictionary<string, string> GetConnectionRuntimeStatuses()
        {
            // Keys are "host:port" across all input driver types. If two drivers report the same
            // key, the driver later in the input list overwrites the earlier entry.
            var map = new Dictionary<string, string>();
            foreach (var drv in _inputDrivers)
            {
                if (drv is ModbusTcpDriver m)
                {
                    foreach (var kv in m.GetConnectionStatuses()) map[kv.Key] = kv.Value;
                }
                else if (drv is SiemensTcpDriver s)
                {
                    foreach (var kv in s.GetConnectionStatuses()) map[kv.Key] = kv.Value;
                }
                else if (drv is GatewayDriverBase g)
                {
                    foreach (var kv in g.GetConnectionStatuses()) map[kv.Key] = kv.Value;
                }
            }
            return map;
        }

        /// <summary>
        /// True pokud Modbus driver hlásí spojení k danému host:port jako "running".
        /// </summary>
        public bool IsModbusHostConnected(string host, int port = 502)
        {
            // Only the first Modbus driver is asked. The status must be exactly "running"; any
            // other value or a missing key gives false.
            var modbus = _inputDrivers.OfType<ModbusTcpDriver>().FirstOrDefault();
            if (modbus == null) return false;
            var statuses = modbus.GetConnectionStatuses();
            string key = $"{host}:{port}";
            return statuses.ContainsKey(key) && statuses[key] == "running";
        }

        /// <summary>
        /// True pokud Siemens driver hlásí spojení k danému host:port jako "running".
        /// </summary>
        public bool IsSiemensHostConnected(string host, int port = 102)
        {
            // Same rule as the Modbus check, with the S7 default port 102.
            var siemens = _inputDrivers.OfType<SiemensTcpDriver>().FirstOrDefault();
            if (siemens == null) return false;
            var statuses = siemens.GetConnectionStatuses();
            string key = $"{host}:{port}";
            return statuses.ContainsKey(key) && statuses[key] == "running";
        }

        /// <summary>
        /// Vrátí seznam všech driverů a jejich stav (per-driver statistiky + per-connection info).
        /// </summary>
        public object GetDriversStatus()
        {
            // Builds one status item per driver for each category. If anything throws, it logs and
            // returns the same three keys with empty lists, so callers always get the same shape.
            try
            {
                var inputDrivers = new List<Dictionary<string, object?>>();
                foreach (var driver in _inputDrivers)
                {
                    inputDrivers.Add(CreateDriverStatusItem(driver));
                }

                var processingDrivers = new List<Dictionary<string, object?>>();
                foreach (var driver in _processingDrivers)
                {
                    processingDrivers.Add(CreateDriverStatusItem(driver));
                }

                var outputDrivers = new List<Dictionary<string, object?>>();
                foreach (var driver in _outputDrivers)
                {
                    outputDrivers.Add(CreateDriverStatusItem(driver));
                }

                return new Dictionary<string, object?>
                {
                    ["input"] = inputDrivers,
                    ["processing"] = processingDrivers,
                    ["output"] = outputDrivers
                };
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[DriverManager] GetDriversStatus", ex);
                return new Dictionary<string, object?>
                {
                    ["input"] = new List<Dictionary<string, object?>>(),
                    ["processing"] = new List<Dictionary<string, object?>>(),
                    ["output"] = new List<Dictionary<string, object?>>()
                };
            }
        }

        /// <summary>
        /// Only the types listed here fill connection and tag counters. Any other driver, including
        /// the S7, signal, OPC UA and time sync drivers, reports zeros for them while still giving
        /// its generic state, health and success and error counts.
        /// </summary>
        private Dictionary<string, object?> CreateDriverStatusItem(IDriver d)
        {
            int connCount = 0, okConnCount = 0, failConnCount = 0;
            int tagCount = 0, goodTagCount = 0, badTagCount = 0, simulatedTagCount = 0;

            // Kontrola a extrakce údajů pro různé typy driverů
            if (d is ModbusTcpDriver modbus)
            {
                connCount = modbus.ConnectionCount;
                okConnCount = modbus.LastCycleConnectedConnectionCount;
                failConnCount = modbus.LastCycleFailedConnectionCount;
                tagCount = modbus.TagCount;
                goodTagCount = modbus.LastCycleGoodTagCount;
                badTagCount = modbus.LastCycleBadTagCount;
                simulatedTagCount = modbus.SimulTagCount;
            }
            else if (d is GatewayDriverBase gateway)
            {
                connCount = gateway.ConnectionCount;
                okConnCount = gateway.OkConnectionCount;
                failConnCount = gateway.FailedConnectionCount;
                tagCount = gateway.TagCount;
                goodTagCount = gateway.GoodTagCount;
                // Gateways report only good tags, so bad is total minus good. For example 40 tags
                // with 35 good give 5 bad.
                badTagCount = tagCount - goodTagCount;
            }
            else if (d is BridgeDriver br)
            {
                // For the bridge, tagCount holds the number of rules, and the other counters stay
                // 0.
                tagCount = br.RuleCount; // u mostíku jsou pravidla
            }
            else if (d is AlarmDriver alarm)
            {
                connCount = alarm.ConnectionCount;
                okConnCount = alarm.LastCycleConnectedConnectionCount;
                failConnCount = alarm.LastCycleFailedConnectionCount;
                tagCount = alarm.TagCount;
                goodTagCount = alarm.LastCycleGoodTagCount;
                badTagCount = alarm.LastCycleBadTagCount;
            }
            else if (d is TrendDriver trend)
            {
                connCount = trend.ConnectionCount;
                okConnCount = trend.LastCycleConnectedConnectionCount;
                failConnCount = trend.LastCycleFailedConnectionCount;
                tagCount = trend.TagCount;
                goodTagCount = trend.LastCycleGoodTagCount;
                badTagCount = trend.LastCycleBadTagCount;
            }
            else if (d is CalculationDriver calc)
            {
                connCount = calc.ConnectionCount;
                okConnCount = calc.LastCycleConnectedConnectionCount;
                failConnCount = calc.LastCycleFailedConnectionCount;
                tagCount = calc.TagCount;
                goodTagCount = calc.LastCycleGoodTagCount;
                badTagCount = calc.LastCycleBadTagCount;
            }
            else if (d is ArchiveDriver arch)
            {
                connCount = arch.ConnectionCount;
                okConnCount = arch.LastCycleConnectedConnectionCount;
                failConnCount = arch.LastCycleFailedConnectionCount;
                tagCount = arch.TagCount;
                goodTagCount = arch.LastCycleGoodTagCount;
                badTagCount = arch.LastCycleBadTagCount;
            }
            else if (d is NotificationDriver notif)
            {
                connCount = notif.ConnectionCount;
                okConnCount = notif.LastCycleConnectedConnectionCount;
                failConnCount = notif.LastCycleFailedConnectionCount;
                tagCount = notif.TagCount;
                goodTagCount = notif.LastCycleGoodTagCount;
                badTagCount = notif.LastCycleBadTagCount;
            }
            else if (d is OpcDaServerDriver da)
            {
                connCount = da.ConnectionCount;
                okConnCount = da.LastCycleConnectedConnectionCount;
                failConnCount = da.LastCycleFailedConnectionCount;
                tagCount = da.TagCount;
                goodTagCount = da.LastCycleGoodTagCount;
                badTagCount = da.LastCycleBadTagCount;
            }

            // lastSuccess uses the round-trip "o" format, or is null when the driver has never
            // succeeded. simulTagCount is non-zero only for Modbus.
            return new Dictionary<string, object?>
            {
                ["name"] = d.Name ?? "",
                ["category"] = d.Category.ToString(),
                ["state"] = d.State.ToString(),
                ["healthy"] = d.IsHealthy,
                ["successCount"] = d.SuccessCount,
                ["errorCount"] = d.ErrorCount,
                ["lastSuccess"] = d.LastSuccessTime?.ToString("o"),
                ["connectionCount"] = connCount,
                ["okConnectionCount"] = okConnCount,
                ["failConnectionCount"] = failConnCount,
                ["tagCount"] = tagCount,
                ["goodTagCount"] = goodTagCount,
                ["badTagCount"] = badTagCount,
                ["simulTagCount"] = simulatedTagCount
            };
        }

        /// <summary>
        /// Nastaví ConfigDatabase, pokud ještě nebyla nastavená.
        /// </summary>
        public void SetDatabase(ConfigDatabase db)
        {
            // Only the first non-null database is kept. Start later replaces it in any case.
            if (_db == null && db != null) _db = db;
        }

        // ==================================================================
        // PŘEVODNÍ METODY – z databázových hodnot na OPC typy
        // ==================================================================

        /// <summary>Převede text na registrový typ (formát klienta)</summary>
        internal static ModbusRegisterType ParseRegisterType(string s)
        {
            // Akceptuje UI text (HoldingRegister (FC3)) – odřízne poznámky od závorky dál
            string norm = (s ?? "").ToUpperInvariant();
            // The text is upper-cased and cut at the first bracket, then spaces, underscores and
            // dashes are removed. For example "Discrete Inputs (FC2)" becomes "DISCRETEINPUTS" and
            // gives DiscreteInput, and "Input_Register" gives InputRegister.
            int bracket = norm.IndexOf('(');
            if (bracket >= 0) norm = norm.Substring(0, bracket);
            norm = norm.Replace(" ", "").Replace("_", "").Replace("-", "").Trim();
            switch (norm)
            {
                case "COIL": case "COILS": return ModbusRegisterType.Coil;
                case "DISCRETEINPUT": case "DISCRETEINPUTS": return ModbusRegisterType.DiscreteInput;
                case "INPUTREGISTER": case "INPUTREGISTERS": return ModbusRegisterType.InputRegister;
                // Empty, null and any unrecognised text, including holding-register names, give
                // HoldingRegister.
                default: return ModbusRegisterType.HoldingRegister;
            }
        }

        /// <summary>Převede text na OPC VARIANT typ</summary>
        private static VarEnum ParseVarEnum(string s)
        {
            // Matching is case-sensitive, so "float32" is not recognised. Anything unknown becomes
            // VT_R4.
            switch (s)
            {
                case "VT_BOOL": case "Bool": return VarEnum.VT_BOOL;
                case "VT_I2": case "Int16": return VarEnum.VT_I2;
                case "VT_UI2": case "UInt16": return VarEnum.VT_UI2;
                case "VT_I4": case "Int32": return VarEnum.VT_I4;
                case "VT_UI4": case "UInt32": return VarEnum.VT_UI4;
                case "VT_I8": case "Int64": return VarEnum.VT_I8;
                case "VT_UI8": case "UInt64": return VarEnum.VT_UI8;
                case "Float32": case "VT_R4": return VarEnum.VT_R4;
                case "Float64": case "VT_R8": return VarEnum.VT_R8;
                case "VT_BSTR": case "String": return VarEnum.VT_BSTR;
                default: return VarEnum.VT_R4;
            }
        }

        /// <summary>
        /// Určí počet 16-bitových registrů pro daný datový typ.
        /// Pro String použije typeSpecific jako délku (počet znaků).
        /// </summary>
        private static ushort GetRegisterCount(string dataType, string typeSpecific)
        {
            // Pro String použij typeSpecific jako délku
            if (dataType == "String" || dataType == "VT_BSTR")
            {
                // A string takes one register per character. For example "20" gives 20 registers.
                // Text that is not a number, or a length of 0 or less, gives 1.
                if (int.TryParse(typeSpecific, out int len) && len > 0)
                    return (ushort)len;  // 1 char = 1 register = 2 bytes
                return 1;
            }

            // Register counts follow the type width: 16-bit types and Bool take 1, 32-bit types 2,
            // 64-bit types 4. Unknown types take 1.
            switch (dataType)
            {
                case "Bool":
                case "Int16":
                case "VT_I2":
                case "UInt16":
                case "VT_UI2":
                case "VT_BOOL":
                    return 1;
                case "VT_I4":
                case "Int32":
                case "VT_R4":
                case "VT_UI4":
                case "UInt32":
                case "Float32":
                    return 2;
                case "VT_I8":
                case "VT_R8":
                case "Int64":
                case "VT_UI8":
                case "UInt64":
                case "Float64":
                    return 4;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Extrahuje byte order z type_specific.
        /// </summary>
        /// <returns>ByteOrder string (ABCD, CDAB, BADC, DCBA)</returns>
        private static string GetByteOrder(string typeSpecific)
        {
            // Only the four 4-letter orders are recognised. Anything else, such as a bit number or
            // a string length stored in type_specific, gives ABCD.
            if (string.IsNullOrEmpty(typeSpecific))
                return "ABCD";

            string upper = typeSpecific.ToUpperInvariant();

            // Pokud to už je byte order, vrať to
            if (upper == "ABCD" || upper == "CDAB" || upper == "BADC" || upper == "DCBA")
                return upper;

            return "ABCD"; // Fallback
        }

        /// <summary>
        /// Určí maximální délku řetězce z typeSpecific (pro String typ).
        /// Vrací celkový počet byte (2 × počet znaků).
        /// </summary>
        private static int GetStringLength(string dataType, string typeSpecific)
        {
            // Returns bytes, not characters: "10" gives 20. For other data types, or text that is
            // not a number, it returns 0.
            if (dataType != "String" && dataType != "VT_BSTR")
                return 0;

            if (int.TryParse(typeSpecific, out int len))
                return len * 2;  // 2 bytes per character

            return 0;
        }

        /// <summary>
        /// An explicit ByteOrder field wins over type_specific. For example, Float32 with
        /// type_specific "CDAB" and no ByteOrder gets CDAB, 2 registers and no bit. Bool with
        /// type_specific "3" gets bit 3 and ABCD, because "3" is not a byte order.
        /// </summary>
        private ModbusTagEntry BuildTagEntry(TagConfig tag)
        {
            // Zjistím byte order – z pole byte_order (pokud je vyplněné) nebo z type_specific
            string byteOrder = !string.IsNullOrEmpty(tag.ByteOrder) ? tag.ByteOrder : GetByteOrder(tag.TypeSpecific);

            // Pro Bool s bit_number v typeSpecific
            int bitNumber = -1;
            // Only Bool tags (case-insensitive) with a number from 0 to 15 get a bit index.
            // Anything else keeps -1.
            if (string.Equals(tag.DataType, "Bool", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(tag.TypeSpecific)
                && int.TryParse(tag.TypeSpecific, out int bitNum)
                && bitNum >= 0 && bitNum <= 15)
            {
                bitNumber = bitNum;
            }

            // A positive RegisterCount stored on the tag overrides the count derived from the data
            // type.
            return new ModbusTagEntry
            {
                SlaveId = tag.SlaveId,
                RegisterType = ParseRegisterType(tag.RegisterType),
                Address = tag.Address,

                // Počítám počet registrů z datového typu a délky řetězce (type_specific)
                RegisterCount = tag.RegisterCount > 0 ? (ushort)tag.RegisterCount : GetRegisterCount(tag.DataType, tag.TypeSpecific),
                ByteOrder = NormalizeByteOrder(byteOrder),
                StringLength = GetStringLength(tag.DataType, tag.TypeSpecific),

                PollInterval = tag.PollInterval,
                Scale = tag.Scale,
                Offset = tag.Offset,
                OpcItemId = tag.OpcItemId,
                OpcDataType = ParseVarEnum(tag.DataType),
                BitNumber = bitNumber
            };
        }

        /// <summary>
        /// The two-letter orders AB and BA are kept here but can only come from the ByteOrder
        /// field, because GetByteOrder never returns them. Input is compared in upper case, so
        /// "cdab" gives CDAB; null and unknown values give ABCD.
        /// </summary>
        private static string NormalizeByteOrder(string byteOrder)
        {
            switch ((byteOrder ?? "ABCD").ToUpperInvariant())
            {
                case "ABCD": return "ABCD";
                case "CDAB": return "CDAB";
                case "BADC": return "BADC";
                case "DCBA": return "DCBA";
                case "AB": return "AB";     // 1 reg / String znak v poradi jako v ramce
                case "BA": return "BA";     // 1 reg / String znak obracene poradi
                default: return "ABCD";
            }
        }
    }
}
