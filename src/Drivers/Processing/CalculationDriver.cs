/*
 * Runs a background loop that, every 2000 ms, counts the tags in the address space and publishes
 * the counts as last-cycle statistics, together with success and error counters. It performs no
 * calculation on tag values. Every tag is reported good and every connection count is zero. Pause
 * makes the loop idle in 100 ms steps, and Stop ends it, waiting up to one second.
 */
using System;
using System.Linq;
using System.Threading;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Processing
{
    public class CalculationDriver : IDriver
    {
        private readonly AddressSpace _addressSpace;
        private Thread _workerThread;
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

        public string Name => "Calculation_Engine";
        public DriverCategory Category => DriverCategory.Processing;
        /// <summary>
        /// Also requires state Running, so it is false while paused, and after a failed cycle until
        /// a later cycle succeeds.
        /// </summary>
        public bool IsHealthy => _running && _state == DriverState.Running && _workerThread != null && _workerThread.IsAlive;
        public long SuccessCount => _successCount;
        public long ErrorCount => _errorCount;
        public DateTime? LastSuccessTime => _lastSuccessTime;
        public DriverState State => _state;
        public int ConnectionCount => 0; // No external connections
        /// <summary>
        /// Calls GetAllTags on every read, so the count follows the address space live rather than
        /// the last cycle.
        /// </summary>
        public int TagCount => _addressSpace.GetAllTags().Count;
        public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
        public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
        public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
        public int LastCycleBadTagCount => _lastCycleBadTagCount;

        /// <summary>
        /// The same wait follows failed cycles, so a failing cycle is retried every 2 s.
        /// </summary>
        private readonly int _calculateIntervalMs = 2000; // 2 seconds default

        public CalculationDriver(AddressSpace addressSpace)
        {
            _addressSpace = addressSpace;
        }

        public void Start()
        {
            Console.WriteLine("[{0:HH:mm:ss.fff}] ▶ PROCESSING DRIVER:  {1}  (interval={2}ms)", DateTime.Now, Name, _calculateIntervalMs);
            _running = true;
            _state = DriverState.Running;
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "Calc_Engine"
            };
            _workerThread.Start();
        }

        private void WorkerLoop()
        {
            while (_running)
            {
                try
                {
                    // The paused branch skips the 2 s sleep, so Resume takes effect within about
                    // 100 ms.
                    if (_paused)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // Only the good, bad and connection counts are copied to the fields the
                    // properties expose.
                    var stats = PerformCalculations(); // Expose statistics
                    _lastCycleConnectedConnectionCount = stats.ConnectedConnectionCount;
                    _lastCycleFailedConnectionCount = stats.FailedConnectionCount;
                    _lastCycleGoodTagCount = stats.GoodTagCount;
                    _lastCycleBadTagCount = stats.BadTagCount;
                    Interlocked.Increment(ref _successCount);
                    _lastSuccessTime = DateTime.UtcNow;
                    // A successful cycle sets the state back to Running, which clears an Error
                    // left by an earlier failed cycle.
                    _state = DriverState.Running;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _errorCount);
                    // Error stays the reported state until the next cycle succeeds.
                    _state = DriverState.Error;
                    MyOpcDaServer.Log($"[CalculationDriver] Chyba: {ex.Message}");
                }

                Thread.Sleep(_calculateIntervalMs);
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

        private CycleStatistics PerformCalculations()
        {
            // Every tag present is counted as good, so BadTagCount is always 0 here.
            var allTags = _addressSpace.GetAllTags();
            
            var stats = new CycleStatistics
            {
                ConnectionCount = 0, // No external connections
                ConnectedConnectionCount = 0,
                FailedConnectionCount = 0,
                TagCount = allTags.Count,
                GoodTagCount = allTags.Count, // Calc driver can't fail
                BadTagCount = 0
            };

            return stats;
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
            // The loop may be in its 2 s sleep, so Stop can return before the thread ends. The
            // thread is a background thread, so it does not keep the process alive.
            _workerThread?.Join(1000);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
