/*
 * Copies tag values from the address space into a set of archive targets, using three background
 * threads. The sampler thread reloads the settings from the configuration database every few
 * cycles. It then decides for each configured tag, and for each member of a block, whether a
 * sample is due by interval, by change or by both, and appends it to the bounded queue of every
 * enabled target. The writer thread takes batches from those queues and writes them. On a failed
 * write it puts the batch back at the front, waits longer before each retry and recreates the
 * target; it also runs hourly retention and the disk guard. The stats thread publishes the SQLite
 * target's state as Server.* tags and sets the low-disk flag that the writer's disk guard acts on.
 * _config is read by all three threads, _targets is guarded by _targetsLock, each queue by its own
 * lock, and _statusSnapshot is replaced as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DormeLor;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers.Core;
using DormeLor.Drivers.Output.Archive;

namespace DormeLor.Drivers.Output
{
    /// <summary>
    /// Datový zápis: vzorkuje označené tagy a odkládá je do front všech
    /// zapnutých cílů archivu, odkud se po dávkách zapisují.
    ///
    /// Dvojí vzorkování
    ///   Interval   – vzorek jde do databáze vždy, když vypršel interval. Tím
    ///                 získáme plochý časový rastr pro grafy.
    ///   Při změně  – vzorek jde do databáze jen tehdy, když se tag změnil
    ///                 o víc než povolenou odchylku. Pevné hodnoty se tak ve
    ///                 sloupci neopakují dokola.
    ///   Interval + při změně – zachyceny i změny mezi intervaly.
    ///
    /// Při výpadku cíle zůstávají vzorky ve frontě a pošlou se, až se spojení
    /// vrátí.
    /// </summary>
    public class ArchiveDriver : IDriver
    {
        /// <summary>
        /// Supplies the live tag values read while sampling, resolves external names and block
        /// members, and receives the Server.* status tags written by the stats loop.
        /// </summary>
        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Called on every sample cycle; when it is null or returns null, SampleOnce returns at
        /// once, so no configuration is loaded and nothing is sampled.
        /// </summary>
        private readonly Func<ConfigDatabase> _dbProvider;

        /// <summary>
        /// Start creates all three threads; IsHealthy checks only the sampling and writing threads.
        /// </summary>
        private Thread _sampleThread;
        private Thread _writeThread;
        private Thread _statsThread;
        /// <summary>
        /// Stop clears _running, which ends all three loops; _paused makes the sampler idle and the
        /// writer skip flushes, but neither loop exits.
        /// </summary>
        private volatile bool _running;
        private volatile bool _paused;
        /// <summary>
        /// Running after Start or Resume, Error after a failed sample cycle, back to Running after
        /// the next good cycle unless Paused, and Stopped after Stop.
        /// </summary>
        private DriverState _state = DriverState.Stopped;

        /// <summary>
        /// _successCount counts completed sample cycles; _errorCount counts failed sample cycles,
        /// exceptions escaping a flush and every failed batch write.
        /// </summary>
        private long _successCount;
        private long _errorCount;
        /// <summary>
        /// Set both by a completed sample cycle and by a successful batch write, so it holds
        /// whichever happened last.
        /// </summary>
        private DateTime? _lastSuccessTime;
        /// <summary>
        /// Filled by FlushOnce from the targets' Online flags; a target that has not yet written
        /// successfully counts as failed, because Online starts false.
        /// </summary>
        private int _lastCycleConnectedConnectionCount;
        private int _lastCycleFailedConnectionCount;
        /// <summary>
        /// Filled by SampleOnce: good means a selected tag that has a value, whether or not it was
        /// written this cycle; bad means a tag missing from the address space or holding null.
        /// </summary>
        private int _lastCycleGoodTagCount;
        private int _lastCycleBadTagCount;
        
        /// <summary>
        /// Sleep between sample cycles, so interval and change checks both work at about one-second
        /// granularity.
        /// </summary>
        private const int SampleTickMs = 1000;   // rastr předání vzorků
        private const int WriteTickMs = 500;     // kadence zápisu do cílů
        /// <summary>
        /// Upper bound of the retry pause after failed writes; FlushOnce also treats a pending
        /// retry time further ahead than this as a backward clock jump.
        /// </summary>
        private const int MaxBackoffSec = 60;
      
        /// <summary>
        /// Swapped as a whole by ReloadConfig on the sample thread and read by the writer and stats
        /// threads; a failed reload leaves the previous value in place.
        /// </summary>
        private ArchiveConfig _config;
        /// <summary>
        /// Per-tag rows from the configuration database, read by key (isEnable, opcItemId,
        /// intervalSec, mode, deadband, tagId) through the Get helpers.
        /// </summary>
        private List<Dictionary<string, object>> _tagConfig;
        /// <summary>
        /// Counts sample cycles that reached the database since the last reload; when it reaches
        /// ReloadEveryCycles, a reload is due.
        /// </summary>
        private int _cyclesSinceReload;
        private const int ReloadEveryCycles = 5;   // ~5 s při rastru 1 s
        /// <summary>
        /// SampleOnce clears the flag before it reloads, so a request that arrives during a reload
        /// causes another reload on the next cycle.
        /// </summary>
        private volatile bool _forceReload;

        /// <summary>
        /// Vynutí okamžité načtení konfigurace archivu při dalším vzorku.
        /// </summary>
        public void RequestConfigReload()
        {
            // The flag is only consumed on a sample cycle in which the database provider returns a
            // database.
            _forceReload = true;
        }
        /// <summary>
        /// Number of selected tags (enabled and with a non-empty item id) in the last cycle, or
        /// zero when archiving is disabled; exposed as TagCount.
        /// </summary>
        private volatile int _archivedTagCount;

        /// <summary>Vzorků předaných do cílů – pro diagnostiku provozu.</summary>
        private long _samplesTaken;

        // Fronta má konečnou délku, nejstarší vzorky se zahazují.

        // Ochrana disku. Klesne-li volné místo pod mez, lokální archiv si
        // místo uvolní sám smazáním nejstarších záznamů.
        private const long DiskMinFreeBytes = 256L * 1024 * 1024;   // absolutní mez
        /// <summary>
        /// The effective threshold is the larger of the two limits. On a 100 GB volume, 3 % is 3
        /// GB, so 3 GB applies. On a 4 GB volume, 3 % is about 123 MB, so the 256 MB floor applies.
        /// </summary>
        private const double DiskMinFreeFraction = 0.03;             // 3 % svazku
        /// <summary>
        /// GuardDisk deletes nothing while the SQLite file reports at least this much reusable free
        /// space inside itself.
        /// </summary>
        private const long ReuseHeadroomBytes = 16L * 1024 * 1024;   // rezerva při uvolňování
        /// <summary>
        /// Written by the stats loop about every five seconds and read by GuardDisk on the writer
        /// thread. It can be true only when archiving and the SQLite target are both enabled and
        /// the disk query succeeded.
        /// </summary>
        private volatile bool _diskLow;

        /// <summary>
        /// Period of the stats loop. CountEverySec sets both how often the record count is
        /// refreshed and the minimum gap between disk-guard runs.
        /// </summary>
        private const int StatsTickMs = 5000;
        private const int CountEverySec = 60;
        /// <summary>
        /// Keyed by item id, ignoring case. Holds the last written value and next due time for
        /// plain tags and block members alike, and is used only from the sample thread.
        /// </summary>
        private readonly Dictionary<string, TagRuntime> _tagState = new Dictionary<string, TagRuntime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only enabled targets. The list is guarded by _targetsLock and each target's queue
        /// by locking the queue itself; where both locks are held, _targetsLock is always taken
        /// first.
        /// </summary>
        private readonly List<TargetRuntime> _targets = new List<TargetRuntime>();
        private readonly object _targetsLock = new object();

        /// <summary>Stav cílů pro stavové tagy – při každém zápisu se nahradí celý.</summary>
        private volatile List<ArchiveTargetStatus> _statusSnapshot = new List<ArchiveTargetStatus>();

        /// <summary>Stav cílu pro diagnostické stránky a stavové tagy v prostoru adres.</summary>
        public IList<ArchiveTargetStatus> GetStatusSnapshot() => _statusSnapshot;

        // Čas poslední údržby/kontroly disku. Posun hodin zpět se ošetřuje
        // vynulováním.
        private DateTime _lastPurgeUtc = DateTime.MinValue;
        /// <summary>
        /// Start times of the last disk-guard run and the last retention run. Starting at MinValue
        /// makes the first check due immediately.
        /// </summary>
        private DateTime _lastDiskGuardUtc = DateTime.MinValue;

        /// <summary>
        /// Only stores the dependencies; nothing runs until Start.
        /// </summary>
        public ArchiveDriver(AddressSpace addressSpace,
            Func<ConfigDatabase> dbProvider = null)
        {
            _addressSpace = addressSpace;
            _dbProvider   = dbProvider;
        }

        /// <summary>
        /// Used in the Start banner and in the log lines of Pause and Resume.
        /// </summary>
        public string Name => "Archive_Writer";
        public DriverCategory Category => DriverCategory.Output;
        /// <summary>
        /// Healthy only while running, in the Running state, and with the sampling and writing
        /// threads alive; a Paused or Error state reports unhealthy.
        /// </summary>
        public bool IsHealthy =>
            _running
            && _state == DriverState.Running
            && _sampleThread != null && _sampleThread.IsAlive
            && _writeThread != null && _writeThread.IsAlive;

        public long SuccessCount { get { return _successCount; } }
        public long ErrorCount { get { return _errorCount; } }
        public DateTime? LastSuccessTime { get { return _lastSuccessTime; } }
        public DriverState State { get { return _state; } }
        /// <summary>
        /// Counts the enabled targets currently built, whether they are online or not.
        /// </summary>
        public int ConnectionCount { get { lock (_targetsLock) { return _targets.Count; } } }
        public int TagCount { get { return _archivedTagCount; } }
        public int LastCycleConnectedConnectionCount{ get { return _lastCycleConnectedConnectionCount; } }
        public int LastCycleFailedConnectionCount { get { return _lastCycleFailedConnectionCount; } }
        public int LastCycleGoodTagCount { get { return _lastCycleGoodTagCount; } }
        public int LastCycleBadTagCount { get { return _lastCycleBadTagCount; } }
        /// <summary>Celkem vzorků předaných do cílů od spuštění.</summary>
        public long SamplesTaken { get { return System.Threading.Interlocked.Read(ref _samplesTaken); } }
        /// <summary>Je archivace zapnuta?</summary>
        public bool ArchivingEnabled { get { return _config != null && _config.Enabled; } }

        // ------------------------------------------------------------------
        // Vzorkování
        // ------------------------------------------------------------------

        /// <summary>Co se zapsalo naposledy – za tím se porovnává další vzorek.</summary>
        private sealed class TagRuntime
        {
            /// <summary>
            /// NextDueUtc is when interval sampling fires next. LastNumeric and LastText hold the
            /// last value actually enqueued, and HasLast stays false until the first one.
            /// </summary>
            public DateTime NextDueUtc;
            public double? LastNumeric;
            public string LastText;
            public bool HasLast;
        }

        /// <summary>Vnitřní stav jednoho cíle – fronta a údržba zápisu.</summary>
        private sealed class TargetRuntime
        {
            public ArchiveTargetConfig Config;
            public IArchiveTarget Target;
            /// <summary>
            /// Pending samples, oldest first. Capped at QueueLimit by dropping from the front, and
            /// each drop is counted in Dropped.
            /// </summary>
            public readonly LinkedList<ArchiveSample> Queue = new LinkedList<ArchiveSample>();
            public long Written;
            public long Dropped;
            public long FailedBatches;
            public DateTime? LastWriteUtc;   // UTC; null = ještě nic nešlo
            public bool Online;
            public string LastError = "";
            public int ConsecutiveFailures;  // pro prodlužování pauzy při opakování chyby
            /// <summary>
            /// Earliest time of the next write attempt; it is reset to MinValue after every
            /// successful write, which means no pause.
            /// </summary>
            public DateTime NextAttemptUtc = DateTime.MinValue;
        }

        // ------------------------------------------------------------------
        // Start / zastavení
        // ------------------------------------------------------------------

        public void Start()
        {
            // The banner uses local time, while the loops work in UTC.
            Console.WriteLine(string.Format("[{0:HH:mm:ss.fff}] ▶ OUTPUT DRIVER:  {1}  (tik={2}ms)",
                              DateTime.Now, Name, SampleTickMs));
            // _running is set before the threads start, so each loop's while condition holds on
            // its first check.
            _running = true;
            _state = DriverState.Running;

            // All three are background threads and do not keep the process alive; the writer's
            // final flush depends on Stop clearing _running while the process is still up.
            _sampleThread = new Thread(SampleLoop) { IsBackground = true, Name = "Archive_Sampler" };
            _sampleThread.Start();

            _writeThread = new Thread(WriteLoop) { IsBackground = true, Name = "Archive_Writer" };
            _writeThread.Start();

            _statsThread = new Thread(StatsLoop) { IsBackground = true, Name = "Archive_Stats" };
            _statsThread.Start();
        }

        // ------------------------------------------------------------------
        // Stav archivu (SQLite) jako OPC tagy pro HMI
        // ------------------------------------------------------------------

        /// <summary>
        /// Publikuje stav lokálního archivu jako tagy v prostoru Server.*.
        /// HMI si je přečte normálním OPC čtením – stejně jako ostatní tagy serveru.
        /// </summary>
        private void StatsLoop()
        {
            // COUNT přes stovky tis. řádků bere i pár sekund, proto se volá
            // zřídkakdy a výsledky se drží v cache.
            string cachedPath = null;
            // The cached values carry over between cycles and are refreshed only on their own
            // schedules, so the published record count can be up to a minute old.
            long cachedCount = 0;
            DateTime? cachedLast = null;
            DateTime nextCountUtc = DateTime.MinValue;
            // Only its parity matters: the last record is refreshed on even cycles, about every
            // ten seconds at the five-second period.
            int cycleNo = 0;

            while (_running)
            {
                try
                {
                    // _config is read once, so the whole cycle works on one settings object even
                    // if the sampler swaps it meanwhile.
                    ArchiveConfig cfg = _config;
                    ArchiveTargetConfig t = cfg?.GetTarget("sqlite");
                    // The status tags describe only the target of kind sqlite. If archiving or
                    // that target is disabled, the status reads disabled and the low-disk flag is
                    // cleared.
                    bool enabled = cfg != null && cfg.Enabled && t != null && t.Enabled;
                    string file  = SqliteArchiveTarget.ResolvePath(t?.FilePath);
                    string table = ArchiveStatusTags.SafeTable(t?.Table);

                    // A different database file clears the caches and forces an immediate count,
                    // so figures from the old file are not published for the new one.
                    if (!string.Equals(file, cachedPath, StringComparison.Ordinal))
                    {
                        cachedPath = file; cachedCount = 0; cachedLast = null;
                        nextCountUtc = DateTime.MinValue;
                    }

                    DateTime now = DateTime.UtcNow;

                    // Poslední záznam se zjišťuje každý druhý cyklus...
                    if (cycleNo % 2 == 0)
                    {
                        // Errors are swallowed, so a file that cannot be read keeps the previous
                        // value.
                        try { cachedLast = ArchiveStatusTags.LastRecordUtc(file, table); }
                        catch { }
                    }

                    // ...přesný COUNT jen jednou za minutu.
                    if (now >= nextCountUtc)
                    {
                        try { cachedCount = ArchiveStatusTags.CountRecords(file, table); }
                        catch { }
                        // The next count is scheduled even when this count failed, so a failing
                        // file is retried only once a minute.
                        nextCountUtc = now.AddSeconds(CountEverySec);
                    }

                    cycleNo++;

                    // Takes the sqlite entry from the writer's latest snapshot; null means that
                    // target has not been built or is no longer in the target list.
                    ArchiveTargetStatus st = (_statusSnapshot ?? new List<ArchiveTargetStatus>())
                        .FirstOrDefault(s => string.Equals(s.Kind, "sqlite",
                                             StringComparison.OrdinalIgnoreCase));

                    bool running;
                    string statusText;
                    // Order matters: disabled wins, then a missing target, then any last error,
                    // then no write yet (where running follows the Online flag), and only
                    // otherwise OK.
                    if (!enabled) { running = false; statusText = "Vypnuto"; }
                    else if (st == null) { running = false; statusText = "Spouští se"; }
                    else if (!string.IsNullOrEmpty(st.LastError))
                        { running = false; statusText = "Chyba: " + st.LastError; }
                    else if (!st.LastWriteUtc.HasValue)
                        { running = st.Online; statusText = "Čeká na první zápis"; }
                    else
                        { running = true; statusText = "OK"; }

                    // Stav disku – málo volného místa zapne ochranu disku.
                    long freeB, totalB;
                    bool freeOk = ArchiveStatusTags.DiskSpace(file, out freeB, out totalB);
                    // Example: 2 GB free on a 100 GB volume is below max(256 MB, 3 GB), so the
                    // flag is set and GuardDisk may start deleting; with 5 GB free, it is not set.
                    _diskLow = enabled && freeOk && totalB > 0 &&
                               freeB < Math.Max(DiskMinFreeBytes,
                                                (long)(totalB * DiskMinFreeFraction));
                    // The low-disk text replaces only an OK or waiting status; disabled, starting
                    // and error texts are kept.
                    if (_diskLow && running)
                    {
                        statusText = "Málo místa na disku – nejstarší záznamy se mažou";
                    }

                    AddressSpace s = _addressSpace;
                    if (s != null)
                    {
                        s.WriteValue("Server.ArchiveSqliteRunning", running, null);
                        s.WriteValue("Server.ArchiveSqliteStatus", statusText, null);
                        s.WriteValue("Server.ArchiveSqliteRecords", (double)cachedCount, null);
                        // The last record is shown in local time with a fixed invariant format, or
                        // as an empty string when none is known. The age tag that follows is
                        // clamped to the range 0 to int.MaxValue, so a record stamped in the
                        // future reads 0.
                        s.WriteValue("Server.ArchiveSqliteLastRecord",
                            cachedLast.HasValue ? cachedLast.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : "", null);
                        // Jak dávno byl poslední záznam zapsán – pro kontrolu čerstvosti dat v HMI (-1 = archív nemá data).
                        s.WriteValue("Server.ArchiveSqliteLastRecordAgeSec", cachedLast.HasValue
                            ? (int)Math.Max(0, Math.Min(int.MaxValue, (now - cachedLast.Value).TotalSeconds))
                            : -1, null);
                        // Queue depth comes from the writer's snapshot, so it can be one write
                        // tick old; it is zero when the target is missing.
                        s.WriteValue("Server.ArchiveSqliteQueue", st != null ? st.QueueDepth : 0, null);
                        s.WriteValue("Server.ArchiveSqliteSizeMB",
                            Math.Round(ArchiveStatusTags.DbSizeBytes(file) / (1024.0 * 1024.0), 2), null);
                        // Free space in MB and the percentage are both -1 when the disk query
                        // failed.
                        s.WriteValue("Server.ArchiveDiskFreeMB",
                            freeOk ? Math.Round(freeB / (1024.0 * 1024.0), 0) : -1, null);
                        s.WriteValue("Server.ArchiveDiskFreePct",
                            freeOk ? Math.Round(100.0 * freeB / totalB, 1) : -1, null);
                    }
                }
                catch (Exception e)
                {
                    // Any exception skips the rest of this cycle, but the loop goes on.
                    MyOpcDaServer.Log("[ArchiveDriver] Stavové tagy: " + e.Message);
                }

                // Mezi cykly spí s výhledem na stop.
                for (int i = 0; i < StatsTickMs / 250 && _running; i++)
                    Thread.Sleep(250);
            }
        }
        /// <summary>
        /// Runs SampleOnce about once per second. While paused it polls every 100 ms instead, and
        /// an exception is counted and logged without ending the loop.
        /// </summary>
        private void SampleLoop()
        {
            while (_running)
            {
                try
                {
                    // continue skips the one-second sleep, so a Resume takes effect within about
                    // 100 ms.
                    if (_paused) { Thread.Sleep(100); continue; }

                    SampleOnce();
                    Interlocked.Increment(ref _successCount);
                    _lastSuccessTime = DateTime.UtcNow;
                    // A good cycle moves Error back to Running but never overrides Paused.
                    if (_state != DriverState.Paused)
                    {
                        _state = DriverState.Running;
                    }
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _errorCount);
                    _state = DriverState.Error;
                    MyOpcDaServer.Log("[ArchiveDriver] Chyba vzorkování: " + ex.Message);
                }

                // The sleep is fixed and comes after the work, so the real period is one second
                // plus the time the cycle took.
                Thread.Sleep(SampleTickMs);
            }
        }

        /// <summary>Vezme vzorek všech zapnutých tagů a předá jej do front dle konfigurace každého tagu.</summary>
        private void SampleOnce()
        {
            // The provider is called again on every cycle, so the database it returns may differ
            // between cycles.
            ConfigDatabase db = _dbProvider != null ? _dbProvider() : null;
            if (db == null) return;

            _cyclesSinceReload++;
            // Reloads on the first run, on request, or every fifth cycle: the counter is raised
            // first, reaches 5 on the fifth call and is reset to 0.
            if (_config == null || _tagConfig == null || _forceReload
                || _cyclesSinceReload >= ReloadEveryCycles)
            {
                _forceReload = false;
                _cyclesSinceReload = 0;
                ReloadConfig(db);
            }
            // If the first load failed, there is nothing to sample yet; later failures keep the
            // previous settings.
            if (_config == null || _tagConfig == null) return;
            // With archiving disabled, the tag counters are zeroed and no sample is taken this
            // cycle.
            if (!_config.Enabled)
            {
                _archivedTagCount = 0;
                _lastCycleGoodTagCount = 0;
                _lastCycleBadTagCount = 0;
                return;
            }

            // One timestamp is used for all due checks in this cycle; the sample's own timestamp
            // comes from the server clock instead.
            DateTime now = DateTime.UtcNow;
            int selected = 0;
            int good = 0;
            int bad = 0;

            // First pass: each configured row is sampled as a plain tag.
            foreach (Dictionary<string, object> cfg in _tagConfig)
            {
                if (!GetBool(cfg, "isEnable")) continue;
                string itemId = GetStr(cfg, "opcItemId");
                if (string.IsNullOrWhiteSpace(itemId)) continue;
                selected++;

                TagDefinition tag = _addressSpace.GetTag(itemId);
                if (tag == null || tag.Value == null)
                {
                    bad++;
                    continue;
                }

                TagRuntime st;
                if (!_tagState.TryGetValue(itemId, out st))
                {
                    // A new state is due at once and has no last value, so the first reading is
                    // written in modes 0, 1 and 2.
                    st = new TagRuntime { NextDueUtc = now };
                    _tagState[itemId] = st;
                }

                // The interval is the row's value, or the global IntervalSec when the row's value
                // is zero, negative or missing, and never below one second; for example, a row
                // value of 0 with a global value of 0 gives 1.
                int interval = GetInt(cfg, "intervalSec");
                if (interval <= 0) interval = _config.IntervalSec;
                if (interval < 1) interval = 1;
                // A due time more than one interval ahead can only come from the clock moving
                // back, so it is pulled back to now instead of stalling the tag.
                if (st.NextDueUtc > now.AddSeconds(interval))
                    st.NextDueUtc = now;

                // Mode 0 is interval only, 1 is change only and 2 is both. Any other value makes
                // neither check fire, so the tag is counted as good but never written.
                int mode = GetInt(cfg, "mode");
                // A missing or unparsable deadband means any change counts.
                double deadband = GetDouble(cfg, "deadband") ?? 0.0;

                double? num;
                string text;
                DescribeValue(tag.Value, out num, out text);

                // Dva nezávislé způsoby: interval propustí vzorek po uplynutí intervalu,
                // při změně jen vzorek odlišný od toho, co bylo naposledy zapsáno.
                bool dueByInterval = (mode == 0 || mode == 2) && now >= st.NextDueUtc;
                // Example in mode 1 with deadband 0.5 and 10.0 last written: a reading of 10.4 is
                // skipped, while 10.6 is written and becomes the new reference.
                bool dueByChange   = (mode == 1 || mode == 2) && HasChanged(st, num, text, deadband);

                if (!dueByInterval && !dueByChange)
                {
                    // Skipped tags count as good, because their value exists and simply is not
                    // due.
                    good++;
                    continue;
                }

                // Plain tags are archived under their external name plus the suffix _val. The same
                // sample object goes to every target's queue; when there are no targets, it is
                // kept nowhere.
                Enqueue(new ArchiveSample
                {
                    TagId        = GetInt(cfg, "tagId"),
                    OpcItemId    = _addressSpace.ExternalName(itemId) + "_val",
                    TimestampUtc = Config.TimeSync.ServerClock.UtcNow,   // archivní čas ze serverových hodin
                    NumericValue = num,
                    TextValue    = text,
                    Quality      = Config.TimeSync.ServerClock.ArchiveQuality(tag.Quality),
                    DataType     = tag.DataType.ToString()
                });

                // The reference value and the due time move only when a sample is enqueued, so
                // slow drift adds up: with deadband 0.5 and steps of 0.2, the third step (0.6 in
                // total) is written.
                st.LastNumeric = num;
                st.LastText = text;
                st.HasLast = true;
                st.NextDueUtc = now.AddSeconds(interval);
                good++;
                Interlocked.Increment(ref _samplesTaken);
            }

            // Signály bloků. Každý člen bloku je uložen jako vlastní řádek.
            foreach (Dictionary<string, object> cfg in _tagConfig)
            {
                // Second pass over the same rows: each row's block members are sampled too, even
                // if the parent was missing or null in the first pass.
                if (!GetBool(cfg, "isEnable")) continue;
                string parentId = GetStr(cfg, "opcItemId");
                if (string.IsNullOrWhiteSpace(parentId)) continue;

                List<KeyValuePair<string, string>> members =
                    _addressSpace.GetSignalItems(parentId);
                // Members share the parent row's interval, mode, deadband and tagId.
                if (members.Count == 0) continue;

                int interval = GetInt(cfg, "intervalSec");
                if (interval <= 0) interval = _config.IntervalSec;
                if (interval < 1) interval = 1;
                int mode = GetInt(cfg, "mode");
                double deadband = GetDouble(cfg, "deadband") ?? 0.0;

                foreach (KeyValuePair<string, string> m in members)
                {
                    // Only members whose value is _raw keep the row's mode and deadband; all
                    // others are forced to change-only with a zero deadband.
                    bool raw = m.Value == "_raw";
                    SampleSignal(m.Key, GetInt(cfg, "tagId"),
                        raw ? mode : 1, interval, raw ? deadband : 0.0,
                        now);
                }
            }

            // Block members are not included in these counters.
            _archivedTagCount = selected;
            _lastCycleGoodTagCount = good;
            _lastCycleBadTagCount = bad;
        }

        /// <summary>Vzorkuje jeden signál bloku – má svůj rastr a vlastní poslední hodnotu.</summary>
        private void SampleSignal(string itemId, int tagId, int mode, int intervalSec,
                                  double deadband, DateTime now)
        {
            // Missing or null members are skipped without counting as bad. In change-only mode, a
            // member is also skipped unless both 0xC0 quality bits are set; this happens before
            // any state is created, so its reference value stays unchanged.
            TagDefinition tag = _addressSpace.GetTag(itemId);
            if (tag == null || tag.Value == null) return;

            // „Jen při změně" jen když je kvalita hodnoty dobrá.
            if ((tag.Quality & 0xC0) != 0xC0 && mode == 1) return;

            TagRuntime st;
            if (!_tagState.TryGetValue(itemId, out st))
            {
                st = new TagRuntime { NextDueUtc = now };
                _tagState[itemId] = st;
            }
            // Same backward-clock correction as for plain tags.
            if (st.NextDueUtc > now.AddSeconds(intervalSec))
                st.NextDueUtc = now;

            double? num;
            string text;
            DescribeValue(tag.Value, out num, out text);

            bool dueByInterval = (mode == 0 || mode == 2) && now >= st.NextDueUtc;
            bool dueByChange   = (mode == 1 || mode == 2)
                                 && HasChanged(st, num, text, deadband);

            if (!dueByInterval && !dueByChange) return;

            // Members are archived under their external name, without the _val suffix used for
            // plain tags.
            Enqueue(new ArchiveSample
            {
                TagId        = tagId,
                OpcItemId    = _addressSpace.ExternalName(itemId),
                TimestampUtc = Config.TimeSync.ServerClock.UtcNow,
                NumericValue = num,
                TextValue    = text,
                Quality      = Config.TimeSync.ServerClock.ArchiveQuality(tag.Quality),
                DataType     = tag.DataType.ToString()
            });

            // As for plain tags, the reference and the due time advance only after a sample has
            // been enqueued.
            st.LastNumeric = num;
            st.LastText = text;
            st.HasLast = true;
            st.NextDueUtc = now.AddSeconds(intervalSec);
            Interlocked.Increment(ref _samplesTaken);
        }

        /// <summary>Liší-li se vzorek od posledně zapsaného o víc než povolenou odchylku.</summary>
        private static bool HasChanged(TagRuntime st, double? num, string text, double deadband)
        {
            // A tag with no reference value always counts as changed.
            if (!st.HasLast) return true;
            // A numeric reading is compared by value, and counts as changed if the last written
            // value had no number. A non-numeric reading is compared as text, ordinal and
            // case-sensitive.
            if (num.HasValue)
            {
                if (!st.LastNumeric.HasValue) return true;
                // The deadband is taken as an absolute value, so a negative setting acts like its
                // positive value; a difference exactly equal to the deadband is not a change.
                return Math.Abs(num.Value - st.LastNumeric.Value) > Math.Abs(deadband);
            }
            // Textové stavy a řetězce – chceme mezi nimi vidět každou změnu.
            return !string.Equals(st.LastText, text, StringComparison.Ordinal);
        }

        /// <summary>Přiřadí vzorek do front cílů. Nejstarší vzorky se zahazují, fronta má konečnou paměť.</summary>
        private void Enqueue(ArchiveSample sample)
        {
            // _targetsLock is held for the whole fan-out, so a rebuild cannot swap targets
            // halfway; each queue lock is taken inside it.
            lock (_targetsLock)
            {
                foreach (TargetRuntime t in _targets)
                {
                    lock (t.Queue)
                    {
                        t.Queue.AddLast(sample);
                        // Example: with QueueLimit 1000 and 1000 samples queued, adding one
                        // removes the oldest and raises Dropped by 1; a limit of zero or less
                        // empties the queue at once.
                        while (t.Queue.Count > _config.QueueLimit)
                        {
                            t.Queue.RemoveFirst();
                            t.Dropped++;
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // Konfigurace cílů – načítá se z konfigurační databáze
        // ------------------------------------------------------------------

        private void ReloadConfig(ConfigDatabase db)
        {
            // Settings and tag rows are both loaded before anything is assigned, so a failure in
            // either leaves the previous pair and the current targets unchanged.
            ArchiveConfig cfg;
            List<Dictionary<string, object>> tags;
            try
            {
                cfg = ArchiveConfig.Load(db);
                tags = db.GetArchiveSettings();
            }
            catch (Exception e)
            {
                MyOpcDaServer.Log("[ArchiveDriver] Načtení konfigurace selhalo: " + e.Message);
                return;
            }
            // Targets are rebuilt on every reload, but those with an unchanged connection keep
            // their instance and queue.
            _config = cfg;
            _tagConfig = tags;
            RebuildTargets(cfg);
        }

        /// <summary>
        /// Postaví cíle podle současné konfigurace. Cíl se spojením, které se nezměnilo,
        /// zůstane spojený; cíl se změněným spojením se vytvoří znovu a převezme
        /// frontu – změna nastavení nezpůsobí ztrátu vzorků.
        /// </summary>
        private void RebuildTargets(ArchiveConfig cfg)
        {
            lock (_targetsLock)
            {
                // Collects the new target list in configuration order.
                var fresh = new List<TargetRuntime>();
                foreach (ArchiveTargetConfig tc in cfg.Targets)
                {
                    // With archiving disabled every entry is skipped, so all existing targets end
                    // up removed and disposed.
                    if (tc == null || !tc.Enabled || !cfg.Enabled) continue;

                    // An existing runtime is matched to the entry by Kind only, ignoring case.
                    TargetRuntime keep = _targets.Find(x =>
                        string.Equals(x.Config.Kind, tc.Kind, StringComparison.OrdinalIgnoreCase));
                    // Same connection parameters: the running instance, its queue and its counters
                    // stay, and only the other settings are replaced.
                    if (keep != null && SameConnection(keep.Config, tc))
                    {
                        keep.Config = tc;    // převezme ostatní nastavení
                        fresh.Add(keep);
                        continue;
                    }

                    // An unknown kind gives null and is skipped with a log line; an existing
                    // runtime of that kind is then disposed below, because it is not carried over.
                    IArchiveTarget inst = ArchiveConfig.CreateTarget(tc);
                    if (inst == null)
                    {
                        MyOpcDaServer.Log("[ArchiveDriver] Neznámý typ cíle: " + tc.Kind);
                        continue;
                    }

                    var tr = new TargetRuntime { Config = tc, Target = inst };
                    // When the connection changed, the new runtime takes over the pending samples
                    // in order, together with the counters, and the old instance is disposed.
                    if (keep != null)
                    {
                        // Přebere frontu zavřeného cíle ve stejném pořadí.
                        lock (keep.Queue)
                        {
                            foreach (ArchiveSample s in keep.Queue)
                                tr.Queue.AddLast(s);
                        }
                        tr.Written = keep.Written;
                        tr.Dropped = keep.Dropped;
                        tr.FailedBatches = keep.FailedBatches;
                        try { keep.Target?.Dispose(); } catch { }
                    }
                    MyOpcDaServer.Log("[ArchiveDriver] Cíl aktivován: " + inst.Description);
                    fresh.Add(tr);
                }

                // Any old runtime that was not carried into fresh (removed from the configuration,
                // disabled, or replaced) is disposed here.
                foreach (TargetRuntime old in _targets)
                {
                    if (!fresh.Contains(old))
                    {
                        try { old.Target?.Dispose(); } catch { }
                        MyOpcDaServer.Log("[ArchiveDriver] Cíl deaktivován: " + old.Config.Kind);
                    }
                }
                // The same list object is refilled, so code holding _targetsLock always sees a
                // complete list.
                _targets.Clear();
                _targets.AddRange(fresh);
            }
        }

        /// <summary>
        /// Shodují-li se u dvou konfigurací cíle všechny parametry spojení.
        /// </summary>
        private static bool SameConnection(ArchiveTargetConfig a, ArchiveTargetConfig b)
        {
            // Any difference, including credentials or SSH tunnel settings, counts as a new
            // connection and forces a new instance; a missing SSH block is compared as a default
            // one.
            return a.Host == b.Host && a.Port == b.Port && a.Database == b.Database
                && a.User == b.User && a.Password == b.Password && a.Table == b.Table
                && a.ConnectionString == b.ConnectionString && a.FilePath == b.FilePath
                && a.Url == b.Url && a.Org == b.Org && a.Bucket == b.Bucket
                && a.Token == b.Token && a.Measurement == b.Measurement
                && (a.Ssh ?? new SshTunnelConfig()).SameAs(b.Ssh ?? new SshTunnelConfig());
        }

        // ------------------------------------------------------------------
        // Zápis – jednou za tik na všechny cíle
        // ------------------------------------------------------------------

        private void WriteLoop()
        {
            // Flushes every half second; a pause only skips the flush, and the loop keeps ticking.
            while (_running)
            {
                try
                {
                    if (!_paused) FlushOnce();
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _errorCount);
                    MyOpcDaServer.Log("[ArchiveDriver] Chyba zápisu: " + ex.Message);
                }

                Thread.Sleep(WriteTickMs);
            }

            // Při zastavení ještě poslední zápis.
            try { FlushOnce(); } catch { }
            // After Stop, one last flush runs even if paused, then every target is disposed under
            // the lock; Stop waits up to three seconds for this thread.
            lock (_targetsLock)
            {
                foreach (TargetRuntime t in _targets)
                {
                    try { t.Target?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Projde cíle: těm, co chtějí zapsat, odebere dávku, zapíše a chyby
        /// sklopí do statistik.
        /// </summary>
        private void FlushOnce()
        {
            // _config is read once; before the first successful load, nothing is flushed.
            ArchiveConfig cfg = _config;
            if (cfg == null) return;

            List<TargetRuntime> targets;
            lock (_targetsLock)
            {
                // Works on a copy, so slow writes do not hold _targetsLock and block the sampler's
                // Enqueue.
                targets = new List<TargetRuntime>(_targets);
            }
            DateTime now = DateTime.UtcNow;

            int connected = 0;
            int failed = 0;

            var snap = new List<ArchiveTargetStatus>(targets.Count);
            foreach (TargetRuntime t in targets)
            {
                // The retry pause never exceeds MaxBackoffSec, so a retry time further ahead than
                // that is taken as a backward clock change.
                if (t.NextAttemptUtc > now.AddSeconds(MaxBackoffSec))
                    t.NextAttemptUtc = now;                                          // hodiny šly zpět
                // A last write stamped in the future would hold back the FlushSec timer, so it is
                // clamped to now.
                if (t.LastWriteUtc.HasValue && t.LastWriteUtc.Value > now)
                    t.LastWriteUtc = now;
                // A target inside its retry pause is not written, but it is still counted and
                // reported.
                if (now >= t.NextAttemptUtc)
                    WriteTarget(t, cfg, now);

                if (t.Online) connected++; else failed++;

                int depth;
                lock (t.Queue) { depth = t.Queue.Count; }
                // The snapshot is built as a new list on every tick, so readers of a previous
                // snapshot never see it change.
                snap.Add(new ArchiveTargetStatus
                {
                    Kind = t.Config.Kind,
                    Description = t.Target != null ? t.Target.Description : t.Config.Kind,
                    Enabled = true,
                    Online = t.Online,
                    QueueDepth = depth,
                    Written = t.Written,
                    Dropped = t.Dropped,
                    FailedBatches = t.FailedBatches,
                    LastWriteUtc = t.LastWriteUtc,
                    LastError = t.LastError ?? "",
                    Tunnel = t.Target != null ? t.Target.TunnelStatus ?? "" : ""
                });
            }
            // Published with a single reference assignment.
            _statusSnapshot = snap;
            _lastCycleConnectedConnectionCount = connected;
            _lastCycleFailedConnectionCount = failed;

            // Retention and the disk guard run after the writes, on this thread.
            PurgeIfDue(cfg, now);
            GuardDisk(targets, now);
        }

        /// <summary>
        /// Ochrana disku: při nedostatku volného místa smaže z lokálního SQLite
        /// archivu nejstarší záznamy, nejvýše jednou za minutu a jen tehdy, když
        /// uvnitř databáze není volné místo k opětovnému použití.
        /// </summary>
        private void GuardDisk(List<TargetRuntime> targets, DateTime now)
        {
            // The flag comes from the stats loop, so a low disk is acted on only after that loop
            // has noticed it.
            if (!_diskLow) return;
            // A last-run time left in the future by a clock change is reset, so the guard is not
            // blocked.
            if (_lastDiskGuardUtc > now) _lastDiskGuardUtc = DateTime.MinValue;
            // Runs at most once per CountEverySec, which is 60 seconds.
            if ((now - _lastDiskGuardUtc).TotalSeconds < CountEverySec) return;
            _lastDiskGuardUtc = now;

            foreach (TargetRuntime t in targets)
            {
                // Only the local SQLite target is trimmed; other kinds are ignored.
                SqliteArchiveTarget sq = t.Target as SqliteArchiveTarget;
                if (sq == null) continue;
                try
                {
                    // If enough reusable space is free inside the file, new rows can use it
                    // without growing the file, so nothing is deleted.
                    if (sq.FreeBytesInside() >= ReuseHeadroomBytes) continue;
                    // Passes 0.05 to DeleteOldest and logs the row count it returns.
                    int removed = sq.DeleteOldest(0.05);
                    MyOpcDaServer.Log(string.Format("[ArchiveDriver] Málo místa na disku – z lokálního " +
                                                    "archivu smazáno {0} nejstarších záznamů. Nastavte " +
                                                    "Retence (dní), nebo archiv přesuňte na větší disk.", removed));
                }
                catch (Exception e)
                {
                    MyOpcDaServer.Log("[ArchiveDriver] Ochrana disku selhala: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Zapíše jednu dávku a řeší chyby. Při chybě vrátí dávku do fronty,
        /// prodlouží pauzu před dalším pokusem a cíl vytvoří znovu, aby se
        /// případná oprava konfigurace projevila okamžitě.
        /// </summary>
        private void WriteTarget(TargetRuntime t, ArchiveConfig cfg, DateTime now)
        {
            // Zapisuje se plná dávka, nebo po uplynutí FlushSec i neúplná.
            bool due = !t.LastWriteUtc.HasValue
                || (now - t.LastWriteUtc.Value).TotalSeconds >= cfg.FlushSec;

            // A batch is taken when at least BatchSize samples wait, or when FlushSec has passed
            // since the last successful write or no write has happened yet. With BatchSize 500 and
            // FlushSec 10: 120 samples queued 4 s after a write wait, and after 10 s those 120 go.
            // With 1200 queued, 500 go now and the rest on later ticks.
            List<ArchiveSample> batch = null;
            lock (t.Queue)
            {
                // An empty queue returns before the target is touched, so an idle target never
                // records a write.
                if (t.Queue.Count == 0) return;
                if (t.Queue.Count < cfg.BatchSize && !due) return;

                // At most BatchSize samples leave the queue per call, oldest first.
                int n = Math.Min(cfg.BatchSize, t.Queue.Count);
                batch = new List<ArchiveSample>(n);
                for (int i = 0; i < n; i++)
                {
                    batch.Add(t.Queue.First.Value);
                    t.Queue.RemoveFirst();
                }
            }

            // The queue lock is released during Write, so the sampler can keep appending.
            try
            {
                t.Target.Write(batch);
                t.Written += batch.Count;
                // LastWriteUtc is the time after the write, not the tick's now.
                t.LastWriteUtc = DateTime.UtcNow;
                t.Online = true;
                t.LastError = "";
                t.ConsecutiveFailures = 0;
                // A success clears the retry pause and the failure count.
                t.NextAttemptUtc = DateTime.MinValue;
                _lastSuccessTime = t.LastWriteUtc;
            }
            catch (Exception ex)
            {
                // Dávka zůstává ve frontě.
                lock (t.Queue)
                {
                    // Puts the batch back at the front in its original order by adding from the
                    // last item backwards.
                    for (int i = batch.Count - 1; i >= 0; i--)
                        t.Queue.AddFirst(batch[i]);
                    // If the queue grew past QueueLimit in the meantime, the oldest samples are
                    // dropped, starting with the returned batch.
                    while (t.Queue.Count > cfg.QueueLimit)
                    {
                        t.Queue.RemoveFirst();
                        t.Dropped++;
                    }
                }

                t.FailedBatches++;
                t.Online = false;
                t.LastError = Describe(ex);
                // The pause is 2^failures seconds, capped at 60: failures 1 to 5 give 2, 4, 8, 16
                // and 32 s, and from the sixth failure on, 64 is capped to 60.
                t.ConsecutiveFailures++;
                Interlocked.Increment(ref _errorCount);

                // Pauza před dalším pokusem roste exponenciálně až na MaxBackoffSec.
                int backoff = Math.Min(MaxBackoffSec, 1 << Math.Min(t.ConsecutiveFailures, 6));
                // Measured from the moment of failure, not from the tick's now.
                t.NextAttemptUtc = DateTime.UtcNow.AddSeconds(backoff);

                // Logs the first failure and then every twentieth in a row, so a long outage does
                // not flood the log.
                if (t.ConsecutiveFailures == 1 || t.ConsecutiveFailures % 20 == 0)
                {
                    MyOpcDaServer.Log(string.Format("[ArchiveDriver] {0}: zápis selhal ({1}× po sobě) – {2}",
                                                    t.Config.Kind, t.ConsecutiveFailures, t.LastError));
                }

                // Spojení se zahodí, nový cíl se připojí při dalším pokusu.
                try { t.Target.Dispose(); } catch { }

                // The replacement is built from the same target config and is used on the next
                // attempt.
                IArchiveTarget fresh = ArchiveConfig.CreateTarget(t.Config);
                if (fresh != null) t.Target = fresh;
            }
        }

        // ------------------------------------------------------------------
        // Retence
        // ------------------------------------------------------------------

        /// <summary>Jednou za hodinu maž vzorky starší než RetentionDays.</summary>
        private void PurgeIfDue(ArchiveConfig cfg, DateTime now)
        {
            // A retention of zero or less days disables purging.
            if (cfg.RetentionDays <= 0) return;
            if (_lastPurgeUtc > now) _lastPurgeUtc = DateTime.MinValue;
            // Runs at most once per hour; the first call runs at once.
            if ((now - _lastPurgeUtc).TotalHours < 1) return;
            _lastPurgeUtc = now;

            List<TargetRuntime> targets;
            // Takes its own copy of the target list under the lock.
            lock (_targetsLock) { targets = new List<TargetRuntime>(_targets); }

            foreach (TargetRuntime t in targets)
            {
                RelationalArchiveTarget rel = t.Target as RelationalArchiveTarget;
                // Only relational targets that are currently online are purged; an offline one
                // waits for the next hourly run.
                if (rel == null || !t.Online) continue;
                try
                {
                    // Logs only when rows were actually removed.
                    int removed = rel.Purge(cfg.RetentionDays);
                    if (removed > 0)
                        MyOpcDaServer.Log(string.Format("[ArchiveDriver] {0}: retence smazala {1} záznamů starších {2} dní",
                                                        t.Config.Kind, removed, cfg.RetentionDays));
                }
                catch (Exception ex)
                {
                    MyOpcDaServer.Log(string.Format("[ArchiveDriver] {0}: retence selhala – {1}",
                                                    t.Config.Kind, ex.Message));
                }
            }
        }

        // ------------------------------------------------------------------
        // Ovládání
        // ------------------------------------------------------------------

        public void Pause()
        {
            // Pause only sets the flags; the threads keep running.
            _paused = true;
            _state = DriverState.Paused;
            MyOpcDaServer.Log(string.Format("[{0}] Pozastaven", Name));
        }

        public void Resume()
        {
            _paused = false;
            _state = DriverState.Running;
            MyOpcDaServer.Log(string.Format("[{0}] Obnoven", Name));
        }

        public void Stop()
        {
            // Clearing _running ends each loop after its current sleep. The joins wait 1.5 s, 3 s
            // and 1 s, and return without error if a thread is still busy.
            _running = false;
            _state = DriverState.Stopped;
            _sampleThread?.Join(1500);
            _writeThread?.Join(3000);
            _statsThread?.Join(SampleTickMs);
        }

        /// <summary>
        /// Dispose does the same as Stop.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        // ------------------------------------------------------------------
        // Pomocné
        // ------------------------------------------------------------------

        /// <summary>
        /// Rozhodne, jak zapsat hodnotu do archivu: číslo (a textový doplněk),
        /// nebo čistý text. Boolean jde jako 1/0, aby se dal dobře statisticky
        /// zpracovávat; přesné „true"/„false" zůstává v textu.
        /// </summary>
        internal static void DescribeValue(object v, out double? num, out string text)
        {
            // A null value leaves both outputs null.
            num = null;
            text = null;
            if (v == null) return;

            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // Example: true gives num 1 and text true.
            if (v is bool)
            {
                bool b = (bool)v;
                num = b ? 1 : 0;
                text = b ? "true" : "false";
                return;
            }
            // The R format keeps the text round-trippable, so a double stored as text parses back
            // to the same value.
            if (v is double) { double d = (double)v; num = d; text = d.ToString("R", inv); return; }
            if (v is float)  { float f = (float)v;   num = f; text = f.ToString("R", inv); return; }
            if (v is int)    { int i = (int)v;   num = i; text = i.ToString(inv); return; }
            if (v is long)   { long l = (long)v; num = l; text = l.ToString(inv); return; }
            if (v is short)  { short s = (short)v; num = s; text = s.ToString(inv); return; }
            if (v is byte)   { byte b = (byte)v;   num = b; text = b.ToString(inv); return; }
            if (v is uint)   { uint u = (uint)v;   num = u; text = u.ToString(inv); return; }
            if (v is ushort) { ushort u = (ushort)v; num = u; text = u.ToString(inv); return; }
            // Converting decimal to double can lose precision in num, while text keeps the exact
            // decimal.
            if (v is decimal) { decimal d = (decimal)v; num = (double)d; text = d.ToString(inv); return; }

            // Any other type, such as a string or an sbyte, goes through invariant text; if that
            // text parses as a number under NumberStyles.Any, num is set too. For example, "12.5"
            // gives 12.5, while "OK" leaves num null.
            text = Convert.ToString(v, inv) ?? "";

            double parsed;
            if (double.TryParse(text, System.Globalization.NumberStyles.Any, inv, out parsed))
                num = parsed;
        }

        /// <summary>Zřetězí chyby vnitřní a vnější.</summary>
        private static string Describe(Exception ex)
        {
            // Joins the outer message and then each inner one in turn, separated by arrows.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Exception e = ex;
            while (e != null)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(e.Message);
                e = e.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A missing key and a null value both give null.
        /// </summary>
        private static string GetStr(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return null;
            return d[key].ToString();
        }

        /// <summary>
        /// Accepts a bool, or the text true or 1, ignoring case and surrounding spaces; anything
        /// else, including a missing key, is false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return false;
            object v = d[key];
            if (v is bool) return (bool)v;
            string s = d[key].ToString().Trim().ToLowerInvariant();
            return s == "true" || s == "1";
        }

        /// <summary>
        /// Numeric boxes convert directly, anything else is parsed with the invariant culture;
        /// unparsable text gives null.
        /// </summary>
        private static double? GetDouble(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return null;
            object v = d[key];
            if (v is double) return (double)v;
            if (v is float)  return (float)v;
            if (v is int)    return (int)v;
            if (v is long)   return (long)v;
            double x;
            if (!double.TryParse(v.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out x))
                return null;
            return x;
        }

        /// <summary>
        /// Math.Round's default rounds halves to even: 2.6 gives 3 and 2.5 gives 2. A missing or
        /// unparsable value gives 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> d, string key)
        {
            double? v = GetDouble(d, key);
            if (!v.HasValue) return 0;
            return (int)Math.Round(v.Value);
        }
    }
}
