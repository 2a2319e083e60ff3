/*
 * Wraps an OPC DA server in the driver interface so the driver system can start, pause, resume and
 * stop it and read health counters. The constructor fixes ownership. A server passed in is only
 * marked running and is never created or disposed here. Otherwise Start creates and starts one,
 * and Stop stops, disposes and drops it. Start gives up in a 64-bit process and sets the Error
 * state without throwing. A failure while creating or starting the server is counted, logged and
 * rethrown. Pause and Resume change only the reported state.
 */
using DormeLor.Drivers.Core;
using System;
using System.Threading;

namespace DormeLor.Drivers.Output;

/// <summary>
/// OPC DA Server driver wrapper for integration with the driver system
/// </summary>
public class OpcDaServerDriver : IDriver
{
    private readonly AddressSpace _addressSpace;
    private MyOpcDaServer? _opcServer;
    /// <summary>
    /// True only when no existing server was given. It decides whether Start creates the server and
    /// Stop disposes it.
    /// </summary>
    private readonly bool _ownsServer;
    private volatile bool _running;
    public string Name => "OPC_DA_Server";
    public DriverCategory Category => DriverCategory.Output;
    private DriverState _state;
    private long _successCount;
    private long _errorCount;
    private DateTime? _lastSuccessTime;
    private int _lastCycleConnectedConnectionCount;
    private int _lastCycleFailedConnectionCount;
    private int _lastCycleGoodTagCount;
    private int _lastCycleBadTagCount;

    public OpcDaServerDriver(AddressSpace addressSpace, MyOpcDaServer? existingServer = null)
    {
        _addressSpace = addressSpace;
        if (existingServer != null)
        {
            _opcServer = existingServer;
            _ownsServer = false;
            return;
        }

        _ownsServer = true;
    }

    /// <summary>
    /// Pause sets the Paused state, so it makes this false even though the server object stays up.
    /// </summary>
    public bool IsHealthy => _running && _state == DriverState.Running && _opcServer != null;
    public long SuccessCount => _successCount;
    public long ErrorCount => _errorCount;
    public DateTime? LastSuccessTime => _lastSuccessTime;
    public DriverState State => _state;
    /// <summary>
    /// Reports 1 whenever the running flag is set, not the number of connected clients.
    /// </summary>
    public int ConnectionCount => _running ? 1 : 0;
    public int TagCount => _addressSpace.GetAllTags().Count;
    public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
    public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
    public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
    public int LastCycleBadTagCount => _lastCycleBadTagCount;

    public void Start()
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ OUTPUT DRIVER:  {Name}  (OPC DA Server wrapper)");
        // The check happens before the try, so this path returns with Error state and does not
        // throw or touch the error counter.
        if (Environment.Is64BitProcess)
        {
            // Klasické OPC DA vyžaduje 32bitový proces – v 64bitovém se server nespouští.
            _running = false;
            _state = DriverState.Error;
            _lastCycleConnectedConnectionCount = 0;
            _lastCycleFailedConnectionCount = 1;
            MyOpcDaServer.Log("[OpcDaServerDriver] Přeskočeno – klasické OPC DA vyžaduje 32-bit build.");
            return;
        }
        try
        {
            // An injected server skips creation and start here. The driver only records it as
            // running.
            if (_ownsServer)
            {
                _opcServer = new MyOpcDaServer();
                _opcServer.Start();
            }
            _running = true;
            _state = DriverState.Running;
            _lastCycleConnectedConnectionCount = 1;
            _lastCycleFailedConnectionCount = 0;
            // The good-tag count is taken once at start as the full address-space size, not per
            // cycle.
            _lastCycleGoodTagCount = TagCount;
            _lastCycleBadTagCount = 0;
            Interlocked.Increment(ref _successCount);
            _lastSuccessTime = DateTime.UtcNow;
            MyOpcDaServer.Log("[OpcDaServerDriver] OPC DA Server zaregistrován a spuštěn");
        }
        catch (Exception ex)
        {
            _lastCycleConnectedConnectionCount = 0;
            _lastCycleFailedConnectionCount = 1;
            _lastCycleGoodTagCount = 0;
            _lastCycleBadTagCount = TagCount;
            Interlocked.Increment(ref _errorCount);
            _state = DriverState.Error;
            MyOpcDaServer.Log("[OpcDaServerDriver] CHYBA: " + ex.Message);
            // The rethrow comes after the counters and state are set, so a caller that catches it
            // still sees Error and the incremented error count.
            throw;
        }
    }

    public void Pause()
    {
        _state = DriverState.Paused;
        MyOpcDaServer.Log($"[{Name}] Pozastaven");
    }

    public void Resume()
    {
        _state = DriverState.Running;
        MyOpcDaServer.Log($"[{Name}] Obnoven");
    }

    public void Stop()
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ■ OUTPUT DRIVER ZASTAVEN: {Name}");
        _running = false;
        _state = DriverState.Stopped;
        _lastCycleConnectedConnectionCount = 0;
        _lastCycleFailedConnectionCount = 0;
        _lastCycleGoodTagCount = 0;
        _lastCycleBadTagCount = 0;
        // Only an owned server is torn down. Clearing the reference lets a later Start create a
        // fresh one. An injected server keeps its reference.
        if (_ownsServer && _opcServer != null)
        {
            _opcServer.Stop();
            _opcServer.Dispose();
            _opcServer = null;
        }
        MyOpcDaServer.Log("[OpcDaServerDriver] OPC DA Server zastaven");
    }

    public void Dispose() => Stop();
}
