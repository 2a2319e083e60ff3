/*
 * A background thread runs one notification check per cycle, then sleeps for the check interval,
 * which starts at 5 s. Each cycle loads the SMS gateway settings from the config database supplied
 * by the provider, probes the gateway, and writes the online and status tags into the address
 * space. It then updates the seven modem tags from the gateway's /status reply, or clears them.
 * The /status fetch is throttled to at most one per StatusIntervalSec, measured on a stopwatch.
 * Start must run before any cycle happens; Pause idles the loop, and Stop ends it. Fields shared
 * with readers on other threads are volatile or updated with Interlocked.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using DormeLor.Config;
using DormeLor.Drivers.Core;
using NSM = DormeLor.Drivers.Output.NotificationSender;

namespace DormeLor.Drivers.Output
{
    /// <summary>
    /// Driver pro stav outboundních notifikací.
    ///
    /// Konfigurace není v INI: čte se z databáze přes předaný provider.
    /// Aktuální implementace je SMS přes SMS gateway. Služba ji při startu
    /// jen rozsvítí a průběžně kontroluje, zda brána odpovídá.
    /// </summary>
    public class NotificationDriver : IDriver
    {
        // --- Tagové názvy ---
        public const string TagOnline = "Server.SmsGatewayOnline";
        public const string TagStatus = "Server.SmsGatewayStatus";
        public const string TagHealthy = "Server.SmsGatewayHealthy";
        public const string TagSignalDbm = "Server.SmsGatewaySignalDbm";
        public const string TagSignalBars = "Server.SmsGatewaySignalBars";
        public const string TagOperator = "Server.SmsGatewayOperator";
        public const string TagNetwork = "Server.SmsGatewayNetwork";
        public const string TagSimReady = "Server.SmsGatewaySimReady";
        /// <summary>
        /// Nine tags in all, matching TagCount: the first two are written every cycle, and the
        /// other seven by the modem update.
        /// </summary>
        public const string TagLastCheck = "Server.SmsGatewayLastCheck";

        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Optional; when it is null or returns null, every cycle reports the configuration as
        /// unavailable and clears the modem tags.
        /// </summary>
        private readonly Func<ConfigDatabase>? _dbProvider;

        private volatile bool _smsOnline = false;
        /// <summary>
        /// These starting values act as the previous state for change logging, so the first cycle
        /// logs unless the gateway is offline with exactly this status text.
        /// </summary>
        private volatile string _smsStatus = "Neověřeno";
        private int _checkIntervalMs = 5000;
        private Thread? _workerThread;
        private volatile bool _running = false;
        private volatile bool _paused = false;
        private DriverState _state = DriverState.Stopped;
        private long _successCount = 0;
        private long _errorCount = 0;
        private DateTime? _lastSuccessTime;

        // --- modem status z gateway /status ---
        private volatile SmsModemStatus? _modem;
        private volatile string _modemRaw = "";
        private volatile string _modemError = "";
        /// <summary>
        /// ClearModemTags leaves this unchanged, so it keeps the time of the last successful
        /// /status fetch.
        /// </summary>
        private DateTime? _modemCheckedAt;
        /// <summary>
        /// A monotonic clock for the /status throttle, so changes to the wall clock don't shorten
        /// or stretch the interval.
        /// </summary>
        private readonly Stopwatch _sinceStart = Stopwatch.StartNew();
        /// <summary>
        /// Null until the first fetch attempt; it is set before the fetch, so failed fetches also
        /// wait out the full interval.
        /// </summary>
        private TimeSpan? _lastStatusAttempt;

        public string Name => "Notification_Sender";
        public DriverCategory Category => DriverCategory.Output;

        /// <summary>Je SMS gateway URL dosažitelný? (každá změna se loguje).</summary>
        public bool SmsGatewayOnline => _smsOnline;
        public string SmsGatewayStatus => _smsStatus;

        /// <summary>Naposledy načtený modem status (null pokud gateway nedostupná).</summary>
        public SmsModemStatus? SmsModem => _modem;
        public string SmsModemRaw => _modemRaw;
        public string SmsModemError => _modemError;
        public DateTime? SmsModemCheckedAt => _modemCheckedAt;

        /// <summary>
        /// Turns false after Stop, while the thread is gone, or while the last cycle threw; the
        /// next clean cycle restores Running.
        /// </summary>
        public bool IsHealthy => _running && _state == DriverState.Running
                                  && _workerThread != null && _workerThread.IsAlive;
        public long SuccessCount => _successCount;
        public long ErrorCount => _errorCount;
        public DateTime? LastSuccessTime => _lastSuccessTime;
        public DriverState State => _state;
        public int ConnectionCount => 1; // gateway není cyklicky adresovaná platforma; vždy jedno logické připojení
        public int TagCount => 9;
        /// <summary>
        /// Copied from the cycle statistics after each cycle that completes; a cycle that throws
        /// leaves the previous values in place.
        /// </summary>
        public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
        public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
        public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
        public int LastCycleBadTagCount => _lastCycleBadTagCount;


        // --- per-cycle statistiky (pro DriverTab) ---
        private int _lastCycleConnectedConnectionCount;
        private int _lastCycleFailedConnectionCount;
        private int _lastCycleGoodTagCount;
        private int _lastCycleBadTagCount;

        public NotificationDriver(AddressSpace addressSpace, Func<ConfigDatabase>? dbProvider = null)
        {
            _addressSpace = addressSpace;
            _dbProvider = dbProvider;
        }

        public void Start()
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ OUTPUT DRIVER:  {Name}  (interval={_checkIntervalMs}ms)");
            _running = true;
            _state = DriverState.Running;
            // Assigning a new thread retires any earlier worker, because the loop condition makes
            // a thread exit once it is no longer the one stored here; IsBackground keeps it from
            // holding the process open.
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "Notif_Sender"
            };
            _workerThread.Start();
        }

        private void WorkerLoop()
        {
            // The loop exits when Stop clears _running, or when a later Start has replaced this
            // thread.
            while (_running && ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _workerThread)))
            {
                try
                {
                    // While paused, the loop polls every 100 ms and skips both the cycle and the
                    // longer interval sleep.
                    if (_paused) { Thread.Sleep(100); continue; }

                    var stats = CheckNotifications();
                    _lastCycleConnectedConnectionCount = stats.ConnectedConnectionCount;
                    _lastCycleFailedConnectionCount = stats.FailedConnectionCount;
                    _lastCycleGoodTagCount = stats.GoodTagCount;
                    _lastCycleBadTagCount = stats.BadTagCount;

                    // Counts completed cycles, including those where the gateway was offline; only
                    // exceptions go to _errorCount.
                    Interlocked.Increment(ref _successCount);
                    _lastSuccessTime = DateTime.UtcNow;
                    _state = DriverState.Running;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _errorCount);
                    _state = DriverState.Error;
                    MyOpcDaServer.Log($"[NotificationDriver] Chyba: {ex.Message}");
                }

                // Also runs after an error, so a failing cycle is retried one interval later
                // rather than in a tight loop.
                Thread.Sleep(_checkIntervalMs);
            }
        }

        /// <summary>
        /// Vrací statistiky cyklu (spojení a tagy).
        /// Pokud nejsou alarmové SMS v konfiguraci povolené, brána se přesto
        /// ověří, ale spojení se do statistik nezapočítá.
        /// </summary>
        private CycleStatistics CheckNotifications()
        {
            var stats = new CycleStatistics { TagCount = TagCount };
            SmsGatewayConfig? cfg = null;
            string status;
            bool hit;

            // The database is re-read every cycle, so configuration changes take effect on the
            // next cycle.
            var db = _dbProvider?.Invoke();
            if (db != null)
            {
                cfg = NSM.LoadSms(db);
            }

            if (cfg == null)
            {
                hit = false;
                status = "Konfigurace není k dispozici";
            }
            else if (string.IsNullOrWhiteSpace(cfg.Url))
            {
                // provider běží, ale gateway zatím není nastaven → vypnuto.
                hit = false;
                status = "Vypnuto";
            }
            else
            {
                // The gateway is probed even when alarm SMS are disabled. In that case only the
                // suffix is appended and ConnectionCount stays 0, so the counts show no connection
                // at all.
                hit = NSM.ProbeSmsGateway(cfg, out status);
                if (!cfg.Enabled)
                    status += " · alarmové SMS vypnuté";

                if (cfg.Enabled)
                {
                    stats.ConnectionCount = 1;
                    if (hit) stats.ConnectedConnectionCount = 1;
                    else stats.FailedConnectionCount = 1;
                }
            }

            // Logs only transitions. For example, an offline gateway reporting the same text on
            // each cycle logs once, and again only when the text or reachability changes.
            if (hit != _smsOnline || !string.Equals(status, _smsStatus, StringComparison.Ordinal))
            {
                MyOpcDaServer.Log($"[NotificationDriver] SMS brána: {status}");
            }

            _smsOnline = hit;
            _smsStatus = status;

            // The two core tags count as good here; UpdateModemStatus may then overwrite
            // GoodTagCount or add BadTagCount.
            if (_addressSpace != null)
            {
                _addressSpace.WriteValue(TagOnline, hit);
                _addressSpace.WriteValue(TagStatus, status);
                // two core tags written successfully, will be recounted after modem update below
                stats.GoodTagCount = 2;
            }

            UpdateModemStatus(cfg, hit, stats);
            return stats;
        }

        /// <summary>
        /// Polling /status endpointu o modemu (signál, operátor, síť).
        /// Interval se bere z <see cref="SmsGatewayConfig.StatusIntervalSec"/>;
        /// "0" znamená polling vypnutý.
        /// </summary>
        private void UpdateModemStatus(SmsGatewayConfig? cfg, bool online, CycleStatistics stats)
        {
            if (_addressSpace == null) return;

            // Picks the clear reason in order: no configuration, then an empty URL ("Vypnuto"),
            // then an unreachable gateway.
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.Url) || !online)
            {
                ClearModemTags(reason: cfg == null ? "Konfigurace není k dispozici"
                                          : string.IsNullOrWhiteSpace(cfg.Url) ? "Vypnuto"
                                          : "Brána nedostupná");
                // _smsStatus was just set to this cycle's probe text, so the error names the
                // current failure.
                _modemError = cfg == null || string.IsNullOrWhiteSpace(cfg.Url)
                    ? "URL brány není nastavená"
                    : "Brána neodpovídá (" + _smsStatus + ")";
                // vše, co jsme sami zapsali, je „good“. Počet hotových tagů = TagCount.
                stats.GoodTagCount = TagCount;
                return;
            }

            // Leaves the earlier modem tags and _modem untouched, and GoodTagCount stays at the 2
            // core tags.
            if (cfg.StatusIntervalSec <= 0)
            {
                // Polling disabled → nech zobrazení na posledních platných hodnotách.
                _modemError = "Polling /status je vypnutý (notify.sms.statusIntervalSec=0)";
                return;
            }

            var nowTime = _sinceStart.Elapsed;
            // With StatusIntervalSec=30 and 5 s cycles, roughly every sixth cycle fetches; skipped
            // cycles report 9 good tags if a parsed status exists, else 2.
            if (_lastStatusAttempt.HasValue &&
                (nowTime - _lastStatusAttempt.Value).TotalSeconds < cfg.StatusIntervalSec)
            {
                // When the throttle skips re-polling, connections are not
                // recounted — _modem already reflects the last attempt's outcome.
                if (_modem != null) stats.GoodTagCount = TagCount;
                return;
            }
            _lastStatusAttempt = nowTime;

            var ok = NSM.FetchGatewayStatus(cfg, out var raw, out var err);
            // On failure the modem tags are cleared; the 7 modem tags count as bad, while the 2
            // core tags stay good.
            if (!ok)
            {
                // The error text is compared with the previous _modemError, so a repeated
                // identical failure is logged once.
                if (!string.Equals(err, _modemError, StringComparison.Ordinal))
                {
                    MyOpcDaServer.Log("[NotificationDriver] /status selhal: " + err);
                }
                _modemError = err ?? "neznámá chyba";
                ClearModemTags("Chyba: " + _modemError);
                stats.BadTagCount = TagCount - 2; // core tags (online,status) written earlier
                return;
            }

            var parsed = SmsModemStatus.Parse(raw);
            // ClearModemTags nulls _modem, so firstTime is also true on the first success after
            // any outage, which logs the recovery.
            var wasHealthy = _modem != null && _modem.IsHealthy;
            var firstTime = _modem == null;
            _modem = parsed;
            _modemRaw = raw ?? "";
            _modemError = "";
            _modemCheckedAt = DateTime.UtcNow;

            // Pokud modem není v pořádku (OK=false), nastavíme chybu.
            var modemMatch = Regex.Match(raw ?? "", "\"modem\"\\s*:\\s*\"([^\"]*)\"");
            if (modemMatch.Success && !string.Equals(modemMatch.Groups[1].Value, "OK", StringComparison.OrdinalIgnoreCase))
            {
                var em = Regex.Match(raw ?? "", "\"error\"\\s*:\\s*\"([^\"]*)\"");
                _modemError = "Brána běží, ale modem neodpovídá" +
                              (em.Success ? " (" + em.Groups[1].Value + ")" : "");
            }

            // Logs on the first parse and whenever health flips, not on every fetch.
            if (firstTime || wasHealthy != parsed.IsHealthy)
            {
                MyOpcDaServer.Log($"[NotificationDriver] Modem: {(parsed.IsHealthy ? "OK" : "PROBLÉM")} · "
                                  + $"signál {(parsed.Dbm.HasValue ? parsed.Dbm.Value + " dBm" : "neznámý")} · "
                                  + $"{parsed.OperatorName ?? "—"} {parsed.NetworkType} · "
                                  + $"SIM {parsed.SimState ?? "—"}");
            }

            _addressSpace.WriteValue(TagHealthy, parsed.IsHealthy);
            // An unknown signal level is written as 0.
            _addressSpace.WriteValue(TagSignalDbm, parsed.Dbm ?? 0);
            _addressSpace.WriteValue(TagSignalBars, parsed.SignalBars);
            _addressSpace.WriteValue(TagOperator, parsed.OperatorName ?? "");
            _addressSpace.WriteValue(TagNetwork, parsed.NetworkType ?? "");
            _addressSpace.WriteValue(TagSimReady, parsed.SimReady);
            // Holds a local timestamp here, but the clear reason text after ClearModemTags, so
            // readers must accept both forms.
            _addressSpace.WriteValue(TagLastCheck, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // This cycle: 2 core SMS tags + 7 modem tags = TagCount total tags written
            // (all good since the error paths returned above).
            stats.GoodTagCount = TagCount;
        }

        /// <summary>
        /// Writes neutral values to all seven modem tags; callers reach it only after the null
        /// check on _addressSpace.
        /// </summary>
        private void ClearModemTags(string reason)
        {
            _modem = null;
            _modemRaw = "";
            _addressSpace.WriteValue(TagHealthy, false);
            _addressSpace.WriteValue(TagSignalDbm, 0);
            _addressSpace.WriteValue(TagSignalBars, 0);
            _addressSpace.WriteValue(TagOperator, "");
            _addressSpace.WriteValue(TagNetwork, "");
            _addressSpace.WriteValue(TagSimReady, false);
            _addressSpace.WriteValue(TagLastCheck, reason);
        }

        public void Pause() { _paused = true; _state = DriverState.Paused; MyOpcDaServer.Log($"[{Name}] Pozastaven"); }
        public void Resume() { _paused = false; _state = DriverState.Running; MyOpcDaServer.Log($"[{Name}] Obnoven"); }
        /// <summary>
        /// Waits at most 1 s, so a worker in its interval sleep may still be alive on return; it
        /// exits at its next loop check.
        /// </summary>
        public void Stop() { _running = false; _state = DriverState.Stopped; _workerThread?.Join(1000); }
        public void Dispose() { Stop(); }

        /// <summary>
        /// Created fresh in each CheckNotifications call; WorkerLoop copies the connected, failed,
        /// good and bad counts into the LastCycle fields.
        /// </summary>
        private sealed class CycleStatistics
        {
            public int ConnectionCount;
            public int ConnectedConnectionCount;
            public int FailedConnectionCount;
            public int TagCount;
            public int GoodTagCount;
            public int BadTagCount;
        }
    }
}
