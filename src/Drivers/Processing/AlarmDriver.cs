using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using DormeLor.Config;
using DormeLor.Config.TimeSync;
using DormeLor.Data;
using DormeLor.Drivers.Core;
using DormeLor.Drivers.Output;
using DormeLor.Drivers.Output.Push;

namespace DormeLor.Drivers.Processing
{
    /// <summary>
    /// Alarm_Monitor - kontroluje nastavené alarmy nad tagy v adresním prostoru.
    ///
    /// Každých <see cref="_checkIntervalMs"/> ms projde aktivní definice alarmů
    /// (z ConfigDatabase.GetAlarmSettings), načte aktuální hodnotu tagu z adresního
    /// prostoru a porovná s mezemi:
    ///
    ///   - hodnota &lt; alarmLow  → ALARM_LOW
    ///   - hodnota > alarmHigh → ALARM_HIGH
    ///   - hodnota &lt; alertLow  → ALERT_LOW
    ///   - hodnota > alertHigh → ALERT_HIGH
    ///   - jinak               → NORMAL
    ///
    /// UWAGA: Driver nepíše nikam zpět do adresního prostoru a nikdy nepropisuje
    /// hodnotu tagu. Pracuje pouze jako read-only pozorovatel.
    ///
    /// OPTIMALIZACE:
    ///   - Konfigurace alarmů se načítá jednou za 5 cyklů (~5 sekund), ne každý cyklus.
    ///   - První voláni Start() načte konfiguraci okamžitě.
    /// </summary>
    public class AlarmDriver : IDriver
    {
        private readonly AddressSpace _addressSpace;
        private readonly Func<ConfigDatabase> _dbProvider;

        private Thread? _workerThread;
        private volatile bool _running;
        private volatile bool _paused;
        private DriverState _state;
        private readonly int _checkIntervalMs = 1000;

        private long _successCount;
        private long _errorCount;
        private DateTime? _lastSuccessTime;

        // Cache: aktivní alarmy z DB. Načítá se každých 5 cyklů (5 sekun).
        private List<Dictionary<string, object?>>? _alarmConfig;
        private int _cyclesSinceReload;
        private const int ReloadEveryCycles = 5;   // 5 cyklů × 1s = 5 sekund

        /// <summary>Vynuceně znovu načti alarmy z DB při dalším cyklu (OPC-Push:
        /// po Admin výměnách se už nečeká na periodický 5s/10s reload).</summary>
        public void RequestConfigReload() => _forceReload = true;
        private volatile bool _forceReload;

        // Archivace události alarmů: zápis jen na HRANĚ stavu.
        // Zapínačem a retencí dní je řídí systémové nastavení (alarms.archive.*).
        private bool _historyEnabled = true;
        private int _historyRetentionDays = DefaultRetentionDays;
        private long _historyWritten;
        public const int DefaultRetentionDays = 90;
        private DateTime _lastPurgeUtc = DateTime.MinValue;
        private static readonly TimeSpan PurgeInterval = TimeSpan.FromHours(1);

        public bool HistoryEnabled => _historyEnabled;
        public int HistoryRetentionDays => _historyRetentionDays;
        public long HistoryWritten => _historyWritten;

        private enum AlarmLevel
        {
            Normal = 0,
            Alert = 1,
            Alarm = 2,
        }

        // Stav alarmu per tag. Driver je jediná aplikační instance, takže
        // Dictionary stačí (přístup pouze z worker threadu).
        private sealed class AlarmRuntimeState
        {
            public AlarmLevel Confirmed = AlarmLevel.Normal;
            public DateTime? AlertSince;
            public DateTime? AlarmSince;
            public string ConfirmedType = "NORMAL";
            public DateTime ConfirmedAt;
            public string Direction = "HIGH";
        }
        /// <summary>
        /// Only the worker thread touches this map, so it needs no locking. Keys ignore case, like
        /// the snapshot and ack maps.
        /// </summary>
        private readonly Dictionary<string, AlarmRuntimeState> _stateByTag =
            new Dictionary<string, AlarmRuntimeState>(StringComparer.OrdinalIgnoreCase);

        // Snapshot stavu pro /api/overview (alarmCount/alertCount) – Admin zobrazuje
        // počty alarmů také v aplikačním režimu, kde Admin nemá lokální driver.
        private volatile int _outOfRangeCount;
        private volatile int _alertCount;
        private volatile int _alarmCount;
        // Klíč = opcItemId (zachová kompatibilitu s Admin pohledem).
        // Snapshot stavu per alias pro CLI (web /api/plc) – nemění se za běhu, takže
        // jednoduchý volatile odkaz stačí; čtení z thread webu je tím thread-safe.
        private volatile Dictionary<string, AlarmStatusInfo> _statusSnapshot =
            new Dictionary<string, AlarmStatusInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Stav alarmů pro /api/plc. Thread-safe (volatile, runtime objekty se nemění za běhu).</summary>
        public IReadOnlyDictionary<string, AlarmStatusInfo> GetStatusSnapshot() => _statusSnapshot;

        // SCADA potvrzení (ACK) per alias. Thread-safe ConcurrentDictionary –
        // odesílá se z web threadu, čtení v CL. Viz docs/specs/SPEC-ALARM-ACK.md.
        private sealed class AckInfo
        {
            public DateTime Since;   // uznaný alarm.event (= AlarmStatusInfo.Since) – identita výskytu
            public string By = "";
            public DateTime At;
        }
        private readonly ConcurrentDictionary<string, AckInfo> _acks =
            new ConcurrentDictionary<string, AckInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Potvrdí (ACK) aktivní alarm pro daný opcItemId. Thread-safe.
        /// Vrací false + chybu pokud v alarmu není / je už potvrzený.</summary>
        public bool Acknowledge(string itemId, string user, out string? error)
        {
            error = null;
            // Level 0 or a null Since means there is no active occurrence. This also covers
            // disabled alarms and tags missing from the snapshot.
            if (string.IsNullOrEmpty(itemId)
                || !_statusSnapshot.TryGetValue(itemId, out var s)
                || s.Level == 0 || s.Since == null)
            { error = "Tag není v alarmu."; return false; }
            // ACK svazan s IDENTITOU alarm.eventu (Since), ne s tagem - novy vyskyt se
            // znovu potvrzuje (strict set-compare). Viz docs/specs/SPEC-ALARM-ACK.md §4.
            if (_acks.TryGetValue(itemId, out var existingAck) && existingAck.Since == s.Since.Value)
            { error = $"Alarm už je potvrzený ({existingAck.By})."; return false; }
            // The ack is stored before the snapshot is touched. If the worker swaps in a snapshot
            // built before this call, the next cycle still rebuilds it with acked=true from _acks.
            _acks[itemId] = new AckInfo { Since = s.Since.Value, By = user ?? "", At = DateTime.UtcNow };
            // Okamžitě propiš do snapshotu, ať web vrací acked=true hned po potvrzení.
            var upd = new Dictionary<string, AlarmStatusInfo>(_statusSnapshot, StringComparer.OrdinalIgnoreCase);
            upd[itemId] = s.WithAck(user, DateTime.UtcNow);
            _statusSnapshot = upd;
            return true;
        }

        public int OutOfRangeCount => _outOfRangeCount;
        public int AlertCount => _alertCount;
        public int AlarmCount => _alarmCount;

        public AlarmDriver(AddressSpace addressSpace, Func<ConfigDatabase>? dbProvider = null)
        {
            _addressSpace = addressSpace;
            // A null provider is allowed; every cycle then returns empty statistics and nothing is
            // checked.
            _dbProvider = dbProvider!;
        }

        public string Name => "Alarm_Monitor";
        public DriverCategory Category => DriverCategory.Processing;
        /// <summary>
        /// This is false while paused, and after a failed cycle until a cycle succeeds again.
        /// </summary>
        public bool IsHealthy => _running && _state == DriverState.Running &&
                                  _workerThread != null && _workerThread.IsAlive;
        public long SuccessCount => _successCount;
        public long ErrorCount => _errorCount;
        public DateTime? LastSuccessTime => _lastSuccessTime;
        public DriverState State => _state;
        public int ConnectionCount => 0;
        public int TagCount => 0;
        private int _lastCycleConnectedConnectionCount;
        private int _lastCycleFailedConnectionCount;
        private int _lastCycleGoodTagCount;
        private int _lastCycleBadTagCount;

        public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
        public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
        public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
        public int LastCycleBadTagCount => _lastCycleBadTagCount;

        public void Start()
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ PROCESSING DRIVER: " +
                              $" {Name}  (interval={_checkIntervalMs}ms)");

            _running = true;
            _state = DriverState.Running;
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "Alarm_Monitor"
            };
            _workerThread.Start();
        }

        private void WorkerLoop()
        {
            while (_running)
            {
                try
                {
                    if (_paused)
                    {
                        // The paused flag is polled every 100 ms so Resume takes effect quickly,
                        // and Stop still ends the loop from here.
                        Thread.Sleep(100);
                        continue;
                    }

                    var stats = CheckAlarms();
                    _lastCycleConnectedConnectionCount = stats.ConnectedConnectionCount;
                    _lastCycleFailedConnectionCount = stats.FailedConnectionCount;
                    _lastCycleGoodTagCount = stats.GoodTagCount;
                    _lastCycleBadTagCount = stats.BadTagCount;

                    Interlocked.Increment(ref _successCount);
                    _lastSuccessTime = DateTime.UtcNow;
                    // A successful cycle clears an earlier Error state.
                    _state = DriverState.Running;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _errorCount);
                    _state = DriverState.Error;
                    MyOpcDaServer.Log($"[AlarmDriver] Chyba: {ex.Message}");
                }

                // The sleep follows the work, so the period is the interval plus the cycle time. A
                // failed cycle also waits the full interval before retrying.
                Thread.Sleep(_checkIntervalMs);
            }
        }

        private sealed class CycleStatistics
        {
            public int ConnectionCount;
            public int ConnectedConnectionCount;
            public int FailedConnectionCount;
            public int TagCount;
            public int GoodTagCount;
            public int BadTagCount;
        }

        private CycleStatistics CheckAlarms()
        {
            CycleStatistics stats = new CycleStatistics();

            var db = _dbProvider?.Invoke();
            // Without a database the reload counter does not advance, and the previous snapshot
            // and counts stay published.
            if (db == null) return stats;

            //  Přenačti konfiguraci alarmů jednou za 5 cyklů (5 sekund) ────────
            _cyclesSinceReload++;

            // The first cycle always loads because _alarmConfig is null. A failed load keeps the
            // previous configuration, and the counter reset below means it is retried after
            // another ReloadEveryCycles cycles.
            if (_alarmConfig == null || _forceReload || _cyclesSinceReload >= ReloadEveryCycles)
            {
                // The flag is cleared before loading, so a request that arrives during the load is
                // honoured on the next cycle.
                _forceReload = false;
                try
                {
                    _alarmConfig = db.GetAlarmSettings();
                }
                catch (Exception ex)
                {
                    MyOpcDaServer.Log($"[AlarmDriver] Načtení konfigurace selhalo: {ex.Message}");
                }
                try
                {
                    LoadHistorySettings(db);
                }
                catch (Exception ex)
                {
                    MyOpcDaServer.Log($"[AlarmDriver] Načtení nastavení archivu selhalo: {ex.Message}");
                }
                _cyclesSinceReload = 0;
            }

            // This runs every cycle, independent of the reload; the hourly limit is checked
            // inside.
            PurgeHistoryIfDue(db);

            // If no configuration has ever loaded, the snapshot is not rebuilt and readers keep
            // the previous one.
            if (_alarmConfig == null) return stats;

            DateTime now = DateTime.UtcNow;

            foreach (var cfg in _alarmConfig)
            {
                string? itemId = GetStr(cfg, "opcItemId");
                if (!GetBool(cfg, "isEnable"))
                {
                    // Alarm vypnutý: uzavři aktivní stav (proběhlý alarm = clear v
                    // historii), pak stav smaž (jinak by visel navždy a zmizel až
                    // restartem služby).
                    if (!string.IsNullOrWhiteSpace(itemId) && _stateByTag.TryGetValue(itemId, out var off))
                    {
                        // An active state is closed with a CLEAR under its last confirmed type and
                        // value 0. A state that was Normal is removed without a history row.
                        // Re-enabling the alarm starts with fresh timers.
                        if (off.Confirmed != AlarmLevel.Normal)
                            WriteHistory(db, GetInt(cfg, "tagId"), off.ConfirmedType, "CLEAR", 0,
                                $"⚪ {_addressSpace.ExternalName(itemId)} → deaktivováno (alarm vypnut)");
                        _stateByTag.Remove(itemId);
                    }
                    continue;
                }
                if (string.IsNullOrWhiteSpace(itemId)) continue;

                TagDefinition? tag = _addressSpace.GetTag(itemId);
                stats.TagCount++;

                // A missing tag, a non-simulated tag with quality below 0xC0, or a non-numeric
                // value (bool included) is skipped without touching its runtime state. The
                // confirmed level and start times are kept as they are while the tag is
                // unreadable.
                if (tag == null || (!tag.IsSimulated && tag.Quality < 0xC0) || !TryToDouble(tag.Value, out double x))
                {
                    stats.BadTagCount++;
                    continue;
                }

                stats.GoodTagCount++;

                double? alarmLow = GetDouble(cfg, "alarmLow");
                double? alarmHigh = GetDouble(cfg, "alarmHigh");
                double? alertLow = GetDouble(cfg, "alertLow");
                double? alertHigh = GetDouble(cfg, "alertHigh");
                int alarmDelay = GetInt(cfg, "alarmDelay");
                int alertDelay = GetInt(cfg, "alertDelay");

                // Porovnání, "alarm" se nastavuje pouze při zobrazení v Admin, nikoli v databázi.

                double x_disp = RoundToDisplay(x);
                double? alarmLow_disp = alarmLow.HasValue ? RoundToDisplay(alarmLow.Value) : (double?)null;
                double? alarmHigh_disp = alarmHigh.HasValue ? RoundToDisplay(alarmHigh.Value) : (double?)null;
                double? alertLow_disp = alertLow.HasValue ? RoundToDisplay(alertLow.Value) : (double?)null;
                double? alertHigh_disp = alertHigh.HasValue ? RoundToDisplay(alertHigh.Value) : (double?)null;

                // Podmínky lze definovat pouze na dvou úrovních alert a alarm.
                // Pokud alertLow > alarmLow nepozastavuje se vyhodnocení alertu, alert se změní na alarm,
                // (alarm nahrazuje alert).
                // Pokud je v nastavení alertLow = alarmLow, pak se alert vyvolá, než je dále vyhodnocen alarm.
                int sevRank = 0; // 0 = NORMAL, 1 = ALERT, 2 = ALARM
                string detected = "HIGH";
                // Alarm limits are tested before alert limits, so a value past both is rated as
                // alarm. On each level LOW is tested before HIGH. A null limit disables that
                // check.
                if (alarmLow_disp != null && x_disp < alarmLow_disp)
                { sevRank = 2; detected = "LOW"; }
                else if (alarmHigh_disp != null && x_disp > alarmHigh_disp)
                { sevRank = 2; detected = "HIGH"; }
                else if (alertLow_disp != null && x_disp < alertLow_disp)
                { sevRank =1; detected = "LOW"; }
                else if (alertHigh_disp != null && x_disp > alertHigh_disp)
                { sevRank =1; detected = "HIGH"; }

                //  Stav alarmu pro tento tag (nebo nový) ────────────────────────
                if (!_stateByTag.TryGetValue(itemId, out var st))
                {
                    st = new AlarmRuntimeState();
                    _stateByTag[itemId] = st;
                }
                
                // Úrovně alarmu a alertu se nastaví a přiřadí jejich časový okamžik pouze při adekvátní potřebě,
                // nemá tím být neúmyslně znázorněn alert, pokud hodnota přímo přejde na alarm, jinak se zaznamenají oba časové okamžiky.
                if (sevRank >= 1)
                { if (!st.AlertSince.HasValue) st.AlertSince = now; st.Direction = detected; }
                else st.AlertSince = null;

                // AlarmSince starts on the first cycle in the alarm range. Like AlertSince above,
                // it is cleared on any cycle outside that range, so a single sample back inside
                // the limits restarts the hold-off. While the value is normal, Direction keeps the
                // side of the last out-of-range sample.
                if (sevRank >= 2)
                { if (!st.AlarmSince.HasValue) st.AlarmSince = now; }
                else st.AlarmSince = null;
                // If the clock has stepped back since a timer started, the timer restarts from
                // now. Otherwise the elapsed time would be negative and the level could not be
                // confirmed until the clock caught up.
                if (st.AlertSince.HasValue && st.AlertSince.Value > now) st.AlertSince = now;
                if (st.AlarmSince.HasValue && st.AlarmSince.Value > now) st.AlarmSince = now;

                //  Potvrzení úrovně (až po alertDelay / alarmDelay) ─────────────
                bool alertHeld = st.AlertSince.HasValue
                              && (now - st.AlertSince.Value).TotalSeconds >= alertDelay;
                // An Alarm is confirmed only when both hold-offs have run out, each measured from
                // its own start time. A value that jumps straight into the alarm range starts both
                // timers together. With alertDelay=10 and alarmDelay=3, the level stays Normal
                // until 10 s have passed and then goes directly to Alarm, skipping Alert. With
                // both delays at 0 the level follows the value on the first cycle.
                AlarmLevel newLevel = (st.AlarmSince.HasValue
                                 && (now - st.AlarmSince.Value).TotalSeconds >= alarmDelay
                                 && alertHeld)
                                 ? AlarmLevel.Alarm
                                 : (alertHeld ? AlarmLevel.Alert : AlarmLevel.Normal);

                string newType = newLevel switch
                {
                    AlarmLevel.Alarm => "ALARM_" + st.Direction,
                    AlarmLevel.Alert  => "ALERT_"  + st.Direction,
                    _                => "NORMAL"
                };

                // Only a change of level counts as a transition. A switch between HIGH and LOW at
                // the same level leaves ConfirmedType as it was.
                if (newLevel != st.Confirmed)
                {
                    // dříve aktlni hodnota se zpracuje a uloží i pokud na dočasně
                    var oldConfirmed = st.Confirmed;
                    var oldType = st.ConfirmedType;
                    // Přechod na nový stav uloží do _stateByTag
                    st.Confirmed = newLevel;
                    st.ConfirmedType = newType;
                    // ConfirmedAt changes on every level change, including Alert to Alarm, and
                    // becomes the Since that identifies an occurrence. An acknowledgement given
                    // for the Alert therefore no longer matches once the alarm escalates.
                    st.ConfirmedAt = DateTime.UtcNow;
                    RaiseTransition(db, cfg, itemId, GetInt(cfg, "tagId"), x,
                        oldConfirmed, oldType, newLevel, newType);
                }
            }

            // ── Snapshot pro /api/overview (alarmCount / alertCount) ─────────────
            // Čti POTVRZENÝ stav ze _stateByTag (ne syrové hranice) – stejná
            // tolerantní parita s /api/plc: žádný flap z šumu. Lze-li tag číst,
            // což je nutné i pro výpočet jména instance (worker).
            var snap = new Dictionary<string, AlarmStatusInfo>(StringComparer.OrdinalIgnoreCase);
            int outOfRange = 0, alerts = 0, alarms = 0;
            foreach (var cfg in _alarmConfig)
            {
                string? opcItemId = GetStr(cfg, "opcItemId");
                if (string.IsNullOrWhiteSpace(opcItemId)) continue;
                TagDefinition? tag = _addressSpace.GetTag(opcItemId);
                // Unreadable tags are left out of the snapshot and the counts, and their stored
                // acks are kept.
                if (tag == null || (!tag.IsSimulated && tag.Quality < 0xC0)) continue;

                bool isEnable = GetBool(cfg, "isEnable");
                int lvl = 0; string type = "NORMAL";
                DateTime? since = null; double? lim = null;
                if (isEnable && _stateByTag.TryGetValue(opcItemId, out var st))
                {
                    lvl = (int)st.Confirmed; type = st.ConfirmedType;
                    if (st.Confirmed != AlarmLevel.Normal)
                    {
                        // Since is the moment the current level was confirmed, not the moment the
                        // value first left its limits.
                        since = st.ConfirmedAt;
                        // Any type other than the three named falls through to alertHigh, which is
                        // the ALERT_HIGH case.
                        lim = GetDouble(cfg,
                            type == "ALARM_HIGH" ? "alarmHigh" :
                            type == "ALARM_LOW"  ? "alarmLow"  :
                            type == "ALERT_LOW"  ? "alertLow"  : "alertHigh");
                        outOfRange++;
                        if (st.Confirmed == AlarmLevel.Alarm) alarms++; else alerts++;
                    }
                }
                // SCADA potvrzení (ACK) svazané s identitou aktivního výskytu (Since).
                // Lze potvrdit jen aktivní alarm (Level != 0, Since != null) — viz SPEC.
                AckInfo? ack = null;
                // An ack applies only if it was given for this exact occurrence (same Since). When
                // there is no active occurrence the stored ack is dropped, so the next occurrence
                // must be acknowledged again.
                if (since != null && _acks.TryGetValue(opcItemId, out var av) && av.Since == since.Value) ack = av;
                else if (since == null) { _acks.TryRemove(opcItemId, out _); } // klid → maž

                // A good-quality tag with a non-numeric value is still listed, with Value NaN and
                // its raw text.
                double numericValue; if (!TryToDouble(tag.Value, out numericValue)) numericValue = double.NaN;
                snap[opcItemId] = new AlarmStatusInfo {
                    OpcItemId = opcItemId, Level = lvl, Type = type, Value = numericValue,
                    ValueText = FormatTagValue(tag.Value), Since = since, Limit = lim, Enabled = isEnable,
                    Acked = ack != null, AckedBy = ack?.By, AckedAt = ack?.At,
                };
            }
            // The reference swap is atomic, so readers see either the old or the new snapshot
            // whole. The counts are published separately and can briefly disagree with it.
            _statusSnapshot = snap;  // atomický přepnutí referenci (thread-safe čtení z webu)
            _outOfRangeCount = outOfRange; _alertCount = alerts; _alarmCount = alarms;
            return stats;
        }

        /// <summary>
        /// Změna stavu alarmu: log, zápis do historie, případně push (OPC-Push)
        /// a notifikace e-mailem / SMS.
        /// </summary>
        private void RaiseTransition(ConfigDatabase db, System.Collections.Generic.Dictionary<string, object?> cfg,
                                     string itemId, int tagId, double value,
                                     AlarmLevel oldLevel, string oldType, AlarmLevel newLevel, string newType)
        {
            // This relies on the enum order Normal < Alert < Alarm. Alarm to Alert is a CHANGE,
            // not a raise, and sends no push, mail or SMS.
            bool raised = newLevel > oldLevel;                 // NORMAL < ALERT < ALARM
            string state = newLevel == AlarmLevel.Normal ? "CLEAR"
                         : (raised ? "SET" : "CHANGE");
            // CLEAR se v historii a logu označuje starým typem.
            string eventType = newLevel == AlarmLevel.Normal ? oldType : newType;
            string icon = newLevel == AlarmLevel.Alarm ? "🔴"
                        : newLevel == AlarmLevel.Alert ? "🟠" : "🟢";
            // Log and history show two decimals in invariant format, e.g. 84.2 becomes "84.20".
            string sVal = value.ToString("F2", CultureInfo.InvariantCulture);
            // ExternalName: v lokálním režimu internal itemId (např. DormeLor.ModbusTCP.PLC1.Teplota),
            // ale zobrazení/log/zprávy mají být v externí syntaxi (ModbusTcp.PLC1.Teplota).
            string eName = _addressSpace.ExternalName(itemId);
            string message = $"{icon} {eName} → {eventType} (hodnota={sVal})";
            MyOpcDaServer.Log($"[AlarmDriver] {message}");

            WriteHistory(db, tagId, eventType, state, value, message);
            // OPC-Push: jen při EXPLICITNÍ volbě push v alarmu (push != 0).
            int pushMask = GetInt(cfg, "push");
            if (pushMask != 0)
            {
                PushService.Attach(db);   // pojistka: lazy start / reinit po přepnutí projektu
                var alarmEvent = new PushService.AlarmEvent
                {
                    ItemId = itemId, Name = eName, Units = _addressSpace.GetTag(itemId)?.Units ?? "",
                    Value = value,
                };
                if (raised && newLevel != AlarmLevel.Normal)   // skutečné povýšení úrovně
                {
                    // Push mask bit 1 covers Alert and bit 2 covers Alarm, so push=2 sends only
                    // alarm events.
                    int levelBit = (newLevel == AlarmLevel.Alarm) ? 2 : 1;   // Alert/NotAck=1, Alarm=2
                    if ((pushMask & levelBit) != 0)
                    {
                        bool isLow = (newType ?? "").EndsWith("LOW");
                        alarmEvent.Kind = "SET";
                        alarmEvent.Level = (int)newLevel;
                        alarmEvent.Type = newType;
                        // The limit is picked from the level and the LOW/HIGH suffix of the type,
                        // so ALERT_LOW reads alertLow.
                        alarmEvent.Limit = GetDouble(cfg, (newLevel == AlarmLevel.Alarm ? "alarm" : "alert") + (isLow ? "Low" : "High"));
                        PushService.Enqueue(alarmEvent);
                    }
                }
                else if (newLevel == AlarmLevel.Normal)        // návrat do NORMAL
                {
                    // A CLEAR is pushed under the bit of the level being left. With push=2, the
                    // end of an alarm is pushed but the end of an alert is not.
                    int levelBit = (oldLevel == AlarmLevel.Alarm) ? 2 : 1;
                    if ((pushMask & levelBit) != 0)
                    {
                        alarmEvent.Kind = "CLEAR";
                        alarmEvent.Level = (int)oldLevel;
                        alarmEvent.Type = oldType;
                        PushService.Enqueue(alarmEvent);
                    }
                }
            }
            // Notifikace e-mailem / SMS brankou (NotificationSender, sdíleno s ScheduleDriver).
            // Mailem jen při SKUTEČNÉM povýšení úrovně (presentni rule parita s pushem).
            if (raised && newLevel != AlarmLevel.Normal)
            {
                // Mail and SMS use the same bit layout as push and are sent only when the level
                // rises.
                int lvlBit = (newLevel == AlarmLevel.Alarm) ? 2 : 1;
                bool mail = (GetInt(cfg, "mail") & lvlBit) != 0;
                bool sms = (GetInt(cfg, "sms") & lvlBit) != 0;
                string notifyText = BuildNotifyMessage(eName, newLevel, newType, value);
                var ids = NotificationSender.ParseIdList(GetStr(cfg, "recipients"));
                var tplValues = NotifyValues(cfg, eName, newLevel, newType, value, notifyText);

                // Odesílání je LICENČNÍ FEATURA (jako SMSGATEWAY ve ScheduleDriver) –
                // bez licence SMS/email nepadají (konfigurace zůstane uložená).
                if (sms && !DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed("SMS"))
                { sms = false; MyOpcDaServer.Log($"[AlarmDriver] SMS notifikace přeskočena – funkce SMS není v licenci: {notifyText}"); }
                if (mail && !DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed("EMAIL"))
                { mail = false; MyOpcDaServer.Log($"[AlarmDriver] E-mail notifikace přeskočena – funkce EMAIL není v licenci: {notifyText}"); }

                if (sms)
                {
                    // Sending runs on the thread pool and is not awaited, so a slow gateway cannot
                    // delay the check cycle; the outcome is only logged.
                    var smsCfg = NotificationSender.LoadSms(db, ids, itemId);
                    if (smsCfg != null && smsCfg.Enabled)
                        System.Threading.Tasks.Task.Run(() =>
                            MyOpcDaServer.Log(NotificationSender.SendSms(smsCfg, notifyText, null, out string? err2)
                                ? $"[AlarmDriver] 📱 SMS notifikace odeslána: {notifyText}"
                                : $"[AlarmDriver] ❌ SMS notifikace selhala: {err2} | {notifyText}"));
                    else MyOpcDaServer.Log($"[AlarmDriver] SMS notifikace přeskočena (brána vypnuta): {notifyText}");
                }
                if (mail)
                {
                    var mailCfg = NotificationSender.LoadMail(db, ids, itemId);
                    if (mailCfg != null && mailCfg.Enabled)
                        System.Threading.Tasks.Task.Run(() =>
                            MyOpcDaServer.Log(NotificationSender.SendMail(mailCfg,
                                NotificationSender.FillTemplate(mailCfg.SubjectTemplate, tplValues),
                                NotificationSender.FillTemplate(mailCfg.BodyTemplate, tplValues), out string? err)
                                ? $"[AlarmDriver] ✉ E-mail notifikace odeslána: {notifyText}"
                                : $"[AlarmDriver] ❌ E-mail notifikace selhala: {err} | {notifyText}"));
                    else MyOpcDaServer.Log($"[AlarmDriver] E-mail notifikace přeskočena (SMTP vypnut): {notifyText}");
                }
            }
        }

        /// <summary>Zápis události alarmu do tabulky AlarmHistory.</summary>
        private void WriteHistory(ConfigDatabase db, int tagId, string alarmType,
                                  string alarmState, double value, string message)
        {
            if (!_historyEnabled) return;
            try
            {
                db.InsertAlarmHistory(tagId, alarmType, alarmState, value, message);
                Interlocked.Increment(ref _historyWritten);
            }
            catch (Exception ex)
            {
                MyOpcDaServer.Log($"[AlarmDriver] Zápis AlarmHistory selhal: {ex.Message}");
            }
        }

        /// <summary>Načte zapínač a retenci archivu z nastavení (alarms.archive.*).
        /// Chybějící/špatné hodnoty ⇒ zapnuto + 90 dní (živý konfigurační refresh).</summary>
        private void LoadHistorySettings(ConfigDatabase db)
        {
            string enabled = (db.GetSystemSetting("alarms.archive.enabled", "true") ?? "true").Trim();
            // Only "false" (any case) or "0" disables the archive. Anything else, including an
            // empty value, enables it.
            _historyEnabled = !(string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase) || enabled == "0");

            string days = (db.GetSystemSetting("alarms.archive.retentionDays", null) ?? "").Trim();
            // Non-numeric or negative values fall back to 90 days. Zero is accepted and means no
            // purge.
            if (!int.TryParse(days, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) || d < 0)
                d = DefaultRetentionDays;
            _historyRetentionDays = d;
        }

        /// <summary>Úklid AlarmHistory starší než retence - nejvýš 1× za hodinu.</summary>
        private void PurgeHistoryIfDue(ConfigDatabase db)
        {
            // Retention 0 keeps the history forever, and disabling the archive also stops purging.
            if (!_historyEnabled || _historyRetentionDays <= 0) return;
            if (DateTime.UtcNow - _lastPurgeUtc < PurgeInterval) return;
            // The time is taken before purging, so a failing purge is retried an hour later rather
            // than every cycle. The first call purges at once because _lastPurgeUtc starts at
            // MinValue.
            _lastPurgeUtc = DateTime.UtcNow;
            try
            {
                int deleted = db.PurgeAlarmHistory(_historyRetentionDays);
                if (deleted > 0)
                    MyOpcDaServer.Log($"[AlarmDriver] 🗄 Archiv alarmů: smazáno {deleted} záznamů starších než {_historyRetentionDays} dní");
            }
            catch (Exception ex)
            {
                MyOpcDaServer.Log($"[AlarmDriver] Úklid AlarmHistory selhal: {ex.Message}");
            }
        }

        // ── Notifikace (NotificationSender) – společná šablona e-mailu/SMS ──

        /// <summary>Jeden řádek zprávy notifikace (začátek události).</summary>
        private static string BuildNotifyMessage(string itemId, AlarmLevel level, string? type, double value)
        {
            string state = level == AlarmLevel.Alarm ? "ALARM" : "VÝSTRAHA";
            string sub = (type ?? "").EndsWith("LOW") ? "pod dolní mezí" : "nad horní mezí";
            string sVal = value.ToString("F2", CultureInfo.InvariantCulture);
            return $"{state}: {itemId} {sub} (hodnota {sVal})";
        }

        /// <summary>Slovník proměnných pro šablony mailu/SMS (jednotný kontrakt
        /// zdroje TAG/ALARM/ROZVRH/ÚDRŽBA – {level} rozliší ALARM/VÝSTRAHA).</summary>
        private static Dictionary<string, string> NotifyValues(Dictionary<string, object?> cfg,
            string itemId, AlarmLevel level, string? type, double value, string message)
        {
            type ??= "";
            bool isLow = type.EndsWith("LOW");
            string lvl = level == AlarmLevel.Alarm ? "alarm" : "alert";
            double? limitD = GetDouble(cfg, lvl + (isLow ? "Low" : "High"));
            string desc = GetStr(cfg, "description") ?? "";
            return MakeValues(level == AlarmLevel.Alarm ? "ALARM" : "VÝSTRAHA", itemId, desc,
                value.ToString("0.##", CultureInfo.InvariantCulture),
                limitD.HasValue ? limitD.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                isLow ? "pod dolní mezí" : "nad horní mezí", message);
        }

        /// <summary>Ukázkové hodnoty pro Test (web /notifications a CLI).</summary>
        public static Dictionary<string, string> SampleNotifyValues() => MakeValues(
            "ALARM", "ModbusTcp.PLC1.Teplota", "Teplota kotle", "84.2", "80", "nad horní mezí",
            "ALARM: ModbusTcp.PLC1.Teplota nad horní mezí (hodnota 84.20)");

        private static Dictionary<string, string> MakeValues(string level, string tag, string desc,
            string value, string limit, string direction, string message)
        {
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["level"]     = level,
                ["tag"]       = tag,
                ["description"] = desc,
                ["name"]      = string.IsNullOrWhiteSpace(desc) ? tag : desc,
                ["value"]     = value,
                ["limit"]     = limit,
                ["direction"] = direction,
                ["time"]      = ServerClock.UtcNow.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                ["server"]    = Environment.MachineName,
                ["message"]   = message,
                ["source"]    = "INDUSTRY",
            };
            return v;
        }

        // ── Pomocné metody pro Config values ──────────────────────────────

        private static string? GetStr(Dictionary<string, object?> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return null;
            return d[key]!.ToString();
        }

        private static bool GetBool(Dictionary<string, object?> d, string key)
        {
            // A missing key means false, so an alarm row without isEnable is treated as disabled.
            if (!d.ContainsKey(key) || d[key] == null) return false;
            if (d[key] is bool b) return b;
            string s = d[key]!.ToString()!.Trim().ToLowerInvariant();
            return s == "true" || s == "1";
        }

        private static double? GetDouble(Dictionary<string, object?> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return null;
            return TryToDouble(d[key]!, out double v) ? v : (double?)null;
        }

        private static int GetInt(Dictionary<string, object?> d, string key)
        {
            var v = GetDouble(d, key);
            // Math.Round defaults to banker's rounding, so a delay of 2.5 becomes 2 and 3.5
            // becomes 4. Missing or non-numeric values give 0, which means no hold-off.
            return v.HasValue ? (int)Math.Round(v.Value) : 0;
        }

        // Zakulaci na 2 desetinna cisla, vyuziti jen pri porovnani logiky alarmu je sice korektni, ale
        // v lokalnim rezimu pak hlasoveni nalsedne neodpovida skutecnosti, zobrazuje se pak rozdil vypocitanou
        // logikou avsak s 2 desetinymi misty. Jelikoz jsou v systemu promenne 1 desetinou jsou vsechny hodnoty
        // nastavovane s maximalne 2 desetinyma cislama, lze pouzit toto zobrazeni i pro vnitrni logiku.
        private static double RoundToDisplay(double x)
        {
          // The value and the limits go through the same F2 text round trip, so the comparison
          // matches the two-decimal display. For example, x=80.004 against alarmHigh=80 compares
          // 80.00 with 80.00 and stays normal, while 80.006 becomes 80.01 and exceeds the limit.
          return double.Parse(x.ToString("F2", CultureInfo.InvariantCulture),
                         NumberStyles.Float, CultureInfo.InvariantCulture);
        }
 
        /// <summary>
        /// Převede hodnotu tagu na text (invariantní kultura, bool jako "true"/"false").
        /// </summary>
        /// <param name="o">The tag value</param>
        private static string FormatTagValue(object? o)
        {
            if (o is null) return "";
            if (o is bool b) return b ? "true" : "false";
            if (o is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (o is float f) return f.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Převede hodnotu tagu na double. Bool hodnota se nepřevádí.
        /// </summary>
        /// <param name="o">value tagu</param>
        /// <param name="value">double hodnota</param>
        private static bool TryToDouble(object? o, out double value)
        {
            value = 0;
            if (o is null) return false;
            if (o is double d) { value = d; return true; }
            if (o is float f)  { value = f; return true; }
            if (o is int i) { value = i;  return true; }
            if (o is long l) { value = l; return true; }
            if (o is short s) { value = s; return true; }
            if (o is bool) return false; // bool se ignoruje
            // With NumberStyles.Any and the invariant culture a comma is a group separator, so
            // "1,5" parses as 15. Leading and trailing spaces are accepted.
            return double.TryParse(o.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        // ── Driver lifecycle ─────────────────────────────────────────────

        public void Pause()
        {
            _paused = true;
            _state = DriverState.Paused;
            MyOpcDaServer.Log($"[{Name}] Pozastaven");
        }

        public void Resume()
        {
            _paused = false;
            _state = DriverState.Running;
            MyOpcDaServer.Log($"[{Name}] Obnoven");
        }

        public void Stop()
        {
            _running = false;
            _state = DriverState.Stopped;
            // This waits at most one second. The thread is a background thread, so a loop that is
            // still sleeping does not keep the process alive.
            _workerThread?.Join(1000);
        }

        public void Dispose() => Stop();
    }
}
