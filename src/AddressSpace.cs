using DormeLor.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DormeLor
{
    /// <summary>
    /// Complete address space – three namespaces:
    /// 1) System tags   – server statistics (read-only)
    /// 2) Connection tags – per-connection status (read-only, updated from drivers)
    /// 3) DB tags       – Modbus / HTTP tags from ConfigDatabase
    /// </summary>
    public class AddressSpace
    {
        // ══════════════════════════════════════════════════════
        //  TAG STORES  –  three independent namespaces
        //
        //  System:      Server.*  (builtin, read-only)
        //  Connection:  Connections.*  (builtin, read-only, dynamic per connection)
        //  DB:          Modbus.* / Http.* / any  (from DB, writable/readable)
        // ══════════════════════════════════════════════════════

        // OPC DA kvalita
        private const short QualityGood = 0xC0;
        /// <summary>
        /// Starting quality of non-simulated DB tags, which keep it until SetQuality changes it;
        /// MarkAllDbTagsBad also assigns it.
        /// </summary>
        private const short QualityBad = 0x00;
        /// <summary>
        /// Assigned to every tag that exceeds the licensed tag count; SetQuality, SetSignal and the
        /// simulation tick leave such tags alone, so they keep this quality.
        /// </summary>
        private const short QualityBadConfigError = 0x04;

        // System tags – Server.*
        private readonly Dictionary<string, TagDefinition> _sysTags = new(StringComparer.OrdinalIgnoreCase);
        // DB tags – Modbus.*, Http.*, custom
        private readonly Dictionary<string, TagDefinition> _dbTags = new(StringComparer.OrdinalIgnoreCase);
        // Connection tags – Connections.* (read-only, updated from drivers every tick)
        private readonly Dictionary<string, TagDefinition> _connTags = new(StringComparer.OrdinalIgnoreCase);

        // Unified lookup (all tags, same object references)
        private readonly Dictionary<string, TagDefinition> _tags = new(StringComparer.OrdinalIgnoreCase);

        // Insertion order per namespace for OPC browsing
        private readonly List<string> _sysOrder = new();
        /// <summary>
        /// The dictionaries give no ordering guarantee, so these lists record insertion order;
        /// GetOrderedKeys and BuildOrderedSnapshot walk them and skip ids that are no longer in the
        /// matching store.
        /// </summary>
        private readonly List<string> _connOrder = new();
        private readonly List<string> _dbOrder = new();

        // Connection tag index: "host:port" -> itemId
        private readonly Dictionary<string, string> _connKeyByEndpoint = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards every tag dictionary, the order lists, the license counters and all signal state;
        /// private methods whose names end in Locked expect the caller to hold it already.
        /// </summary>
        private readonly object _tagsLock = new();
        /// <summary>
        /// Dot-separated branch path used by ChangeBrowsePosition, Browse and GetFullItemId, for
        /// example "Modbus.Line1"; it is a single field per instance, not one per client.
        /// </summary>
        private string _currentBrowsePath = "";  // "" = root

        // ── Odvozené signály, zrcadla (aliasy) a jednotky ──
        private readonly Dictionary<string, TagDefinition> _sigTags = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Alias name → MirrorTag whose Source is the DB tag, signal tag or unit tag it stands for;
        /// WriteValue resolves these names before doing anything else.
        /// </summary>
        private readonly Dictionary<string, MirrorTag> _mirrors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared order list for signal tags, mirrors and unit tags; it is also joined into the
        /// string that decides whether SignalVersion changes.
        /// </summary>
        private readonly List<string> _sigOrder = new();
        /// <summary>
        /// "&lt;base&gt;_unit" → UnitTag whose Source is the DB tag carrying the units; these tags
        /// are read-only, and WriteUnit throws for them.
        /// </summary>
        private readonly Dictionary<string, UnitTag> _unitTags = new(StringComparer.OrdinalIgnoreCase);
        // itemId signálu -> (základ, přípona)
        private readonly Dictionary<string, KeyValuePair<string, string>> _sigOf = new(StringComparer.OrdinalIgnoreCase);
        // základ -> (přípona -> tag signálu)
        private readonly Dictionary<string, Dictionary<string, TagDefinition>> _families = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced only by ApplySignals and reused by every ApplySignalsLocked rebuild, so the
        /// signal definitions survive ReloadFromDatabase.
        /// </summary>
        private List<SignalSpec> _signalSpecs = new();
        /// <summary>
        /// Base id → number of decimal places used when rounding driver values and calibration
        /// results; DecLocked and SignalDecimals fall back to 2.
        /// </summary>
        private readonly Dictionary<string, int> _decimals = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Base id → alias text; the reverse direction (alias names → target ids) is rebuilt as a
        /// local map in every ApplySignalsLocked call.
        /// </summary>
        private readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Joined _sigOrder from the previous rebuild; ApplySignalsLocked compares it to the new
        /// one and increments _signalVersion only when the set of names differs.
        /// </summary>
        private string _lastSigNames = "";
        /// <summary>
        /// Never cleared in this class, including by ClearSignalsLocked, so each colliding name is
        /// logged once for the life of the instance, even across reloads.
        /// </summary>
        private readonly HashSet<string> _sigCollisionLogged = new(StringComparer.OrdinalIgnoreCase);
        // základ -> { scl, ofs }
        private readonly Dictionary<string, double[]> _calib = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last rounded, uncalibrated driver value per calibrated base, kept so that SetCalibration
        /// can recompute the tag value at once with the new coefficients.
        /// </summary>
        private readonly Dictionary<string, double> _lastRaw = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Incremented only under _tagsLock but read without it through SignalVersion; volatile
        /// makes those lock-free reads see the latest value.
        /// </summary>
        private volatile int _signalVersion;

        // ── Provider pro aktualizaci stavů spojení ──
        private Func<Dictionary<string, string>>? _connStatusProvider;
        /// <summary>
        /// Read into a local before it is called in ServerTickCore, so a concurrent
        /// SetErrorCountProvider cannot swap the delegate between the null check and the call.
        /// </summary>
        private volatile Func<long>? _errorCountProvider;

        /// <summary>
        /// Zápis hodnoty do zařízení – OPC UA Client (Modbus tagy) atd.
        /// (itemId, hodnota) → chybová hláška; null = uspěl; <see cref="DeviceWriteNotOwned"/> = tag nespravuje
        /// → zapíše se na server jako dřív.
        /// </summary>
        public System.Func<string, object?, string?>? DeviceWriteHook { get; set; }

        /// <summary>
        /// Hodnota, kterou DeviceWriteHook vrací, když tag nespravuje.
        /// Tag se pak zapíše na server.
        /// </summary>
        public const string DeviceWriteNotOwned = "__not_owned__";

        /// <summary>Chyba při zápisu do tagu jednotky.</summary>
        public const string UnitReadOnlyMessage = "Jednotka se nastavuje jen v konfiguraci tagu (dialog tagu v driveru).";

        // ── Timers ──
        private Timer? _serverTimer;
        /// <summary>
        /// Kept so that StopSimulation can dispose both timers; System.Threading.Timer callbacks
        /// run on pool threads and can overlap if one tick outlasts the period.
        /// </summary>
        private Timer? _simulationTimer;

        // ── Time ──
        private DateTime _startTime;
        /// <summary>
        /// Opened in Initialize and disposed in StopSimulation; LoadConnectionTags and
        /// LoadTagsFromDatabase dereference it with !, so they depend on Initialize having run
        /// first.
        /// </summary>
        private ConfigDatabase? _db;

        // ── License: kolik DB tagů je v licenci (zbytek dostane Bad) ──
        private int _licensedDbTags;
        /// <summary>
        /// Both counters cover DB tags, dynamically registered tags and derived signal tags
        /// (ApplySignalsLocked counts signals too); only ReloadFromDatabase resets them to zero.
        /// </summary>
        private int _unlicensedDbTags;

        /// <summary>Celkový počet tagů.</summary>
        public int SystemTagCount => _sysTags.Count;
        public int DbTagCount => _dbTags.Count;
        public int ConnectionTagCount => _connTags.Count;
        /// <summary>
        /// Read under the lock because ApplySignalsLocked, RemoveTag and ReloadFromDatabase change
        /// the counter from other threads.
        /// </summary>
        public int UnlicensedTagCount { get { lock (_tagsLock) return _unlicensedDbTags; } }

        /// <summary>
        /// Licenční rozhodnutí pro nově přidávaný DB tag.
        /// Tag, který už existuje, si licenční stav ponechá; přebytek tagů dostane Bad (config error).
        /// Volat pod _tagsLock.
        /// </summary>
        private void ApplyTagLicense(TagDefinition def)
        {
            // When an id is registered again, it inherits the previous entry's license status and
            // no counter changes, so reloading or re-adding a tag neither double-counts it nor
            // frees a slot.
            if (_dbTags.TryGetValue(def.ItemId, out var prev))
                def.Unlicensed = prev.Unlicensed;
            else
            {
                // A limit of zero or less means no limit. Example: with a limit of 100 and 100
                // tags already licensed, the 101st new tag is marked unlicensed and
                // _unlicensedDbTags becomes 1.
                int limit = Config.Licensing.LicenseService.Current.TagLimit;
                def.Unlicensed = limit > 0 && _licensedDbTags >= limit;
                if (def.Unlicensed) _unlicensedDbTags++; else _licensedDbTags++;
                // The warning is logged only when the unlicensed count reaches 1; it fires again
                // only after the count has fallen back to zero, for instance after a reload.
                if (def.Unlicensed && _unlicensedDbTags == 1)
                    MyOpcDaServer.Log($"[License] Překročen licencovaný počet tagů ({limit}) – další tagy budou mít kvalitu Bad (config error).");
            }
            // This applies to both new and inherited unlicensed tags, and overrides whatever
            // quality the caller set in the definition.
            if (def.Unlicensed)
                def.Quality = QualityBadConfigError;
        }

        /// <summary>
        /// Zneplatní všechny DB tagy (kvalita Bad, nový Timestamp). Idempotentní.
        /// </summary>
        public void MarkAllDbTagsBad()
        {
            // Only the DB store is touched; system, connection, signal and unit tags keep their
            // quality. Running the method again simply refreshes the timestamps.
            lock (_tagsLock)
            {
                foreach (var d in _dbTags.Values)
                {
                    d.Quality = QualityBad;
                    d.Timestamp = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Načtení adresního prostoru.
        /// </summary>
        /// <param name="simulMode">Zapnout simulaci hodnot DB tagů</param>
        /// <param name="dbPath">Cesta k SQLite databázi (default: config.db vedle EXE)</param>
        public void Initialize(bool simulMode = false, string? dbPath = null)
        {
            // The UTC start is the reference point for Server.Uptime in ServerTickCore;
            // Server.StartTime shows it once, converted to local time.
            _startTime = DateTime.UtcNow;

            // ── Database path: explicit → registry/CLI → config.db ──
            dbPath ??= Platform.AppPaths.ConfigDb;

            // Nothing here catches failures, so an exception from the constructor or Open leaves
            // Initialize before any tag is registered or any timer is started.
            _db = new ConfigDatabase(dbPath);
            _db.Open();

            // ══════════════════════════════════════════════════
            //  SYSTEM TAGS  (builtin, always present)
            // ══════════════════════════════════════════════════
            AddSysTag("Server.Status", "Running", "", VarEnum.VT_BSTR, accessRights: 1);
            // accessRights 1 means read-only and 3 read/write, as PrintAllTags renders them. Of
            // these tags, the timers update only Uptime, CurrentTime, PocetChyb and LicenseStatus;
            // the others change only through WriteValue or RegisterTag.
            AddSysTag("Server.Uptime", "0.00:00:00", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.PocetChyb", 0, "", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.SimulMode", simulMode, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.StartTime", _startTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.CurrentTime", DateTime.Now.ToString("HH:mm:ss"), "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.MachineName", Environment.MachineName, "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.UserName", Environment.UserName, "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.OS", Environment.OSVersion.ToString(), "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.Version", Branding.Version, "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.Vendor", "brirevan", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.LicenseStatus", Config.Licensing.LicenseService.Current.ShortStatus, "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.ProcessorCount", Environment.ProcessorCount, "", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.SmsGatewayOnline", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.SmsGatewayStatus", "Neověřeno", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.SmsGatewayHealthy", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.SmsGatewaySignalDbm", 0, "dBm", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.SmsGatewaySignalBars", 0, "", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.SmsGatewayOperator", "", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.SmsGatewayNetwork", "", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.SmsGatewaySimReady", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.SmsGatewayLastCheck", "Neověřeno", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteRunning", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteStatus", "Neověřeno", "", VarEnum.VT_BSTR, accessRights: 1);
            // Each initial value's CLR type matches the declared VarEnum, because CoerceValue
            // returns values that already have the target type unchanged.
            AddSysTag("Server.ArchiveSqliteRecords", 0.0, "", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteLastRecord", "", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteLastRecordAgeSec", -1, "s", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteQueue", 0, "", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.ArchiveSqliteSizeMB", 0.0, "MB", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.ArchiveDiskFreeMB", -1.0, "MB", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.ArchiveDiskFreePct", -1.0, "%", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.NtpOnline", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.NtpStatus", "Vypnuto", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.NtpServer", "", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.NtpServerTime", "", "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.DeviceTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), "", VarEnum.VT_BSTR, accessRights: 1);
            AddSysTag("Server.TimeOffsetMs", 0.0, "ms", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.TimeSyncOk", false, "", VarEnum.VT_BOOL, accessRights: 1);
            AddSysTag("Server.NtpStratum", 0, "", VarEnum.VT_I4, accessRights: 1);
            AddSysTag("Server.NtpDelayMs", 0.0, "ms", VarEnum.VT_R8, accessRights: 1);
            AddSysTag("Server.NtpLastCheck", "", "", VarEnum.VT_BSTR, accessRights: 1);

            // ── Control tags ──
            AddSysTag("Control.Povol", false, "", VarEnum.VT_BOOL, accessRights: 3);
            // Writable by clients; every write to it is copied by WriteValue into
            // Control.SetpointTest, which clients can only read.
            AddSysTag("Control.Setpoint", 1.0f, "\u00b0C", VarEnum.VT_R4, accessRights: 3);
            AddSysTag("Control.SetpointTest", 2.0f, "\u00b0C", VarEnum.VT_R4, accessRights: 1);

            // ══════════════════════════════════════════════════
            //  CONNECTION TAGS  (dynamic – one per DB connection)
            // ══════════════════════════════════════════════════
            LoadConnectionTags();

            // ══════════════════════════════════════════════════
            //  DB TAGS  (Modbus raw, Http raw, …)
            //  Signály se staví hned po načtení tagů.
            // ══════════════════════════════════════════════════
            LoadTagsFromDatabase();
            // This must run after the DB tags are loaded, because signals and unit tags are built
            // only for bases present in _dbTags. Unless ApplySignals ran earlier, _signalSpecs is
            // still empty here, so this pass creates only the _unit tags.
            lock (_tagsLock) ApplySignalsLocked();

            // The total is _tags.Count, which also includes unit tags, so it can be larger than
            // the sum of the three store counts.
            MyOpcDaServer.Log($"[AddressSpace] System tags: {SystemTagCount}  |  Connection tags: {ConnectionTagCount}  |  DB tags: {DbTagCount}  |  Total: {_tags.Count}");

            // ══════════════════════════════════════════════════
            //  TIMERS
            // ══════════════════════════════════════════════════
            _serverTimer = new Timer(ServerTick, null, 800, 800);
            // Every 5 s, refreshes the timestamp and quality of simulated, licensed DB tags.
            _simulationTimer = new Timer(SimulationTick, null, 5000, 5000);
            MyOpcDaServer.Log("[AddressSpace] Timers started (server=200ms, simulation=2s)");
        }

        // ══════════════════════════════════════════════════════
        //  SYSTEM TAGS  (Server.*)
        // ══════════════════════════════════════════════════════

        private void AddSysTag(string itemId, object defaultValue, string units, VarEnum dataType, int accessRights = 3)
        {
            // Takes no lock; it is called only from Initialize, before the timers exist. System
            // tags start with Good quality.
            var def = new TagDefinition
            {
                ItemId = itemId,
                Value = defaultValue,
                Units = units,
                DataType = dataType,
                Quality = QualityGood,
                Timestamp = DateTime.UtcNow,
                AccessRights = accessRights,
                IsSimulated = false
            };
            // Adding an id that already exists replaces the object in both dictionaries but keeps
            // the id's original position in _sysOrder.
            _sysTags[itemId] = def;
            _tags[itemId] = def; // lookup
            if (!_sysOrder.Contains(itemId))
                _sysOrder.Add(itemId);
        }

        // ══════════════════════════════════════════════════════
        //  DB TAGS  (Modbus.*, Http.*, custom)
        // ══════════════════════════════════════════════════════

        private void AddDbTag(string itemId, object? defaultValue, string units, VarEnum dataType,
                              int accessRights = 1, bool isSimulated = false,
                              bool archiveEnabled = false, int pollInterval = 0, string boolText = "")
        {
            // Non-simulated tags start Bad until SetQuality raises them; simulated tags start
            // Good.
            var def = new TagDefinition
            {
                ItemId = itemId,
                Value = defaultValue,
                Units = units,
                BoolText = boolText ?? "",
                DataType = dataType,
                Quality = isSimulated ? QualityGood : QualityBad,
                Timestamp = DateTime.UtcNow,
                AccessRights = accessRights,
                IsSimulated = isSimulated,
                PollInterval = pollInterval,
                ArchiveEnabled = archiveEnabled
            };
            // ApplyTagLicense runs before _dbTags is overwritten so that it can still see the
            // previous entry for the same id and carry its license status over.
            lock (_tagsLock)
            {
                ApplyTagLicense(def);
                _dbTags[itemId] = def;
                _tags[itemId] = def; // lookup
                if (!_dbOrder.Contains(itemId))
                    _dbOrder.Add(itemId);
            }
        }

        // ══════════════════════════════════════════════════════
        //  CONNECTION TAGS  (Connections.*)
        // ══════════════════════════════════════════════════════

        private void LoadConnectionTags()
        {
            List<ConnectionInfo> connections;
            // If reading the connection list fails, the failure is logged and the connection store
            // is left as it is, which is empty when called from ReloadConnectionTags.
            try
            {
                connections = _db!.GetAllConnections();
            }
            catch (Exception ex)
            {
                MyOpcDaServer.Log($"[AddressSpace] ERROR loading connection tags: {ex.Message}");
                return;
            }
            lock (_tagsLock)
            {
                foreach (var c in connections)
                {
                    var instName = string.IsNullOrEmpty(c.InstanceName)
                        ? $"{c.Host}_{c.Port}" : c.InstanceName;
                    var connTagId = $"Connections.{Sanitize(instName)}";
                    // If two connections sanitize to the same id, the first one wins, and only its
                    // endpoint is indexed for status updates.
                    if (!_connTags.ContainsKey(connTagId))
                        AddConnTag(connTagId, c.Host, c.Port);
                }
            }
        }

        /// <summary>
        /// Caller holds _tagsLock. The tag starts as false with Good quality until the first status
        /// update from UpdateConnectionStatuses.
        /// </summary>
        private void AddConnTag(string itemId, string host, int port)
        {
            var def = new TagDefinition
            {
                ItemId = itemId,
                Value = false,
                Units = "",
                DataType = VarEnum.VT_BOOL,
                Quality = QualityGood,
                Timestamp = DateTime.UtcNow,
                AccessRights = 1,
                IsSimulated = false
            };
            _connTags[itemId] = def;
            _tags[itemId] = def;
            if (!_connOrder.Contains(itemId))
                _connOrder.Add(itemId);

            // Index for fast update from drivers
            if (!string.IsNullOrEmpty(host))
                _connKeyByEndpoint[$"{host}:{port}"] = itemId;
        }

        private static string Sanitize(string s)
        {
            // Empty input becomes "Unknown". Example: "Line.1" becomes "Line_1", so the name stays
            // a single browse leaf.
            if (string.IsNullOrEmpty(s)) return "Unknown";
            // Tečka v OPC item ID odděluje větve
            return s.Replace('.', '_');
        }

        // ══════════════════════════════════════════════════════
        //  PROVIDER NASTAVENÍ
        // ══════════════════════════════════════════════════════

        /// <summary>Nastaví provider pro per-instance stavy spojení ("host:port" → "running"/"stopped"/"error").</summary>
        public void SetConnectionStatusProvider(Func<Dictionary<string, string>> provider)
        {
            // The provider is called on the timer thread once per server tick, outside _tagsLock,
            // and returns a snapshot keyed by "host:port".
            _connStatusProvider = provider;
        }

        /// <summary>Nastaví provider pro aktuální počet chyb (Server.PocetChyb).</summary>
        public void SetErrorCountProvider(Func<long> provider)
        {
            // Called on the timer thread once per server tick; if it throws, Server.PocetChyb
            // keeps its previous value.
            _errorCountProvider = provider;
        }

        /// <summary>
        /// Přenačtení connection tagů – odstraní staré a načte aktuální z DB.
        /// Volá se po Reload konfigurace.
        /// </summary>
        private void ReloadConnectionTags()
        {
            // Connection ids are removed from _tags under the lock but reloaded after it is
            // released, so for a short time no Connections.* tags are visible to readers.
            lock (_tagsLock)
            {
                foreach (var id in _connOrder)
                    _tags.Remove(id);
                _connTags.Clear();
                _connOrder.Clear();
                _connKeyByEndpoint.Clear();
            }
            LoadConnectionTags();
        }

        // ══════════════════════════════════════════════════════
        //  DB LOADING  (Modbus, Http, …)
        // ══════════════════════════════════════════════════════

        private void LoadTagsFromDatabase()
        {
            try
            {
                // An exception on any row ends the whole loop; tags added before that row stay
                // registered, and the remaining rows are skipped.
                var tagsDetails = _db!.GetAllTagsWithDetails();

                foreach (var tag in tagsDetails)
                {
                    var opcItemId = tag.OpcItemId;
                    // The type is resolved first because GetInitialValue parses the initial text
                    // according to that type.
                    var vt = ParseDataType(tag.DataType);
                    var initialValue = GetInitialValue(tag.InitialValue, vt);
                    // Rights z configu: R/O nebo R/W (default R/O).
                    int accessRights = tag.AccessRights ?? 1;

                    // The configuration stores IsSimulated and ArchiveEnabled as integers, and
                    // only the value 1 counts as true.
                    AddDbTag(opcItemId, initialValue, tag.Units ?? "", vt, accessRights,
                             tag.IsSimulated == 1, tag.ArchiveEnabled == 1, tag.PollIntervalMs, tag.BoolText ?? "");
                }
            }
            catch (Exception ex)
            {
                MyOpcDaServer.Log($"[AddressSpace] ERROR loading tags from DB: {ex.Message}");
                MyOpcDaServer.Log($"[AddressSpace] Stack: {ex.StackTrace}");
            }
        }

        private VarEnum ParseDataType(string? dataTypeStr)
        {
            // A missing type defaults to VT_R4. Names are compared in lowercase, so "DINT", "Dint"
            // and "dint" all map to VT_I4.
            if (string.IsNullOrEmpty(dataTypeStr))
                return VarEnum.VT_R4;

            // Normalizace – převést na lowercase pro porovnání
            var normalized = dataTypeStr.ToLowerInvariant();

            // Any name not in this table falls through to TryParseVarEnum, which accepts VarEnum
            // member names such as "VT_DATE".
            return normalized switch
            {
                "float32" or "float" or "single" or "real" => VarEnum.VT_R4,
                "float64" or "double" => VarEnum.VT_R8,
                "integer" or "int32" or "int" or "long" or "dint" => VarEnum.VT_I4,
                "int16" or "short" => VarEnum.VT_I2,
                "uint16" or "ushort" or "uint" or "word" => VarEnum.VT_UI2,
                "uint32" => VarEnum.VT_UI4,
                "boolean" or "bool" => VarEnum.VT_BOOL,
                "wstring" or "string" or "str" or "text" => VarEnum.VT_BSTR,
                "byte" => VarEnum.VT_UI1,
                "sbyte" => VarEnum.VT_I1,
                _ => TryParseVarEnum(dataTypeStr)
            };
        }

        private VarEnum TryParseVarEnum(string dataTypeStr)
        {
            try
            {
                // Enum.Parse ignores case here; when it throws, the failure is logged and the tag
                // gets VT_R4 instead.
                return (VarEnum)Enum.Parse(typeof(VarEnum), dataTypeStr, true);
            }
            catch
            {
                MyOpcDaServer.Log($"[AddressSpace] Unknown DataType: {dataTypeStr}, using VT_R4");
                return VarEnum.VT_R4;
            }
        }

        private object? GetInitialValue(string? initialValueStr, VarEnum dataType)
        {
            // Null or empty text yields a default for the listed types and null for every other
            // type.
            if (string.IsNullOrEmpty(initialValueStr))
                return dataType switch
                {
                    VarEnum.VT_BOOL => (object)false,
                    VarEnum.VT_I2 or VarEnum.VT_I4 or VarEnum.VT_UI2 => 0,
                    VarEnum.VT_R4 or VarEnum.VT_R8 => 0.0f,
                    VarEnum.VT_BSTR => "",
                    _ => null
                };

            try
            {
                // bool.Parse accepts only "True" or "False" in any case, so "1" fails and yields
                // null. short, int and ushort are parsed with the current culture, float and
                // double with the invariant culture. Types not listed keep the raw text as a
                // string.
                return dataType switch
                {
                    VarEnum.VT_BOOL => bool.Parse(initialValueStr),
                    VarEnum.VT_I2 => short.Parse(initialValueStr),
                    VarEnum.VT_I4 => int.Parse(initialValueStr),
                    VarEnum.VT_UI2 => ushort.Parse(initialValueStr),
                    VarEnum.VT_R4 => float.Parse(initialValueStr, System.Globalization.CultureInfo.InvariantCulture),
                    VarEnum.VT_R8 => double.Parse(initialValueStr, System.Globalization.CultureInfo.InvariantCulture),
                    VarEnum.VT_BSTR => initialValueStr,
                    _ => initialValueStr
                };
            }
            catch
            {
                // Any parse failure, such as "abc" for VT_I4, gives the tag a null initial value.
                return null;
            }
        }

        // ══════════════════════════════════════════════════════
        //  SERVER TIMER
        // ══════════════════════════════════════════════════════

        private void ServerTick(object? state)
        {
            // Exceptions are caught and logged because an exception escaping a timer callback on a
            // pool thread would end the process.
            try { ServerTickCore(); }
            catch (Exception ex) { MyOpcDaServer.Log($"[AddressSpace] ServerTick: {ex.Message}"); }
        }

        private void ServerTickCore()
        {
            // ── Čtení počtu chyb z provideru mimo zámek; chyba provideru se ignoruje ──
            long? currentErrors = null;
            // The provider runs outside _tagsLock so that foreign code never executes while the
            // lock is held; its exceptions are swallowed, leaving currentErrors null.
            var errorProvider = _errorCountProvider;
            if (errorProvider != null)
            {
                try { currentErrors = errorProvider(); }
                catch { }
            }

            lock (_tagsLock)
            {
                // Uptime
                if (_sysTags.TryGetValue("Server.Uptime", out var uptimeTag))
                {
                    // Example: 1 day, 2 h, 3 min and 4 s of uptime is shown as "1.02:03:04".
                    uptimeTag.Value = (DateTime.UtcNow - _startTime).ToString(@"d\.hh\:mm\:ss");
                    uptimeTag.Timestamp = DateTime.UtcNow;
                }

                // CurrentTime
                if (_sysTags.TryGetValue("Server.CurrentTime", out var ctTag))
                {
                    ctTag.Value = DateTime.Now.ToString("HH:mm:ss");
                    ctTag.Timestamp = DateTime.UtcNow;
                }

                // PocetChyb – počet všech chyb od startu
                if (currentErrors.HasValue && _sysTags.TryGetValue("Server.PocetChyb", out var errTag))
                {
                    // The count is clamped into the int range: a negative count gives 0, and
                    // 3,000,000,000 gives int.MaxValue. The timestamp changes only when the value
                    // does, so clients see no spurious updates.
                    int newErrors = (int)Math.Min(int.MaxValue, Math.Max(0L, currentErrors.Value));
                    if (!Equals(errTag.Value, newErrors))
                    {
                        errTag.Value = newErrors;
                        errTag.Timestamp = DateTime.UtcNow;
                    }
                }

                // LicenseStatus – pro případ, že licence nabyla platnosti nebo vypršela za běhu.
                if (_sysTags.TryGetValue("Server.LicenseStatus", out var lsTag))
                {
                    // Read on every tick so that a license that becomes valid or expires while the
                    // server runs is reflected; the timestamp moves only on a change.
                    var lic = Config.Licensing.LicenseService.Current.ShortStatus;
                    if (!Equals(lsTag.Value, lic))
                    {
                        lsTag.Value = lic;
                        lsTag.Timestamp = DateTime.UtcNow;
                    }
                }
            }

            // ── Update connection status tags ──
            UpdateConnectionStatuses();
        }

        /// <summary>
        /// Aktualizuje connection tagy podle stavů spojení z provideru
        /// (true = "running").
        /// </summary>
        private void UpdateConnectionStatuses()
        {
            // The field is copied to a local and called outside the lock. If it is not set,
            // throws, or returns null, this tick is skipped and the previous values stay.
            var provider = _connStatusProvider;
            if (provider == null) return;

            Dictionary<string, string>? snapshot;
            try { snapshot = provider(); }
            catch { return; }
            if (snapshot == null) return;

            lock (_tagsLock)
            {
                // Only indexed endpoints are visited. A tag becomes true only when the snapshot
                // holds exactly "running" (ordinal comparison); a missing endpoint or any other
                // text gives false. The timestamp is refreshed on every tick.
                foreach (var kvp in _connKeyByEndpoint)
                {
                    if (!_connTags.TryGetValue(kvp.Value, out var tag)) continue;
                    var running = snapshot.TryGetValue(kvp.Key, out var status) && status == "running";
                    tag.Value = running;
                    tag.Timestamp = DateTime.UtcNow;
                    tag.Quality = QualityGood;
                }
            }
        }

        /// <summary>Ordered list of all item IDs (system first, then connection, then DB).</summary>
        private List<string> GetOrderedKeys()
        {
            // System and connection ids keep insertion order. DB tags, signals, mirrors and unit
            // tags are merged and sorted case-insensitively, so for example "Pump1", "Pump1_raw"
            // and "Pump1_unit" appear next to each other.
            var list = new List<string>();
            lock (_tagsLock)
            {
                foreach (var id in _sysOrder)
                    if (_sysTags.ContainsKey(id)) list.Add(id);
                foreach (var id in _connOrder)
                    if (_connTags.ContainsKey(id)) list.Add(id);
                // DB tagy, odvozené signály a aliasy – abecedně
                var dbOrder = new List<string>();
                foreach (var id in _dbOrder)
                    if (_dbTags.ContainsKey(id)) dbOrder.Add(id);
                foreach (var id in _sigOrder)
                    if (_sigTags.ContainsKey(id) || _mirrors.ContainsKey(id) || _unitTags.ContainsKey(id)) dbOrder.Add(id);
                dbOrder.Sort(StringComparer.OrdinalIgnoreCase);  // deterministické pro SCADA rescan
                list.AddRange(dbOrder);
            }
            return list;
        }

        /// <summary>Tag snapshot in namespace order.</summary>
        private List<TagDefinition> BuildOrderedSnapshot()
        {
            // Uses the same ordering as GetOrderedKeys, but returns the stored objects themselves:
            // the list is new, while its elements keep changing as timers and writes update them.
            var list = new List<TagDefinition>();
            lock (_tagsLock)
            {
                foreach (var id in _sysOrder)
                    if (_sysTags.TryGetValue(id, out var td)) list.Add(td);
                foreach (var id in _connOrder)
                    if (_connTags.TryGetValue(id, out var td)) list.Add(td);
                // DB tagy, odvozené signály a aliasy – abecedně
                var snapDbOrder = new List<string>();
                foreach (var id in _dbOrder)
                    if (_dbTags.ContainsKey(id)) snapDbOrder.Add(id);
                foreach (var id in _sigOrder)
                    if (_sigTags.ContainsKey(id) || _mirrors.ContainsKey(id) || _unitTags.ContainsKey(id)) snapDbOrder.Add(id);
                snapDbOrder.Sort(StringComparer.OrdinalIgnoreCase);  // deterministické pro SCADA rescan
                // Resolved through _tags so that mirrors and unit tags appear as their own
                // objects.
                foreach (var id in snapDbOrder)
                    if (_tags.TryGetValue(id, out var td)) list.Add(td);
            }
            return list;
        }

        // ══════════════════════════════════════════════════════
        //  SIMULATION TIMER
        // ══════════════════════════════════════════════════════

        private void SimulationTick(object? state)
        {
            // Caught and logged for the same reason as in ServerTick.
            try { SimulationTickCore(); }
            catch (Exception ex) { MyOpcDaServer.Log($"[AddressSpace] SimulationTick: {ex.Message}"); }
        }

        private void SimulationTickCore()
        {
            // Values are not changed here; only the timestamp and Good quality are renewed, and
            // unlicensed simulated tags keep their config-error quality.
            lock (_tagsLock)
            {
                // Simulované licencované DB tagy: obnova Timestamp a kvality Good.
                foreach (var tag in _dbTags.Values)
                {
                    if (tag.IsSimulated && !tag.Unlicensed)
                    {
                        tag.Timestamp = DateTime.UtcNow;
                        tag.Quality = QualityGood;
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════
        //  SHUTDOWN
        // ══════════════════════════════════════════════════════

        public void StopSimulation()
        {
            // Timer.Dispose does not wait for a callback that is already running, so one last tick
            // may still run. Tags stay in memory after this and remain readable.
            _serverTimer?.Dispose();
            _serverTimer = null;
            _simulationTimer?.Dispose();
            _simulationTimer = null;
            _db?.Dispose();
            _db = null;
        }

        // ══════════════════════════════════════════════════════
        //  DYNAMIC TAG REGISTRATION
        // ══════════════════════════════════════════════════════

        public void RegisterTag(string itemId, object initialValue, VarEnum dataType, string units = "", int accessRights = 1)
        {
            // An id that already exists, in any store, gets the new value and Good quality as is,
            // without type coercion; dataType, units and accessRights are ignored. Unlicensed tags
            // are not touched.
            lock (_tagsLock)
            {
                if (_tags.TryGetValue(itemId, out var existing))
                {
                    // Unlicensed tag se nemění.
                    if (existing.Unlicensed) return;
                    existing.Value = initialValue;
                    existing.Timestamp = DateTime.UtcNow;
                    existing.Quality = QualityGood;
                    return;
                }

                MyOpcDaServer.Log($"[AddressSpace] + DYNAMIC tag: {itemId} ({dataType}) rights={accessRights}");

                // New ids become DB tags counted against the license. No _unit tag or signal is
                // created for them until the next ApplySignalsLocked rebuild.
                var def = new TagDefinition
                {
                    ItemId = itemId,
                    Value = initialValue,
                    Units = units,
                    DataType = dataType,
                    Quality = QualityGood,
                    Timestamp = DateTime.UtcNow,
                    AccessRights = accessRights,
                    IsSimulated = false
                };
                ApplyTagLicense(def);
                _dbTags[itemId] = def;
                _tags[itemId] = def;
                if (!_dbOrder.Contains(itemId))
                    _dbOrder.Add(itemId);
            }
        }

        // ══════════════════════════════════════════════════════
        //  DEBUG
        // ══════════════════════════════════════════════════════

        public void PrintAllTags()
        {
            // Console-only dump. The namespace column is taken from the id prefix, ids longer than
            // 32 characters are cut, rights 3 shows as R/W, and any quality other than Good prints
            // as BAD.
            var allTags = BuildOrderedSnapshot();

            Console.WriteLine();
            Console.WriteLine("╔═══════════════════════════════════════════════════════════════════════╗");
            Console.WriteLine($"║  AddressSpace – tags ({allTags.Count,3})                                           ║");
            Console.WriteLine("╠══════════╤══════════════════════════════════╤════════╤═══════════════╣");
            Console.WriteLine("║  Source  │ ItemID                           │ Type   │ Rights Quality║");
            Console.WriteLine("╠══════════╪══════════════════════════════════╪════════╪═══════════════╣");

            foreach (var tag in allTags)
            {
                string ns =
                    tag.ItemId.StartsWith("Server.") ? "Server   " :
                    tag.ItemId.StartsWith("Connections.") ? "Conn     " :
                    tag.ItemId.StartsWith("Modbus.") ? "Modbus   " :
                    tag.ItemId.StartsWith("Http.") ? "Http     " :
                    tag.ItemId.StartsWith("Control.") ? "Control  " :
                    "         ";

                var rights = tag.AccessRights == 3 ? "R/W   " : "R/O   ";
                var quality = tag.Quality == QualityGood ? "GOOD" : "BAD ";
                var itemIdDisplay = tag.ItemId.Length > 32 ? tag.ItemId.Substring(0, 32) : tag.ItemId;
                var dataType = tag.DataType.ToString().Replace("VT_", "");

                Console.WriteLine(string.Format("║  {0}│ {1,-32} │ {2,-6} │ {3}  {4}   ║",
                    ns, itemIdDisplay, dataType, rights, quality));
            }

            Console.WriteLine("╚══════════╧══════════════════════════════════╧════════╧═══════════════╝");
            Console.WriteLine();
        }

        // ══════════════════════════════════════════════════════
        //  BROWSING
        // ══════════════════════════════════════════════════════

        public void ChangeBrowsePosition(OPCBROWSEDIRECTION direction, string name)
        {
            // UP drops the last segment ("Modbus.Line1" → "Modbus" → "") and does nothing at the
            // root. DOWN appends the name without checking that the branch exists. TO sets an
            // absolute path, with null meaning the root.
            switch (direction)
            {
                case OPCBROWSEDIRECTION.OPC_BROWSE_UP:
                    if (!string.IsNullOrEmpty(_currentBrowsePath))
                    {
                        var lastDot = _currentBrowsePath.LastIndexOf('.');
                        _currentBrowsePath = lastDot >= 0 ? _currentBrowsePath.Substring(0, lastDot) : "";
                    }
                    break;

                case OPCBROWSEDIRECTION.OPC_BROWSE_DOWN:
                    _currentBrowsePath = string.IsNullOrEmpty(_currentBrowsePath)
                        ? name : _currentBrowsePath + "." + name;
                    break;

                case OPCBROWSEDIRECTION.OPC_BROWSE_TO:
                    _currentBrowsePath = name ?? "";
                    break;
            }
        }

        public string GetFullItemId(string leafName)
        {
            // Example: at path "Modbus" the leaf "Pressure" becomes "Modbus.Pressure".
            return string.IsNullOrEmpty(_currentBrowsePath) ? leafName : _currentBrowsePath + "." + leafName;
        }

        public List<string> Browse(OPCBROWSETYPE filterType)
        {
            var results = new List<string>();
            // Works on a fresh ordered snapshot of the keys, so a concurrent reload can change
            // what the next Browse call returns.
            var allKeys = GetOrderedKeys();
            // The prefix always ends with a dot, so at path "Modbus" an id such as "ModbusX.A"
            // does not match; at the root every id matches.
            string prefix = string.IsNullOrEmpty(_currentBrowsePath) ? "" : _currentBrowsePath + ".";
            var addedBranches = new HashSet<string>();

            // Example at path "Modbus" with ids "Modbus.Line1.Temp" and "Modbus.Pressure": the
            // branch filter returns "Line1" once, the leaf filter returns "Pressure", and the flat
            // filter returns both full ids.
            foreach (var key in allKeys)
            {
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

                string remainder = key.Substring(prefix.Length);
                var parts = remainder.Split('.');

                if (filterType == OPCBROWSETYPE.OPC_BRANCH && parts.Length > 1)
                {
                    if (addedBranches.Add(parts[0]))
                        results.Add(parts[0]);
                }
                else if (filterType == OPCBROWSETYPE.OPC_LEAF && parts.Length == 1)
                {
                    results.Add(parts[0]);
                }
                else if (filterType == OPCBROWSETYPE.OPC_FLAT)
                {
                    results.Add(key);
                }
            }

            return results;
        }

        // ══════════════════════════════════════════════════════
        //  READ / WRITE
        // ══════════════════════════════════════════════════════

        public object? ReadValue(string itemId)
        {
            lock (_tagsLock)
            {
                // The lookup goes through _tags, so alias and unit names return whatever Value
                // their mirror or unit tag object exposes. An unknown id throws a plain Exception.
                if (_tags.TryGetValue(itemId, out var tag))
                    return tag.Value;
                throw new Exception($"Tag not found: {itemId}");
            }
        }

        /// <param name="caller">
        /// Kdo zapisuje: null = interní zápis (driver, simulace), jinak jméno klienta.
        /// Externí zápis do unlicensed tagu končí chybou, interní se tiše zahodí.
        /// </param>
        public void WriteValue(string itemId,
            object? value, string? caller = null)
        {
            // Alias se převede na tag, ke kterému patří.
            itemId = ResolveSignalName(itemId)!;

            Func<string, object?, string?>? hook;
            TagDefinition? found;
            // The license check runs after alias resolution, so a write through an alias to an
            // unlicensed tag is refused in the same way as a direct one.
            lock (_tagsLock) _tags.TryGetValue(itemId, out found);
            if (found != null && found.Unlicensed)
            {
                if (caller != null)
                    throw new InvalidOperationException($"Tag '{itemId}' překračuje licencovaný počet tagů.");
                return;
            }

            // Signal ids are handled first. A true result ends the write: parameters went to
            // SignalWriteHook, or an internal write to a read-only signal was dropped.
            if (WriteSignal(itemId, value, caller)) return;
            // Unit tags throw for every caller, internal writes included.
            if (WriteUnit(itemId)) return;

            // The device route is taken only for client writes (caller set), with a hook present,
            // on existing non-simulated tags. The hook is called outside the lock.
            hook = DeviceWriteHook;
            if (caller != null && hook != null)
            {
                TagDefinition? devTag;
                lock (_tagsLock) _tags.TryGetValue(itemId, out devTag);
                if (devTag != null && !devTag.IsSimulated)
                {
                    // The value is coerced to the tag type and then converted back through
                    // calibration. Example: with scl 2 and ofs 1, a client writing 9 sends 4.0 to
                    // the device, and the tag shows 9.
                    var coerced = CoerceValue(value, devTag.DataType, itemId);
                    var err = hook(itemId, SignalToDevice(itemId, coerced));
                    if (err == DeviceWriteNotOwned)
                    { /* tag zařízení nespravuje – zápis jde na server */ }
                    else
                    {
                        // A hook error throws and leaves the tag unchanged. On success only the
                        // value and timestamp are set; quality stays as it was until the driver
                        // reports it.
                        if (err != null)
                            throw new InvalidOperationException("Zápis do zařízení selhal: " + err);
                        lock (_tagsLock)
                        {
                            if (_tags.TryGetValue(itemId, out var touched))
                            {
                                var old = touched.Value;
                                touched.Value = coerced;   // okamžitá odezva
                                touched.Timestamp = DateTime.UtcNow;
                                MyOpcDaServer.Log($"[OPC DA Wrapper] ▶ Write→PLC '{itemId}': {old} → {touched.Value}  (by: {caller})");
                            }
                        }
                        return;
                    }
                }
            }

            // Reached for internal writes, for client writes without a hook, and for tags the hook
            // does not own. Unknown ids are ignored without an error, and WriteValue never changes
            // quality.
            lock (_tagsLock)
            {
                if (_tags.TryGetValue(itemId, out var tag))
                {
                    object? old = tag.Value;

                    // Interní zápis ne-simulovaného tagu projde rodinou signálu (_raw, kalibrace).
                    if (caller == null && !tag.IsSimulated) value = SignalInputLocked(itemId, value);
                    tag.Value = CoerceValue(value, tag.DataType, itemId);  // Type-Safety: klient nemůže pokazit typ tagu
                    tag.Timestamp = DateTime.UtcNow;

                    // Log každého zápisu s tím, kdo zapisoval
                    if (caller != null)
                        MyOpcDaServer.Log($"[OPC DA Wrapper] ▶ Write '{itemId}': {old} → {tag.Value}  (by: {caller})");

                    // Control.Setpoint se kopíruje do Control.SetpointTest
                    if (itemId.Equals("Control.Setpoint", StringComparison.OrdinalIgnoreCase)
                        && _sysTags.TryGetValue("Control.SetpointTest", out var setpointTest))
                    {
                        setpointTest.Value = tag.Value;
                        setpointTest.Timestamp = DateTime.UtcNow;
                    }
                }
            }
        }

        /// <summary>
        /// Převod hodnoty na typ tagu (volá se při každém zápisu).
        /// </summary>
        private static object? CoerceValue(object? value, VarEnum targetType, string? itemId = null)
        {
            // Null passes through for every type, so any tag can be given a null value.
            if (value == null) return null;

            // ── Prázdný string na číselný nebo bool tag → typová defaultní hodnota (0 / 0.0 / false) ──
            if (value is string se && string.IsNullOrEmpty(se))
            {
                // Empty strings map to the type's zero or false. Types not listed keep the empty
                // string.
                switch (targetType)
                {
                    case VarEnum.VT_R4: return 0.0f;
                    case VarEnum.VT_R8: return 0.0;
                    case VarEnum.VT_I2: return (short)0;
                    case VarEnum.VT_I4: return 0;
                    case VarEnum.VT_UI2: return (ushort)0;
                    case VarEnum.VT_BOOL: return false;
                    default: return se;
                }
            }

            try
            {
                switch (targetType)
                {
                    case VarEnum.VT_BOOL:
                        if (value is bool) return value;
                        if (value is short) return (short)value != 0;
                        if (value is int) return (int)value != 0;
                        if (value is float) return (float)value != 0.0f;
                        if (value is double) return (double)value != 0.0;
                        // From text, only "true" in any case or "1" count as true; for example
                        // "yes" and "0" give false.
                        if (value is string) return ((string)value).Equals("true", StringComparison.OrdinalIgnoreCase) || (string)value == "1";
                        return Convert.ToBoolean(value);

                    case VarEnum.VT_R4:
                        if (value is float) return value;
                        return Convert.ToSingle(value);

                    case VarEnum.VT_R8:
                        if (value is double) return value;
                        return Convert.ToDouble(value);

                    case VarEnum.VT_I2:
                        if (value is short) return value;
                        return Convert.ToInt16(value);

                    case VarEnum.VT_I4:
                        if (value is int) return value;
                        return Convert.ToInt32(value);

                    case VarEnum.VT_UI2:
                        if (value is ushort) return value;
                        return Convert.ToUInt16(value);

                    case VarEnum.VT_BSTR:
                        return value.ToString();

                    // Types without a case, such as VT_UI4 or VT_UI1, receive the value unchanged.
                    default:
                        return value;
                }
            }
            catch
            {
                // When a conversion fails, the original value is returned, so "abc" written to a
                // VT_I4 tag is stored as the string "abc".
                MyOpcDaServer.Log($"[AddressSpace] CoerceValue FAIL: tag={itemId ?? "?"}  value={value} ({value.GetType().Name}) -> {targetType}");
                return value; // pokud konverze selže, vrať originální
            }
        }

        public void SetPollInterval(string itemId, int pollIntervalMs)
        {
            lock (_tagsLock)
            {
                // Only the number is stored on the tag; nothing in this class polls on this
                // interval. Unknown ids are ignored.
                if (_tags.TryGetValue(itemId, out var tag))
                    tag.PollInterval = pollIntervalMs;
            }
        }

        /// <summary>
        /// Kvalita dat tagu (OPC DA kvalita).
        /// Simulované a unlicensed tagy se nemění. Kvalita se přenese i na _raw
        /// a stav spojení (_con) rodiny signálu.
        /// </summary>
        public void SetQuality(string itemId, short quality)
        {
            lock (_tagsLock)
            {
                // Unknown ids are ignored. Simulated tags keep the quality set by the simulation
                // tick, and unlicensed tags keep Bad config error.
                if (_tags.TryGetValue(itemId, out var tag))
                {
                    if (tag.IsSimulated) return;
                    if (tag.Unlicensed) return;  // bez licence zůstává Bad
                    tag.Quality = quality;
                    // Runs under the same lock, so _raw and _con change together with the base
                    // tag.
                    PropagateSignalQuality(itemId, quality);
                }
            }
        }

        public bool TagExists(string itemId)
        {
            lock (_tagsLock) return _tags.ContainsKey(itemId);
        }

        public TagDefinition? GetTag(string itemId)
        {
            lock (_tagsLock) { _tags.TryGetValue(itemId, out var tag); return tag; }
        }

        public List<TagDefinition> GetAllTags()
        {
            return BuildOrderedSnapshot();
        }

        // ── Remove and Reload ──

        /// <summary>
        /// Odstraní DB tag z adresního prostoru podle itemId.
        /// Upraví _licensedDbTags / _unlicensedDbTags.
        /// </summary>
        public void RemoveTag(string itemId)
        {
            // License counters are adjusted only when the id is a DB tag. Signal, unit and alias
            // tags built on this base stay until the next ApplySignalsLocked.
            if (string.IsNullOrEmpty(itemId)) return;
            lock (_tagsLock)
            {
                if (_dbTags.TryGetValue(itemId, out var def))
                {
                    if (def.Unlicensed) _unlicensedDbTags--;
                    else _licensedDbTags--;
                }
                _dbTags.Remove(itemId);
                _tags.Remove(itemId);
                _dbOrder.Remove(itemId);
            }
        }

        /// <summary>
        /// Kompletní přenačtení konfigurace (Reload):
        /// 1. Odstraní VŠECHNY DB tagy (_dbTags + _tags + _dbOrder) a signály
        /// 2. Znovu načte tagy z DB
        /// 3. Znovu načte connection tagy
        /// 4. Znovu postaví signály
        /// </summary>
        public void ReloadFromDatabase()
        {
            MyOpcDaServer.Log("[AddressSpace] RELOAD configuration from database...");

            int removedCount;
            // Everything built from configuration is cleared in one locked section; the counters
            // restart at zero because both the DB tags and the signals they counted are gone.
            lock (_tagsLock)
            {
                removedCount = _dbTags.Count;
                foreach (var itemId in _dbTags.Keys)
                    _tags.Remove(itemId);

                _dbTags.Clear();
                _dbOrder.Clear();

                // Signály i zrcadla se staví z konfigurace – plný reset.
                ClearSignalsLocked();

                _licensedDbTags = 0;
                _unlicensedDbTags = 0;
            }
            MyOpcDaServer.Log($"[AddressSpace] Removed {removedCount} DB tags");

            // Znovu načtení: DB tagy, connection tagy, signály
            LoadTagsFromDatabase();
            ReloadConnectionTags();
            lock (_tagsLock) ApplySignalsLocked();

            MyOpcDaServer.Log($"[AddressSpace] RELOAD complete – DB tags: {DbTagCount}  |  Connection tags: {ConnectionTagCount}");
        }

        // ══════════════════════════════════════════════════════
        //  JEDNOTKY  (<tag>_unit)
        // ══════════════════════════════════════════════════════

        /// <summary>Jednotka tagu; tag jednotky a neznámý tag vrací "".</summary>
        public string UnitsOf(string? itemId)
        {
            if (itemId == null) return "";
            lock (_tagsLock)
            {
                // Unit tags report no units of their own; unknown ids also give "".
                if (!_tags.TryGetValue(itemId, out var tag) || tag is UnitTag) return "";
                return tag.Units ?? "";
            }
        }

        /// <summary>Změní jednotku DB tagu v paměti; při vzniku/zániku jednotky přestaví signály.</summary>
        public void SetUnitsInMemory(string baseId, string? units)
        {
            lock (_tagsLock)
            {
                // Only DB tags are handled. The rebuild runs only when units appear or disappear,
                // since that creates or removes the _unit tag and the alias _unit mirror. Example:
                // "" → "°C" rebuilds, while "°C" → "K" only touches timestamps and family units.
                if (!_dbTags.TryGetValue(baseId, out var def)) return;
                bool hadUnits = !string.IsNullOrEmpty(def.Units);
                def.Units = units ?? "";
                if (_unitTags.TryGetValue(baseId + "_unit", out var unitTag))
                    unitTag.Timestamp = DateTime.UtcNow;
                if (hadUnits != def.Units.Length > 0)
                    ApplySignalsLocked();
                if (_families.TryGetValue(baseId, out var fam))
                {
                    // Sig.HasBaseUnits decides, per suffix, whether a family member shows the base
                    // units or none.
                    foreach (var kvp in fam)
                        kvp.Value.Units = Sig.HasBaseUnits(kvp.Key) ? def.Units : "";
                }
            }
        }

        /// <summary>Tag jednotky je jen pro čtení – zápis do něj končí chybou.</summary>
        private bool WriteUnit(string itemId)
        {
            lock (_tagsLock)
            {
                // Only the membership test needs the lock; the exception is thrown after it is
                // released.
                if (!_unitTags.ContainsKey(itemId)) return false;
            }
            throw new InvalidOperationException(UnitReadOnlyMessage);
        }

        // ══════════════════════════════════════════════════════
        // Odvozené signály (_val, _raw, _scl, _ofs, _con …) a aliasy
        // ══════════════════════════════════════════════════════

        /// <summary>Alias signálu, nebo null.</summary>
        public string? SignalAlias(string? baseId)
        {
            lock (_tagsLock)
                return baseId != null && _aliases.TryGetValue(baseId, out var a) ? a : null;
        }

        /// <summary>Název tagu ven: alias základu, resp. alias + přípona signálu; jinak itemId.</summary>
        public string ExternalName(string? itemId)
        {
            if (itemId == null) return null!;
            lock (_tagsLock)
            {
                // Example: base "Sand" with alias "Silo1" gives "Silo1", and its signal "Sand_raw"
                // gives "Silo1_raw". Unit tags are not in _sigOf, so they keep their own id.
                if (_aliases.TryGetValue(itemId, out var a)) return a;
                if (_sigOf.TryGetValue(itemId, out var origin) && _aliases.TryGetValue(origin.Key, out a))
                    return a + origin.Value;
                return itemId;
            }
        }

        /// <summary>Počet desetinných míst signálu (default 2).</summary>
        public int SignalDecimals(string? baseId)
        {
            lock (_tagsLock)
                return baseId != null && _decimals.TryGetValue(baseId, out var d) ? d : 2;
        }

        /// <summary>Zápis parametrů signálu:
        /// (základ, přípona sekundární hodnoty, hodnota, kdo → chyba, null = OK).</summary>
        public Func<string, string, object?, string, string?>? SignalWriteHook { get; set; }

        /// <summary>Verze sady signálů – mění se jen při změně jmen signálů.</summary>
        public int SignalVersion => _signalVersion;

        /// <summary>
        /// Counts only derived signal tags, not mirrors or unit tags.
        /// </summary>
        public int SignalTagCount { get { lock (_tagsLock) return _sigTags.Count; } }

        /// <summary>Počet licencovaných tagů (DB tagy + signály).</summary>
        public int LicensedTagCount { get { lock (_tagsLock) return _licensedDbTags; } }

        /// <summary>Nastaví definice signálů a přestaví je.</summary>
        public void ApplySignals(List<SignalSpec> specs)
        {
            lock (_tagsLock)
            {
                // A null list becomes empty, so the rebuild removes every signal and mirror, while
                // the _unit tags are still created from the DB units.
                _signalSpecs = specs ?? new List<SignalSpec>();
                ApplySignalsLocked();
            }
        }

        /// <summary>
        /// Přestavba signálů, zrcadel (aliasů) a tagů jednotek pod _tagsLock.
        /// Nové signály se počítají do licence stejně jako DB tagy.
        /// </summary>
        private void ApplySignalsLocked()
        {
            // First pass: wanted maps each signal id to its (base, suffix) pair, and the local
            // aliases map gives each mirror name its target id. Bases that are empty or not DB
            // tags are skipped.
            var wanted = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _decimals.Clear();
            _aliases.Clear();

            foreach (var sp in _signalSpecs)
            {
                if (string.IsNullOrEmpty(sp.BaseId) || !_dbTags.TryGetValue(sp.BaseId, out var src)) continue;
                // If several specs name the same base, the last one sets its decimals and its
                // alias in _aliases.
                _decimals[sp.BaseId] = sp.Decimals;

                var suffixes = new List<string>();
                // _raw is available for any base type, while the calibration, monitoring, warning,
                // alarm and delay groups are added only for numeric bases.
                if (sp.Raw)
                    suffixes.Add("_raw");
                if (sp.Calib && Sig.IsNumeric(src.DataType))
                    suffixes.AddRange(Sig.CalibGroup);
                if (Sig.IsNumeric(src.DataType))
                {
                    if (sp.Mon) suffixes.AddRange(Sig.MonGroup);
                    if (sp.Warn) suffixes.AddRange(Sig.WarnGroup);
                    if (sp.Alarm) suffixes.AddRange(Sig.AlarmGroup);
                    if (sp.Dly) suffixes.AddRange(Sig.DelayGroup);
                }
                foreach (var sfx in suffixes) wanted[sp.BaseId + sfx] = new KeyValuePair<string, string>(sp.BaseId, sfx);
                // "<base>_val" mirrors the base itself, whether or not an alias is set.
                aliases[sp.BaseId + "_val"] = sp.BaseId;

                // Alias: zrcadlí základ (i s _val), jednotku a všechny signály.
                var alias = (sp.Alias ?? "").Trim();
                if (alias.Length > 0)
                {
                    _aliases[sp.BaseId] = alias;
                    aliases[alias] = sp.BaseId;
                    aliases[alias + "_val"] = sp.BaseId;
                    // The "<alias>_unit" mirror is added only when the base has units, since only
                    // then does ApplySignalsLocked create "<base>_unit".
                    if (!string.IsNullOrEmpty(src.Units))  // jednotka jen u tagů, které ji mají
                        aliases[alias + "_unit"] = sp.BaseId + "_unit";
                    foreach (var sfx in suffixes) aliases[alias + sfx] = sp.BaseId + sfx;
                }
            }

            // odstranit signály, které už nejsou chtěné
            foreach (var name in new List<string>(_sigTags.Keys))
            {
                // Removing a signal frees its license slot in the counters, but tags that are
                // already unlicensed keep their status; only tags created later benefit.
                if (!wanted.ContainsKey(name))
                {
                    if (_sigTags[name].Unlicensed) _unlicensedDbTags--; else _licensedDbTags--;
                    _sigTags.Remove(name);
                    _tags.Remove(name);
                    _sigOf.Remove(name);
                    _sigOrder.Remove(name);
                }
            }
            // odstranit neplatná zrcadla
            foreach (var name in new List<string>(_mirrors.Keys))
            {
                // A mirror is dropped when its name is no longer wanted, when it now targets a
                // different id, or when its Source is no longer the current object for that id,
                // for example after AddDbTag replaced the DB tag with a new object.
                if (!aliases.TryGetValue(name, out var tgt) || !string.Equals(_mirrors[name].Source.ItemId, tgt, StringComparison.OrdinalIgnoreCase)
                    || !ReferenceEquals(_mirrors[name].Source, LookupSource(tgt)))
                {
                    _mirrors.Remove(name);
                    _tags.Remove(name);
                    _sigOrder.Remove(name);
                }
            }

            // vytvořit chybějící signály
            foreach (var kvp in wanted)
            {
                // Existing signals are kept with their current values; Collides stops a signal
                // from shadowing a system, connection or DB tag with the same id.
                if (_sigTags.ContainsKey(kvp.Key)) continue;
                if (Collides(kvp.Key)) continue;
                // The indexer cannot fail, because wanted only holds bases that were found in
                // _dbTags during this call.
                var src = _dbTags[kvp.Value.Key];
                var suffix = kvp.Value.Value;
                var type = Sig.TypeOf(suffix, src.DataType);

                // New signals start Bad with a zero, false or empty value for their type.
                // Parameters per Sig.IsParam are read/write; other suffixes are read-only. Poll
                // interval is copied from the base.
                var tag = new TagDefinition
                {
                    ItemId = kvp.Key,
                    Value = type == VarEnum.VT_BOOL ? (object)false : type == VarEnum.VT_BSTR ? "" : type == VarEnum.VT_I4 ? (object)0 : 0.0,
                    Units = "",
                    DataType = type,
                    Quality = QualityBad,
                    Timestamp = DateTime.UtcNow,
                    AccessRights = Sig.IsParam(suffix) ? 3 : 1,
                    PollInterval = src.PollInterval
                };
                // Same rule as ApplyTagLicense, applied to new signals with the shared counters.
                int limit = Config.Licensing.LicenseService.Current.TagLimit;
                tag.Unlicensed = limit > 0 && _licensedDbTags >= limit;
                if (tag.Unlicensed)
                {
                    _unlicensedDbTags++;
                    tag.Quality = QualityBadConfigError;
                }
                else
                    _licensedDbTags++;
                _sigTags[kvp.Key] = tag;
                _tags[kvp.Key] = tag;
                _sigOf[kvp.Key] = kvp.Value;
                if (!_sigOrder.Contains(kvp.Key)) _sigOrder.Add(kvp.Key);
            }

            // Tagy jednotek: <tag>_unit pro každý DB tag s jednotkou.
            var units = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _dbTags)
                if (!string.IsNullOrEmpty(kvp.Value.Units)) units.Add(kvp.Key + "_unit");
            foreach (var name in new List<string>(_unitTags.Keys))
            {
                // The || short-circuits, so the _dbTags indexer runs only for names still in
                // units, whose base therefore exists. A unit tag is also rebuilt if its base DB
                // tag object was replaced.
                if (!units.Contains(name)
                    || !ReferenceEquals(_unitTags[name].Source, _dbTags[name.Substring(0, name.Length - "_unit".Length)]))
                {
                    _unitTags.Remove(name);
                    _tags.Remove(name);
                    _sigOrder.Remove(name);
                }
            }
            foreach (var kvp in _dbTags)
            {
                var name = kvp.Key + "_unit";
                if (!units.Contains(name)) continue;
                if (_unitTags.ContainsKey(name)) continue;
                // A DB tag whose own name is "<base>_unit" blocks the unit tag for that base.
                if (Collides(name)) continue;
                var tag = new UnitTag { ItemId = name, Source = kvp.Value, Timestamp = DateTime.UtcNow, PollInterval = kvp.Value.PollInterval };
                _unitTags[name] = tag;
                _tags[name] = tag;
                if (!_sigOrder.Contains(name)) _sigOrder.Add(name);
            }
            // Zrcadla se tvoří až po signálech a jednotkách, na které mohou ukazovat.
            foreach (var kvp in aliases)
            {
                if (_mirrors.ContainsKey(kvp.Key)) continue;  // už postavený
                var t = LookupSource(kvp.Value);
                if (t != null && !Collides(kvp.Key))
                {
                    var m = new MirrorTag { ItemId = kvp.Key, Source = t };
                    _mirrors[kvp.Key] = m;
                    _tags[kvp.Key] = m;
                    if (!_sigOrder.Contains(kvp.Key)) _sigOrder.Add(kvp.Key);
                }
            }

            // Any added, removed or reordered name changes the joined string and increments the
            // version; value changes do not.
            var names = string.Join("|", _sigOrder);
            if (names != _lastSigNames)
            {
                _lastSigNames = names;
                _signalVersion++;
            }

            // Rodiny signálů: základ → (přípona → tag signálu); jednotky ze základu.
            _families.Clear();
            foreach (var kvp in _sigOf)
            {
                if (!_families.TryGetValue(kvp.Value.Key, out var fam))
                    _families[kvp.Value.Key] = fam = new Dictionary<string, TagDefinition>(StringComparer.Ordinal);
                fam[kvp.Value.Value] = _sigTags[kvp.Key];
            }
            foreach (var kvp in _families)
            {
                // Units are refreshed here as well, because SetUnitsInMemory only updates families
                // that already exist.
                if (!_dbTags.TryGetValue(kvp.Key, out var base_)) continue;
                foreach (var m in kvp.Value)
                    m.Value.Units = Sig.HasBaseUnits(m.Key) ? base_.Units ?? "" : "";
            }

            // Calibration is dropped for bases whose family no longer has _scl. The remaining
            // coefficients are written into the _scl and _ofs tags, which otherwise start Bad with
            // 0.0 after a rebuild.
            foreach (var name in new List<string>(_calib.Keys))
                if (!HasCalibLocked(name)) { _calib.Remove(name); _lastRaw.Remove(name); }
            foreach (var kvp in _calib)
            {
                SetFamilyValueLocked(kvp.Key, "_scl", kvp.Value[0]);
                SetFamilyValueLocked(kvp.Key, "_ofs", kvp.Value[1]);
            }
        }

        /// <summary>Počet desetinných míst signálu (default 2). Volat pod _tagsLock.</summary>
        private int DecLocked(string baseId)
            => _decimals.TryGetValue(baseId, out var d) ? d : 2;

        /// <summary>Zdroj zrcadla – DB tag, odvozený signál nebo tag jednotky.</summary>
        private TagDefinition? LookupSource(string id)
        {
            // Mirrors are not consulted, so an alias cannot point to another alias.
            if (_dbTags.TryGetValue(id, out var db)) return db;
            if (_sigTags.TryGetValue(id, out var sig)) return sig;
            if (_unitTags.TryGetValue(id, out var u)) return u;
            return null;
        }

        /// <summary>
        /// Koliduje jméno signálu s existujícím systémovým, connection nebo DB tagem?
        /// Kolize se loguje jen jednou pro každé jméno.
        /// </summary>
        private bool Collides(string id)
        {
            // Signals, mirrors and unit tags are not checked against each other here, only against
            // the three primary stores. Example: an alias equal to another DB tag's name is
            // rejected and logged once.
            if (!_sysTags.ContainsKey(id) && !_connTags.ContainsKey(id) && !_dbTags.ContainsKey(id)) return false;
            if (_sigCollisionLogged.Add(id))
                MyOpcDaServer.Log($"[Signály] Název {id} už má jiný tag – odvozený signál / alias se nevytvoří.");
            return true;
        }

        private void ClearSignalsLocked()
        {
            // Only the tag objects and their indexes are cleared. _decimals, _aliases, _calib,
            // _lastRaw and _signalSpecs are rebuilt or pruned by ApplySignalsLocked, and
            // ReloadFromDatabase resets the license counters itself.
            foreach (var id in _sigTags.Keys) _tags.Remove(id);
            foreach (var id in _mirrors.Keys) _tags.Remove(id);
            foreach (var id in _unitTags.Keys) _tags.Remove(id);
            _unitTags.Clear();
            _sigTags.Clear();
            _mirrors.Clear();
            _sigOf.Clear();
            _sigOrder.Clear();
            _families.Clear();
        }

        /// <summary>
        /// Jméno zrcadla (aliasu) převede na jméno zdrojového tagu; jinak vrací itemId.
        /// </summary>
        public string? ResolveSignalName(string? itemId)
        {
            if (itemId == null) return null;
            lock (_tagsLock)
                return _mirrors.TryGetValue(itemId, out var m) ? m.Source.ItemId : itemId;
        }

        /// <summary>Tag, ke kterému patří tag jednotky ("Output_unit" → "Output"), jinak null.</summary>
        public string? UnitBaseOf(string? itemId)
        {
            // Example: "Sand_unit" returns the stored casing of the DB tag "Sand"; "Silo1_unit"
            // returns "Sand" via the alias table. Neither case checks that a unit tag exists.
            if (itemId == null || !itemId.EndsWith("_unit", StringComparison.OrdinalIgnoreCase)) return null;
            var baseId = itemId.Substring(0, itemId.Length - "_unit".Length);
            lock (_tagsLock)
            {
                if (_dbTags.TryGetValue(baseId, out var t)) return t.ItemId;
                foreach (var be in _aliases)
                    if (string.Equals(be.Value, baseId, StringComparison.OrdinalIgnoreCase)) return be.Key;
            }
            return null;
        }

        /// <summary>Základ signálu a přípona ("Sand_raw" → "Sand", "_raw").
        /// Zrcadlo (alias) vrací příponu "alias", tag jednotky "_unit". Jinak null.</summary>
        public string? SignalBaseOf(string? itemId, out string? suffix)
        {
            suffix = null;
            if (itemId == null) return null;
            lock (_tagsLock)
            {
                // For mirrors the suffix is "alias". A mirror of a unit tag returns the unit's DB
                // tag, and a mirror of a signal returns that signal's base, so "Silo1_raw" →
                // "Sand".
                if (_mirrors.TryGetValue(itemId, out var m))
                {
                    suffix = "alias";
                    if (m.Source is UnitTag unitSource) return unitSource.Source.ItemId;
                    return _sigOf.TryGetValue(m.Source.ItemId, out var srcOrigin) ? srcOrigin.Key : m.Source.ItemId;
                }
                if (_sigOf.TryGetValue(itemId, out var origin)) { suffix = origin.Value; return origin.Key; }
                if (_unitTags.TryGetValue(itemId, out var u)) { suffix = "_unit"; return u.Source.ItemId; }
            }
            return null;
        }

        /// <summary>Zápis do odvozeného signálu: parametry jdou přes <see cref="SignalWriteHook"/>,
        /// ostatní signály jsou jen pro čtení. Vrací false, není-li itemId signál.</summary>
        private bool WriteSignal(string itemId, object? value, string? caller)
        {
            KeyValuePair<string, string> origin;
            TagDefinition tag;
            lock (_tagsLock)
            {
                // Lookups happen under the lock, while the hook is called outside it.
                if (!_sigOf.TryGetValue(itemId, out origin) || !_sigTags.TryGetValue(itemId, out tag!)) return false;
            }
            // Non-parameter signals reject client writes; internal writes return true and are
            // dropped, so a driver cannot overwrite a derived signal through WriteValue.
            if (!Sig.IsParam(origin.Value))
            {
                if (caller != null) throw new InvalidOperationException($"Signál '{tag.ItemId}' je jen pro čtení.");
                return true;
            }

            var hook = SignalWriteHook;
            if (hook == null) throw new InvalidOperationException("Zápis parametrů signálů teď není k dispozici.");
            // The hook gets the base id, the suffix, the uncoerced value, and the caller or
            // "server" for internal writes; any error text becomes an exception.
            var err = hook(origin.Key, origin.Value, value, caller ?? "server");
            if (err != null) throw new InvalidOperationException(err);
            return true;
        }

        // ── Kalibrace ──

        /// <summary>Nastaví kalibraci (hodnota = raw × scl + ofs) a přepočte poslední hodnotu tagu.</summary>
        public void SetCalibration(string baseId, double scl, double ofs)
        {
            lock (_tagsLock)
            {
                // Only bases whose family has an _scl signal accept calibration. Unchanged rounded
                // coefficients return early, so timestamps do not move.
                if (!HasCalibLocked(baseId)) return;              // Bez kalibračních tagů se nic nenastavuje.
                var dec = DecLocked(baseId);
                scl = Sig.Round(scl, Sig.DecimalsOf("_scl", dec));
                ofs = Sig.Round(ofs, Sig.DecimalsOf("_ofs", dec));
                if (_calib.TryGetValue(baseId, out var cur) && cur[0] == scl && cur[1] == ofs) return;
                _calib[baseId] = new[] { scl, ofs };
                SetFamilyValueLocked(baseId, "_scl", scl);
                SetFamilyValueLocked(baseId, "_ofs", ofs);
                // Poslední raw hodnota se přepočte novou kalibrací.
                if (_lastRaw.TryGetValue(baseId, out var raw) && _dbTags.TryGetValue(baseId, out var def) && !def.Unlicensed)
                {
                    def.Value = CoerceValue(Sig.Round(raw * scl + ofs, dec), def.DataType, baseId);
                    def.Timestamp = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Only _scl is checked; a family that has _scl is treated as calibrated.
        /// </summary>
        private bool HasCalibLocked(string baseId)
            => _families.TryGetValue(baseId, out var f) && f.ContainsKey("_scl");

        /// <summary>Zpracování hodnoty z driveru: naplní _raw a je-li kalibrace,
        /// vrátí kalibrovanou hodnotu (raw × scl + ofs). Volat pod _tagsLock.</summary>
        private object? SignalInputLocked(string itemId, object? value)
        {
            // Values for tags without a signal family pass through untouched.
            if (!_families.TryGetValue(itemId, out var f)) return value;
            var dec = DecLocked(itemId);

            // _raw receives the driver value converted to its own type and rounded if numeric, and
            // gets Good quality.
            if (f.TryGetValue("_raw", out var raw) && !raw.Unlicensed)
            {
                var normalized = RawValue(value, raw.DataType);
                raw.Value = normalized is double d ? Sig.Round(d, dec) : normalized;
                raw.Quality = QualityGood;
                raw.Timestamp = DateTime.UtcNow;
            }

            if (value is bool || value is string) return value;
            double x;
            try { x = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return value; }
            x = Sig.Round(x, dec);
            // Without stored coefficients the rounded double is returned, and WriteValue then
            // coerces it to the tag type. Example with 1 decimal, scl 2 and ofs 0.5: 12.34 → 12.3
            // (kept in _lastRaw) → 25.1.
            if (!f.ContainsKey("_scl") || !_calib.TryGetValue(itemId, out var p)) return x;
            _lastRaw[itemId] = x;
            return Sig.Round(x * p[0] + p[1], dec);
        }

        /// <summary>Zpětný přepočet kalibrované hodnoty na hodnotu pro zařízení
        /// ((hodnota − ofs) / scl).</summary>
        private object? SignalToDevice(string itemId, object? value)
        {
            lock (_tagsLock)
            {
                // Passes the value through when there is no calibration, and when scl is 0, which
                // avoids a division by zero. Example: scl 2, ofs 1, value 21 → 10.
                if (!HasCalibLocked(itemId) || !_calib.TryGetValue(itemId, out var p) || p[0] == 0) return value;
                if (value is bool || value is string) return value;
                try { return (Convert.ToDouble(value, CultureInfo.InvariantCulture) - p[1]) / p[0]; }
                catch { return value; }
            }
        }

        /// <summary>Zpětný přepočet kalibrované hodnoty zadané textem; nečíselný text vrací beze změny.</summary>
        public string? CalibratedToDevice(string itemId, string value)
        {
            // A comma is read as the decimal point, so "21,5" parses as 21.5. Because
            // SignalToDevice returns the double even without calibration, the result is "21.5" in
            // that case too. Text such as "1,234.5" fails to parse and is returned unchanged.
            if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return value;
            var conv = SignalToDevice(itemId, d);
            return conv is double c ? c.ToString("R", CultureInfo.InvariantCulture) : value;
        }

        /// <summary>Nastaví hodnotu signálu z rodiny s kvalitou Good. Volat pod _tagsLock.</summary>
        private void SetFamilyValueLocked(string baseId, string suffix, object? value)
        {
            // Unchanged value and Good quality return early, so timestamps move only on a real
            // change; missing or unlicensed signals are ignored.
            if (!_families.TryGetValue(baseId, out var f) || !f.TryGetValue(suffix, out var sig) || sig.Unlicensed) return;
            if (Equals(sig.Value, value) && sig.Quality == QualityGood) return;
            sig.Value = value;
            sig.Quality = QualityGood;
            sig.Timestamp = DateTime.UtcNow;
        }

        /// <summary>Převod hodnoty z driveru na typ _raw signálu (text, bool nebo double).</summary>
        private static object? RawValue(object? raw, VarEnum vt)
        {
            // String signals get the invariant text form, and null gives "".
            if (vt == VarEnum.VT_BSTR) return raw != null ? Convert.ToString(raw, CultureInfo.InvariantCulture)! : "";
            if (vt == VarEnum.VT_BOOL)
            {
                if (raw is bool b) return b;
                var s = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
                // Only "1" or "true" in any case count as true.
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (raw is bool r) return r ? 1.0 : 0.0;
            if (raw is string t) return double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0.0;
            try { return Convert.ToDouble(raw, CultureInfo.InvariantCulture); }
            catch { return 0.0; }
        }

        /// <summary>Nastaví hodnotu signálu. Nezměněnou hodnotu/kvalitu nepřepisuje.</summary>
        public void SetSignal(string baseId, string suffix, object? value, short quality = QualityGood)
        {
            lock (_tagsLock)
            {
                // Unknown bases or suffixes and unlicensed signals are silently ignored.
                if (!_families.TryGetValue(baseId, out var f) || !f.TryGetValue(suffix, out var sig) || sig.Unlicensed) return;
                // Equals compares the boxed values including their type, so an int 1 replacing a
                // double 1.0 still counts as a change and moves the timestamp.
                if (Equals(sig.Value, value) && sig.Quality == quality) return;
                sig.Value = value;
                sig.Quality = quality;
                sig.Timestamp = DateTime.UtcNow;
            }
        }

        private void PropagateSignalQuality(string itemId, short quality)
        {
            // Called from SetQuality under _tagsLock; tags without a signal family are skipped.
            if (!_families.TryGetValue(itemId, out var f)) return;
            // _raw přebírá kvalitu tagu.
            if (f.TryGetValue("_raw", out var raw) && !raw.Unlicensed)
                raw.Quality = quality;
            // _con: true, je-li kvalita tagu Good; sám má vždy kvalitu Good.
            if (f.TryGetValue("_con", out var health) && !health.Unlicensed)
            {
                // Bitwise test against the Good constant: QualityGood gives true, while QualityBad
                // and QualityBadConfigError give false.
                var connected = (quality & QualityGood) == QualityGood;
                if (!Equals(health.Value, connected) || health.Quality != QualityGood)
                {
                    health.Value = connected;
                    health.Quality = QualityGood;
                    health.Timestamp = DateTime.UtcNow;
                }
            }
        }

        /// <summary>Licencované signály rodiny: (celé ID, přípona).</summary>
        public List<KeyValuePair<string, string>> GetSignalItems(string baseId)
        {
            var list = new List<KeyValuePair<string, string>>();
            lock (_tagsLock)
            {
                // Only licensed signals are listed, in the family dictionary's enumeration order;
                // an unknown base gives an empty list.
                if (!_families.TryGetValue(baseId, out var f)) return list;
                foreach (var kvp in f)
                    if (!kvp.Value.Unlicensed) list.Add(new KeyValuePair<string, string>(kvp.Value.ItemId, kvp.Key));
            }
            return list;
        }
    }
}
