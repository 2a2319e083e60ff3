/*
 * Runs a background worker that every five seconds builds cycle statistics from the address space
 * and publishes them through the driver counters. No trend values are computed, so every tag is
 * reported good and no connections are counted. Pause and Resume only toggle a flag that the loop
 * polls every 100 ms, and Stop ends the loop and waits up to one second for it.
 */
using System;
using System.Threading;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Processing;

/// <summary>Rezerva pro výpočty trendů; zatím se nic nepočítá.</summary>
public class TrendDriver : IDriver
{
    private readonly AddressSpace _addressSpace;
    private Thread? _workerThread;
    private volatile bool _running;
    private volatile bool _paused;
    private DriverState _state;
    private long _successCount;
    private long _errorCount;
    private DateTime? _lastSuccessTime;
    private int _lastCycleConnectedConnectionCount;
    private int _lastCycleFailedConnectionCount;
    private int _lastCycleGoodTagCount;
    private int _lastCycleBadTagCount;

    public string Name => "Trend_Calculator";
    public DriverCategory Category => DriverCategory.Processing;
    /// <summary>
    /// Unlike SignalDriver, a paused driver or one in Error state reports unhealthy.
    /// </summary>
    public bool IsHealthy => _running && _state == DriverState.Running && _workerThread != null && _workerThread.IsAlive;
    public long SuccessCount => _successCount;
    public long ErrorCount => _errorCount;
    public DateTime? LastSuccessTime => _lastSuccessTime;
    public DriverState State => _state;
    public int ConnectionCount => 0;
    /// <summary>
    /// Queries the address space on every read instead of using the last cycle's figure.
    /// </summary>
    public int TagCount => _addressSpace.GetAllTags().Count;
    public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
    public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
    public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
    public int LastCycleBadTagCount => _lastCycleBadTagCount;

    private readonly int _calculateIntervalMs = 5000; // Vypočítávat každých 5 sekund

    public TrendDriver(AddressSpace addressSpace)
    {
        _addressSpace = addressSpace;
    }

    public void Start()
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ PROCESSING DRIVER:  {Name}  (interval={_calculateIntervalMs}ms)");
        _running = true;
        _state = DriverState.Running;
        _workerThread = new Thread(WorkerLoop) { IsBackground = true, Name = "Trend_Calc" };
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
                    Thread.Sleep(100);
                    continue;
                }

                // The per-cycle counters are copied only after a successful calculation; an
                // exception leaves the previous cycle's values in place.
                var stats = CalculateTrends();

                _lastCycleConnectedConnectionCount = stats.ConnectedConnectionCount;
                _lastCycleFailedConnectionCount = stats.FailedConnectionCount;
                _lastCycleGoodTagCount = stats.GoodTagCount;
                _lastCycleBadTagCount = stats.BadTagCount;

                Interlocked.Increment(ref _successCount);
                _lastSuccessTime = DateTime.UtcNow;
                _state = DriverState.Running;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorCount);
                _state = DriverState.Error;
                MyOpcDaServer.Log($"[TrendDriver] Chyba: {ex.Message}");
            }

            // This sleep cannot be interrupted, so a stop may take up to the full 5 s interval to
            // end the loop, longer than Stop's one-second join.
            Thread.Sleep(_calculateIntervalMs);
        }
    }

    private CycleStatistics CalculateTrends()
    {
        var tags = _addressSpace.GetAllTags();

        // Zatím se nic nepočítá; všechny tagy se hlásí jako dobré
        return new CycleStatistics
        {
            ConnectionCount = 0,
            ConnectedConnectionCount = 0,
            FailedConnectionCount = 0,
            TagCount = tags.Count,
            GoodTagCount = tags.Count,
            BadTagCount = 0
        };
    }

    /// <summary>
    /// Plain field bag filled once per cycle; the driver copies out only the four per-cycle counts.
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
        _workerThread?.Join(1000); // Počkat max 1s na dokončení
    }

    public void Dispose()
    {
        Stop();
    }
}
