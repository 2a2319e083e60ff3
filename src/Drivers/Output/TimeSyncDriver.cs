/*
 * Runs a background loop about once a second that measures the device clock against NTP servers
 * and publishes the results as address-space tags. The constructor loads settings so ServerClock's
 * check flag is set before other drivers start. The loop then reloads them every tenth active pass
 * or after RequestReload. While enabled, a measurement runs on the first pass, on request, or once
 * IntervalSec has elapsed. It queries the servers in list order, keeps the latest and latest good
 * result, and drives ServerClock correction and verification. While disabled, the latest result
 * and the correction are cleared. Pause skips whole passes, including tag writes.
 */
using System.Globalization;
using DormeLor.Config;
using DormeLor.Config.TimeSync;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Output;

/// <summary>
/// Driver synchronizace času.
///  - Vystavuje tagy "Server.Ntp*", "Server.DeviceTime", "Server.TimeOffsetMs" atd.
///  - Volitelně koriguje serverový čas (ServerClock) podle naměřené odchylky od NTP.
///
/// Změny nastavení se načítají z konfigurace nejpozději do ~10 s – bez restartu služby.
/// </summary>
public class TimeSyncDriver : IDriver
{
    public const string TagOnline = "Server.NtpOnline";
    public const string TagStatus = "Server.NtpStatus";
    public const string TagServer = "Server.NtpServer";
    public const string TagServerTime = "Server.NtpServerTime";
    public const string TagDeviceTime = "Server.DeviceTime";
    public const string TagOffsetMs = "Server.TimeOffsetMs";
    public const string TagSyncOk = "Server.TimeSyncOk";
    public const string TagStratum = "Server.NtpStratum";
    public const string TagDelayMs = "Server.NtpDelayMs";
    public const string TagLastCheck = "Server.NtpLastCheck";

    private const string TimeFmt = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly AddressSpace _addressSpace;
    private readonly Func<ConfigDatabase?> _dbProvider;

    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _paused;
    private DriverState _state;
    private long _successCount;
    private long _errorCount;
    private DateTime? _lastSuccessTime;

    /// <summary>
    /// Written by the loop thread and read from other threads through Describe and the properties.
    /// Readers copy the reference to a local first so one call sees one result.
    /// </summary>
    private volatile SntpResult? _last;       // poslední měření (úspěch i chyba)
    private volatile SntpResult? _lastGood;   // poslední úspěšné měření
    private volatile TimeSyncSettings _settings = new();

    /// <summary>
    /// Both flags start true, so the first loop pass loads settings and measures at once instead of
    /// waiting.
    /// </summary>
    private volatile bool _forceCheck = true;
    private volatile bool _forceReload = true;
    /// <summary>
    /// This stopwatch is not running until the first measurement, and the loop treats a stopped
    /// watch as due.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _sinceCheck = new();

    public TimeSyncDriver(AddressSpace addressSpace, Func<ConfigDatabase?> dbProvider)
    {
        _addressSpace = addressSpace;
        _dbProvider = dbProvider;

        // nastavení ihned, ještě před spuštěním ostatních driverů
        try
        {
            var db = dbProvider?.Invoke();
            if (db != null)
            {
                _settings = TimeSyncSettings.Load(db);
            }
            // If loading throws, the default settings stay and the flag is not set here. The loop
            // sets it again on every active pass.
            ServerClock.SetCheckEnabled(_settings != null && _settings.Enabled);
        }
        catch (Exception ex)
        {
            MyOpcDaServer.Log("[TimeSync] Nastavení nelze načíst: " + ex.Message);
        }
    }

    public string Name => "Time_Sync";
    public DriverCategory Category => DriverCategory.Output;
    public DriverState State => _state;
    /// <summary>
    /// Reflects only that the loop thread is alive. It does not reflect NTP reachability or offset.
    /// </summary>
    public bool IsHealthy => _running && _thread != null && _thread.IsAlive;
    public long SuccessCount => Interlocked.Read(ref _successCount);
    public long ErrorCount => Interlocked.Read(ref _errorCount);
    public DateTime? LastSuccessTime => _lastSuccessTime;
    public TimeSyncSettings Settings => _settings;
    public SntpResult? LastResult => _last;
    public SntpResult? LastGoodResult => _lastGood;

    /// <summary>Vynutí okamžité znovunačtení nastavení a nové měření.</summary>
    public void RequestReload()
    {
        _forceReload = true;
        _forceCheck = true;
    }

    /// <summary>Aktuální stav synchronizace času.</summary>
    public void Describe(out bool online, out bool syncOk, out string status)
    {
        // Both references are read once so the three outputs agree even if the loop replaces them
        // mid-call.
        var s = _settings; var r = _last;
        online = s.Enabled && r != null && r.Success;
        // The null-forgiving operator holds because online is false when r is null, and && stops
        // before reading r.
        syncOk = online && Math.Abs(r!.OffsetMs) <= s.MaxOffsetMs;
        // Order matters: disabled wins over any stored result, then missing, failed and over-limit
        // results in turn.
        if (!s.Enabled) { status = "Vypnuto"; return; }
        if (r == null) { status = "Čeká na první měření"; return; }
        if (!r.Success) { status = "Chyba: " + r.Error; return; }
        // Worked example: an offset of 2500 ms against a 1000 ms limit gives "Odchylka 2.5 s je
        // nad limitem 1 s …". A negative offset of the same size fails too, because of Math.Abs.
        if (!syncOk) { status = $"Odchylka {(r.OffsetMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)} s je nad limitem {(s.MaxOffsetMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)} s – hodiny zařízení nejsou synchronizované"; return; }
        status = "OK";
    }

    public void Start()
    {
        _running = true;
        _state = DriverState.Running;
        // A background thread does not keep the process alive at exit.
        _thread = new Thread(Loop) { IsBackground = true, Name = "Time_Sync" };
        _thread.Start();
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ OUTPUT DRIVER:  {Name}");
    }

    private void Loop()
    {
        int ticks = 0;
        while (_running)
        {
            try
            {
                if (!_paused)
                {
                    // The counter advances only on unforced, unpaused passes. With the one-second
                    // sleep, this means a reload roughly every ten active seconds.
                    if (_forceReload || ++ticks >= 10)
                    {
                        // nastavení se znovu načítá jednou za ~10 s – změny se projeví bez restartu služby
                        ticks = 0;
                        _forceReload = false;
                        var db = _dbProvider?.Invoke();
                        if (db != null)
                        {
                            _settings = TimeSyncSettings.Load(db);
                        }
                    }
                    var s = _settings;
                    // Set on every pass so an Enabled change picked up by a reload reaches
                    // ServerClock within a second.
                    ServerClock.SetCheckEnabled(s.Enabled);

                    // For example, with IntervalSec 60 a measurement runs at most once a minute
                    // unless RequestReload forces one.
                    if (s.Enabled && (_forceCheck || !_sinceCheck.IsRunning || _sinceCheck.Elapsed.TotalSeconds >= s.IntervalSec))
                    {
                        _forceCheck = false;
                        Measure(s);
                        _sinceCheck.Restart();
                    }
                    else if (!s.Enabled)
                    {
                        // The stopwatch is not reset here. After re-enabling, the status reads
                        // "Čeká na první měření" until the interval elapses or a check is forced.
                        _last = null;
                        ServerClock.ClearCorrection();
                    }

                    PublishTags();
                }
            }
            catch (Exception ex)
            {
                // An exception from loading, measuring or publishing is counted and logged. The
                // loop carries on after the sleep.
                Interlocked.Increment(ref _errorCount);
                MyOpcDaServer.Log("[TimeSync] Chyba: " + ex.Message);
            }

            // The sleep also runs while paused, so a paused driver still wakes each second to
            // check the flags.
            Thread.Sleep(1000);
        }
    }

    /// <summary>První odpovídající server ze seznamu (v pořadí seznamu).</summary>
    public static SntpResult QueryFirst(IList<string> servers)
    {
        // The ??= assignment keeps the first failure's result, so its error is what gets reported
        // when every server fails.
        SntpResult? lastFail = null;
        foreach (var srv in servers)
        {
            var r = SntpClient.Query(srv, 3000);
            if (r.Success)
            {
                return r;
            }

            lastFail ??= r;
        }

        // An empty server list produces a failed result carrying the current time as its check
        // time.
        return lastFail ?? new SntpResult { Error = "Není zadán žádný NTP server.", CheckedUtc = DateTime.UtcNow };
    }

    private void Measure(TimeSyncSettings s)
    {
        // The previous result is captured before it is replaced, so the change-only logging below
        // can compare the two.
        var prev = _last;
        var r = QueryFirst(s.ServerList);
        _last = r;

        if (r.Success)
        {
            _lastGood = r;
            Interlocked.Increment(ref _successCount);
            _lastSuccessTime = DateTime.UtcNow;

            if (s.CorrectTimestamps)
            {
                // The lifetime is three intervals with a 60 s floor. For example, IntervalSec 30
                // gives 90 s, and IntervalSec 10 gives 60 s.
                ServerClock.SetCorrection(r.OffsetMs, TimeSpan.FromSeconds(Math.Max(60, s.IntervalSec * 3)));
            }
            else
            {
                ServerClock.ClearCorrection();
            }

            // With correction on, the clock is marked verified whatever the offset size. Without
            // it, the offset must be within MaxOffsetMs.
            if (s.CorrectTimestamps || Math.Abs(r.OffsetMs) <= s.MaxOffsetMs)
            {
                // čas zařízení ověřen NTP serverem (v rámci limitu)
                ServerClock.MarkVerified(TimeSpan.FromSeconds(Math.Max(60, s.IntervalSec * 3)));
            }
            else
            {
                // odchylka nad limitem bez opravy časů => čas není hodnověrný čas UTC zařízení
                ServerClock.MarkUnverified();
            }
        }
        else
        {
            // A failed query leaves _lastGood and the ServerClock correction and verification as
            // they were.
            Interlocked.Increment(ref _errorCount);
        }

        // log jen při změně stavu nebo serveru
        bool providerChanged = prev != null && prev.Server != r.Server;
        // A line is logged on the first measurement, on a switch between success and failure, or
        // when a different server answered.
        if (prev == null || prev.Success != r.Success || providerChanged)
        {
            MyOpcDaServer.Log(!r.Success
                ? "[TimeSync] NTP nedostupný: " + r.Error
                : $"[TimeSync] NTP {r.Server} ({r.Address}) OK – stratum {r.Stratum}, odchylka {r.OffsetMs.ToString("0.0", CultureInfo.InvariantCulture)} ms, zpoždění {r.DelayMs.ToString("0.0", CultureInfo.InvariantCulture)} ms");
        }

        // varování jen při prvním překročení limitu
        if (r.Success && Math.Abs(r.OffsetMs) > s.MaxOffsetMs)
        {
            // The warning fires only on the transition into over-limit: no previous result, a
            // failed previous result, or a previous offset within the limit.
            if (prev == null || !prev.Success || Math.Abs(prev.OffsetMs) <= s.MaxOffsetMs)
            {
                MyOpcDaServer.Log($"[TimeSync] POZOR: hodiny zařízení se liší od NTP o {(r.OffsetMs / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)} s (limit {(s.MaxOffsetMs / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)} s)");
            }
        }
    }

    private void PublishTags()
    {
        var ts = _addressSpace;
        if (ts == null)
        {
            return;
        }

        Describe(out bool online, out bool syncOk, out string status);
        var good = _lastGood;
        var s = _settings;
        DateTime nowUtc = DateTime.UtcNow;

        ts.WriteValue(TagOnline, online);
        ts.WriteValue(TagStatus, status);
        ts.WriteValue(TagSyncOk, syncOk);
        // Device time is the local rendering of DateTime.UtcNow. Server time adds the measured
        // offset, so +250 ms shows a time 250 ms later.
        ts.WriteValue(TagDeviceTime, nowUtc.ToLocalTime().ToString(TimeFmt, CultureInfo.InvariantCulture));

        // When disabled or before any success, empty and zero values overwrite the tags so they do
        // not keep stale server data.
        if (s.Enabled && good != null)
        {
            ts.WriteValue(TagServer, string.IsNullOrEmpty(good.Address) ? good.Server : good.Server + " (" + good.Address + ")");
            ts.WriteValue(TagServerTime, nowUtc.AddMilliseconds(good.OffsetMs).ToLocalTime().ToString(TimeFmt, CultureInfo.InvariantCulture));
            ts.WriteValue(TagOffsetMs, good.OffsetMs);
            ts.WriteValue(TagStratum, good.Stratum);
            ts.WriteValue(TagDelayMs, good.DelayMs);
        }
        else
        {
            ts.WriteValue(TagServer, "");
            ts.WriteValue(TagServerTime, "");
            ts.WriteValue(TagOffsetMs, 0.0);
            ts.WriteValue(TagStratum, 0);
            ts.WriteValue(TagDelayMs, 0.0);
        }

        var r = _last;
        // The last check uses the latest attempt, including failures, and drops the milliseconds
        // shown in the other time tags.
        ts.WriteValue(TagLastCheck, r == null ? "" : r.CheckedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    public void Pause()
    {
        // The loop reads this flag and skips reloads, measurements and tag writes until Resume.
        _paused = true;
        _state = DriverState.Paused;
    }

    public void Resume()
    {
        _paused = false;
        _state = DriverState.Running;
    }

    public void Stop()
    {
        _running = false;
        _state = DriverState.Stopped;
        // The wait is bounded at 4 s. The loop exits after its current sleep, and a longer
        // measurement can outlast the Join.
        _thread?.Join(4000);
    }

    public void Dispose() => Stop();
}
