/*
 * Runs a background thread that, about once a second, mirrors per-tag signal configuration from
 * the configuration database into the address space and copies alarm levels from the alarm driver
 * onto Boolean status signals. Reload reads the rows and may first create missing alarm signals
 * for tags whose monitoring is on. It calls ApplySignals only when the signal key changes, then
 * swaps in a new row index under _rowsLock. Tick reads that index each cycle. WriteParam,
 * registered as the address space's signal write hook, looks rows up in the same index, saves
 * parameter writes to the database, updates the row in place and republishes the parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Processing;

/// <summary>
/// Signály pro každý nastavený tag: <c>_con</c>, <c>_wrnH</c>, <c>_wrnL</c>, <c>_almHH</c>,
/// <c>_almLL</c> → Bool (aktivní úrovně z AlarmDriveru) a parametry mezí (<c>_en</c>, <c>_H</c>,
/// <c>_L</c>, <c>_HH</c>, <c>_LL</c>, <c>_wrnDly</c>, <c>_almDly</c>). Uzly se vytvoří z konfigurace
/// v DB; hodnoty se aktualizují v periodickém cyklu.
/// </summary>
public class SignalDriver : IDriver
{
    private readonly AddressSpace _as;
    /// <summary>
    /// Both providers are invoked on every use, so either may yield null at any time; Tick skips
    /// its work and WriteParam returns a refusal message in that case.
    /// </summary>
    private readonly Func<ConfigDatabase?> _dbProvider;
    private readonly Func<AlarmDriver?> _alarms;

    private Thread? _thread;
    /// <summary>
    /// Clearing _running ends the loop after the current pass; _paused only skips Tick while the
    /// loop keeps sleeping.
    /// </summary>
    private volatile bool _running, _paused;
    private DriverState _state = DriverState.Stopped;
    private long _success, _errors;
    private DateTime? _lastSuccess;
    /// <summary>
    /// Starts true so the first Tick loads the configuration; setting it also cuts the loop's sleep
    /// short.
    /// </summary>
    private volatile bool _forceReload = true;
    /// <summary>
    /// Counts ticks since the last reload; it is read and reset only inside Tick on the worker
    /// thread.
    /// </summary>
    private int _sinceReload;
    /// <summary>
    /// Last key handed to ApplySignals; it is null until the first reload, so the first computed
    /// key always differs.
    /// </summary>
    private string? _specKey;

    private readonly object _rowsLock = new();
    /// <summary>
    /// Reload replaces this dictionary as a whole rather than editing it; the lock guards lookups
    /// and the reference swap, while WriteParam changes the row objects themselves in place.
    /// </summary>
    private Dictionary<string, SignalStore.Row> _rows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Item ids whose alarm-signal sync failure was already logged, so each failure is logged once
    /// until a later save for that id succeeds.
    /// </summary>
    private readonly HashSet<string> _syncLogged = new(StringComparer.OrdinalIgnoreCase);

    public SignalDriver(AddressSpace addressSpace, Func<ConfigDatabase?> dbProvider, Func<AlarmDriver?> alarms)
    {
        _as = addressSpace;
        _dbProvider = dbProvider;
        _alarms = alarms;
        // Zápisy do signálových uzlů jdou přes AddressSpace → hook vlastní logikou.
        if (_as != null) _as.SignalWriteHook = WriteParam;
    }

    public string Name => "Signal_Manager";
    public DriverCategory Category => DriverCategory.Processing;
    /// <summary>
    /// Depends only on the thread being alive and not stopped, so a paused driver or one in Error
    /// state still reports healthy.
    /// </summary>
    public bool IsHealthy => _running && _thread != null && _thread.IsAlive;
    public long SuccessCount => _success;
    public long ErrorCount => _errors;
    public DateTime? LastSuccessTime => _lastSuccess;
    public DriverState State => _state;
    public int ConnectionCount => 0;
    /// <summary>
    /// Counts configured signal rows, not tags in the address space.
    /// </summary>
    public int TagCount { get { lock (_rowsLock) return _rows.Count; } }
    public int LastCycleConnectedConnectionCount => 0;
    public int LastCycleFailedConnectionCount => 0;
    public int LastCycleGoodTagCount => 0;
    public int LastCycleBadTagCount => 0;

    /// <summary>Vynutí obnovení konfigurace při dalším cyklu.</summary>
    public void RequestReload() => _forceReload = true;

    public void Start()
    {
        _running = true;
        _state = DriverState.Running;
        _thread = new Thread(Loop) { IsBackground = true, Name = "Signal_Manager" };
        _thread.Start();
    }

    private void Loop()
    {
        while (_running)
        {
            try
            {
                if (!_paused)
                {
                    Tick();
                    // A pass counts as a success even when Tick returned early because no database
                    // or address space was available.
                    Interlocked.Increment(ref _success);
                    _lastSuccess = DateTime.UtcNow;
                    _state = DriverState.Running;
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errors);
                _state = DriverState.Error;
                MyOpcDaServer.Log("[Signály] Chyba: " + ex.Message);
            }
            // Waits up to one second in 250 ms steps and exits early when Stop clears _running or
            // RequestReload sets _forceReload; e.g. a reload requested 300 ms into the wait ends
            // it at the 500 ms check.
            for (int i = 0; i < 4 && _running && !_forceReload; i++) Thread.Sleep(250);
        }
    }

    private void Tick()
    {
        var db = _dbProvider?.Invoke();
        if (db == null || _as == null) return;
        // Konfigurace signálů se načítá při startu a na vyžádání; jinak jen každý pátý
        // cyklus, aby se DB nedotazovala v každém ticku.
        if (_forceReload || ++_sinceReload >= 5)
        {
            // The flag is cleared before Reload runs, so a request that arrives during the reload
            // triggers another one on the next tick; otherwise a reload happens on every fifth
            // tick.
            _forceReload = false;
            _sinceReload = 0;
            Reload(db);
        }

        List<SignalStore.Row> list;
        // Iterates over a copy so a concurrent swap of _rows by Reload cannot disturb the loop.
        lock (_rowsLock) list = _rows.Values.ToList();

        // Aktivní úrovně z AlarmDriveru — ten řeší časování (delay), takže bity
        // _wrn*/_alm* jen přebírají jeho stav.
        IReadOnlyDictionary<string, AlarmStatusInfo>? statusSnapshot = _alarms?.Invoke()?.GetStatusSnapshot();

        foreach (var r in list)
        {
            if (!r.AnyAlarm) continue;
            var tag = _as.GetTag(r.ItemId);
            // Tags not yet present in the address space are skipped and retried on the next tick.
            if (tag == null) continue;
            // _con = simulovaný tag nebo kvalita Good (0xC0)
            bool con = tag.IsSimulated || (tag.Quality & 0xC0) == 0xC0;
            // The quality argument 192 equals 0xC0, the same value the mask above tests for.
            _as.SetSignal(r.ItemId, "_con", con, 192);

            // With monitoring off or no snapshot entry, level stays 0 and type stays empty, which
            // clears all four bits below.
            int level = 0;
            string type = "";
            // Úroveň se přebírá jen je-li hlídání zapnuté
            if (r.AlarmEnabled && statusSnapshot != null
                && statusSnapshot.TryGetValue(r.ItemId, out var info))
            {
                level = info.Level;
                type = info.Type ?? "";
            }
            // Direction comes from the type suffix; e.g. level 2 with a type ending in HIGH sets
            // both _wrnH and _almHH, because the warning bit takes any level of 1 or more, and a
            // type ending in neither sets no bit.
            bool high = type.EndsWith("HIGH", StringComparison.Ordinal);
            bool low = type.EndsWith("LOW", StringComparison.Ordinal);
            _as.SetSignal(r.ItemId, "_wrnH", level >= 1 && high, 192);
            _as.SetSignal(r.ItemId, "_wrnL", level >= 1 && low, 192);
            _as.SetSignal(r.ItemId, "_almHH", level >= 2 && high, 192);
            _as.SetSignal(r.ItemId, "_almLL", level >= 2 && low, 192);
        }
    }

    /// <summary>Tagy se zapnutým hlídáním limitů bez alarmových signálů → signály jsou doplněny
    /// a aktivovány. Neúspěch se v logu hlásí pro každý tag jen jednou.</summary>
    private bool SyncAlarmSignals(ConfigDatabase db, List<SignalStore.Row> list)
    {
        // Without the ALARMS feature nothing is created, and returning false tells Reload not to
        // read the configuration again.
        if (!LicenseService.Current.IsFeatureAllowed("ALARMS")) return false; // licence bez alarmů
        List<string> orphans;
        // A failed query is logged on every reload and treated as no change.
        try { orphans = SignalStore.EnabledAlarmsWithoutSignals(db); }
        catch (Exception ex) { MyOpcDaServer.Log("[Signály] Dorovnání s alarmy: " + ex.Message); return false; }

        bool changed = false;
        // Alarmové signály se do licenčního limitu počítají jako celá sada.
        int alarmGroup = Sig.MonGroup.Length + Sig.WarnGroup.Length + Sig.AlarmGroup.Length;
        foreach (var itemId in orphans)
        {
            var tag = _as.GetTag(itemId);
            // Missing or non-numeric tags are skipped without logging and looked at again on the
            // next reload.
            if (tag == null || !Sig.IsNumeric(tag.DataType)) continue;
            // licenční strop
            int limit = LicenseService.Current.TagLimit;
            // A limit of 0 or less disables the check; otherwise the tag is skipped when the
            // current licensed count plus the group would exceed it, e.g. 95 + 11 > 100.
            if (limit > 0 && _as.LicensedTagCount + alarmGroup > limit)
            {
                if (_syncLogged.Add(itemId))
                    MyOpcDaServer.Log($"[Signály] {itemId}: hlídání je zapnuté, ale alarmové tagy " +
                        $"(+{alarmGroup}) by překročily licenci ({limit}).");
                continue;
            }
            // An existing row supplies alias, raw, calibration, delay and decimal settings so that
            // only the mon/warn/alarm flags change; with no row the save gets an empty alias,
            // those flags off and 2 decimals.
            var row = list.FirstOrDefault(x => x.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase));
            string? error = SignalStore.SaveTagSignals(db, itemId, row?.Alias ?? "", row?.Raw == true, row?.Calib == true,
                                                 mon: true, warn: true, alarm: true, dly: row?.Dly == true, decimals: row?.Decimals ?? 2,
                                                 out int scalingInverted);
            if (error == null)
            {
                // Success clears the logged mark, so a later failure for this tag is logged again.
                _syncLogged.Remove(itemId);
                changed = true;
                MyOpcDaServer.Log($"[Signály] {itemId}: hlídání zapnuté v Mezích → vytvořeny alarmové signály");
                // Audit failures are only logged; they do not undo the save or the changed result,
                // and the old-value text is a dash when no row existed.
                try { SignalStore.AddAuditSafe(db, "SIGNALS_UPDATE", itemId,
                    "Alarmové signály dorovnány se zapnutým hlídáním",
                    row == null ? "—" : "hlídání=0; výstrahy=0; alarmy=0",
                    "hlídání=1; výstrahy=1; alarmy=1", "server"); }
                catch (Exception aex) { MyOpcDaServer.Log("[Signály] Audit: " + aex.Message); }
            }
            else if (_syncLogged.Add(itemId))
                MyOpcDaServer.Log($"[Signály] {itemId}: {error}");
        }
        // True when any tag received signals, which makes Reload read the configuration again.
        return changed;
    }

    private void Reload(ConfigDatabase db)
    {
        List<SignalStore.Row> list;
        // On a read failure the previous _rows and _specKey stay in effect until the next reload.
        try { list = SignalStore.GetTagSignals(db); }
        catch (Exception ex) { MyOpcDaServer.Log("[Signály] Načtení konfigurace: " + ex.Message); return; }
        // Dorovnání s alarmy zapisuje signály do DB → konfiguraci načíst znovu
        if (SyncAlarmSignals(db, list))
        {
            try { list = SignalStore.GetTagSignals(db); }
            catch (Exception ex) { MyOpcDaServer.Log("[Signály] Načtení konfigurace: " + ex.Message); return; }
        }

        // Licence bez alarmové funkce: hlídací uzly se nevytvoří ani se nezapisují
        bool alarmsLicensed = LicenseService.Current.IsFeatureAllowed("ALARMS");
        // Without the licence feature the four monitoring flags are masked off in the specs, while
        // alias, Raw, Calib and decimals still apply.
        var specs = list.Select(r => new SignalSpec
        {
            BaseId = r.ItemId, Alias = r.Alias, Raw = r.Raw, Calib = r.Calib,
            Mon = r.Mon && alarmsLicensed, Warn = r.Warn && alarmsLicensed, Alarm = r.Alarm && alarmsLicensed,
            Dly = r.Dly && alarmsLicensed, Decimals = r.Decimals
        }).ToList();
        // Kromě klíče signálů i přítomnost cílového tagu: objeví-li se tag později,
        // změní se klíč a signály se aplikují znovu.
        string key = string.Join(";", specs.Select(s => s.Key + (_as.TagExists(s.BaseId) ? '+' : '-')).OrderBy(x => x));
        if (key != _specKey)
        {
            _as.ApplySignals(specs);
            _specKey = key;
        }

        var index = new Dictionary<string, SignalStore.Row>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in list)
        {
            if (!alarmsLicensed)
            {
                // Clearing the flags on the row itself makes Tick and WriteParam see the same
                // licence-limited flags as the specs.
                r.Mon = r.Warn = r.Alarm = r.Dly = false;
            }
            // A later row with the same item id, in any letter case, overwrites an earlier one.
            index[r.ItemId] = r;
            // Scale is raised to at least 0.5, the same minimum WriteParam enforces for _scl; e.g.
            // a stored 0.2 is used as 0.5 here but is not written back to the database.
            if (r.Scale < 0.5) r.Scale = 0.5;
            // kalibrace (násobek a posun) se předá adresnímu prostoru
            if (r.Calib) _as.SetCalibration(r.ItemId, r.Scale, r.Offset);
            if (r.AnyAlarm) PublishAlarmParams(r);
        }
        // Swapping in the finished index under the lock lets readers see either the old set or the
        // new one, never a half-built one.
        lock (_rowsLock) _rows = index;
    }

    /// <summary>
    /// Limits are rounded to the row's decimal places before publishing; delays go out as the
    /// stored whole seconds.
    /// </summary>
    private void PublishAlarmParams(SignalStore.Row r)
    {
        int dec = r.Decimals;
        _as.SetSignal(r.ItemId, "_en", r.AlarmEnabled, 192);
        _as.SetSignal(r.ItemId, "_H", Sig.Round(r.AlertHigh, dec), 192);
        _as.SetSignal(r.ItemId, "_L", Sig.Round(r.AlertLow, dec), 192);
        _as.SetSignal(r.ItemId, "_HH", Sig.Round(r.AlarmHigh, dec), 192);
        _as.SetSignal(r.ItemId, "_LL", Sig.Round(r.AlarmLow, dec), 192);
        _as.SetSignal(r.ItemId, "_wrnDly", r.AlertDelay, 192);
        _as.SetSignal(r.ItemId, "_almDly", r.AlarmDelay, 192);
    }

    /// <summary>Hook zápisu do signálu: uloží hodnotu do DB (tabulky alarms/tags), aktualizuje
    /// konfiguraci a vrátí null = "OK" nebo důvod zamítnutí. Stavové signály
    /// (_con/_wrnH/…) jsou jen pro čtení.</summary>
    private string? WriteParam(string baseId, string suffix, object value, string caller)
    {
        var db = _dbProvider?.Invoke();
        if (db == null) return "Konfigurace není dostupná.";

        SignalStore.Row? row;
        lock (_rowsLock) _rows.TryGetValue(baseId, out row);
        // Only item ids known from the last reload can be written; a tag added to the database
        // since then is refused until the next reload.
        if (row == null) return "Signál " + baseId + suffix + " není nastavený.";

        string oldVal, newVal;
        try
        {
            switch (suffix)
            {
                case "_en":
                {
                    // _en accepts anything ParseBool handles, so it never fails as not-a-number.
                    bool on = ParseBool(value);
                    oldVal = row.AlarmEnabled ? "true" : "false";
                    newVal = on ? "true" : "false";
                    // The database is written before the in-memory row; if the write throws, the
                    // row keeps its old value and the catch returns the error text.
                    SignalStore.SetAlarmField(db, row.TagId, "is_enable", on ? 1 : 0);
                    row.AlarmEnabled = on;
                    break;
                }
                default:
                {
                    // Every other suffix must parse as a number first, so a non-number written to
                    // a status signal gets the not-a-number message rather than the read-only one.
                    if (!TryNumber(value, out double d)) return "Hodnota „" + value + "“ není číslo.";
                    // Rounding happens before the range checks; e.g. if DecimalsOf gives one
                    // decimal place, 0.46 for _scl rounds to 0.5 and is accepted.
                    d = Sig.Round(d, Sig.DecimalsOf(suffix, row.Decimals));
                    newVal = d.ToString("R", CultureInfo.InvariantCulture);
                    switch (suffix)
                    {
                        case "_scl":
                            if (d < 0.5) return "Násobek (_scl) musí být alespoň 0,5.";
                            oldVal = Num(row.Scale);
                            // Scale and offset are stored together, so each write passes the
                            // other's current value along.
                            SignalStore.SetTagCalibration(db, row.TagId, d, row.Offset);
                            row.Scale = d;
                            _as.SetCalibration(baseId, row.Scale, row.Offset);
                            break;
                        case "_ofs":
                            oldVal = Num(row.Offset);
                            SignalStore.SetTagCalibration(db, row.TagId, row.Scale, d);
                            row.Offset = d;
                            _as.SetCalibration(baseId, row.Scale, row.Offset);
                            break;
                        case "_H":
                            oldVal = Num(row.AlertHigh);
                            SignalStore.SetAlarmField(db, row.TagId, "alert_high", d);
                            row.AlertHigh = d; row.AlarmRow = true;
                            break;
                        case "_L":
                            oldVal = Num(row.AlertLow);
                            SignalStore.SetAlarmField(db, row.TagId, "alert_low", d);
                            row.AlertLow = d; row.AlarmRow = true;
                            break;
                        case "_HH":
                            oldVal = Num(row.AlarmHigh);
                            SignalStore.SetAlarmField(db, row.TagId, "alarm_high", d);
                            row.AlarmHigh = d; row.AlarmRow = true;
                            break;
                        case "_LL":
                            oldVal = Num(row.AlarmLow);
                            SignalStore.SetAlarmField(db, row.TagId, "alarm_low", d);
                            row.AlarmLow = d; row.AlarmRow = true;
                            break;
                        case "_wrnDly":
                        case "_almDly":
                        {
                            // The delay must lie within one day in seconds; the row keeps only the
                            // whole part, e.g. 2.7 becomes 2, while the database receives the
                            // rounded double.
                            if (d < 0 || d > 86400) return "Zpoždění musí být 0 až 86400 s.";
                            bool wrn = suffix == "_wrnDly";
                            int cur = wrn ? row.AlertDelay : row.AlarmDelay;
                            oldVal = cur.ToString(CultureInfo.InvariantCulture);
                            SignalStore.SetAlarmField(db, row.TagId, wrn ? "alert_delay" : "alarm_delay", d);
                            if (wrn) row.AlertDelay = (int)d; else row.AlarmDelay = (int)d;
                            row.AlarmRow = true;
                            break;
                        }
                        default:
                            // Status signals such as _con end up here and are refused.
                            return "Signál " + baseId + suffix + " je jen pro čtení.";
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            return "Uložení selhalo: " + ex.Message;
        }

        // Republishing puts the accepted, rounded value back on the signal nodes.
        if (row.AnyAlarm) PublishAlarmParams(row);
        // Calibration lives in the tags table and is pushed to the address space directly, so only
        // alarm fields ask the alarm driver to reload.
        if (suffix != "_scl" && suffix != "_ofs")
            _alarms?.Invoke()?.RequestConfigReload();            // limit/enable/delay v DB → alarm-driver při příštím cyklu
        MyOpcDaServer.Log($"[Signály] {baseId}{suffix}: {oldVal} → {newVal} ({caller})");
        if (caller != "REST")                                      // REST volající zapisuje audit sám
        {
            try { SignalStore.AddAuditSafe(db, "SIGNAL_WRITE", baseId + suffix,
                        "Změna parametru signálu z " + caller, oldVal, newVal, caller); }
            catch (Exception ex) { MyOpcDaServer.Log("[Signály] Audit: " + ex.Message); }
        }
        // Null tells the address space hook that the write succeeded.
        return null;
    }

    /// <summary>
    /// Round-trip format with invariant culture, so logs and audit always use '.' as the decimal
    /// separator.
    /// </summary>
    private static string Num(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Bool přímo; číslo → true, není-li 0; jinak true jen pro text "true".</summary>
    private static bool ParseBool(object? v)
    {
        if (v is bool b) return b;
        string s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        // E.g. "0" gives false, "1.5" gives true and "yes" gives false.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d != 0;
        return s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Převod na konečné číslo; bool, NaN a nekonečno se odmítnou.</summary>
    private static bool TryNumber(object? v, out double d)
    {
        d = 0;
        if (v == null || v is bool) return false;
        if (v is string str)
            return double.TryParse(str.Trim().Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out d)
                   && !double.IsNaN(d) && !double.IsInfinity(d);
        // Other types go through Convert, and a conversion that throws counts as not a number.
        try { d = Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return false; }
        return !double.IsNaN(d) && !double.IsInfinity(d);
    }

    public void Pause() { _paused = true; _state = DriverState.Paused; }
    public void Resume() { _paused = false; _state = DriverState.Running; }
    /// <summary>
    /// Waits at most 1.5 s for the loop, which must finish its current Tick and at most one 250 ms
    /// sleep step; after a longer wait Stop returns with the thread still running.
    /// </summary>
    public void Stop() { _running = false; _state = DriverState.Stopped; _thread?.Join(1500); }
    public void Dispose() { Stop(); }
}
