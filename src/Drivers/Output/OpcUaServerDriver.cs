/*
 * Exposes the shared address space as an OPC UA server through the driver interface. Start builds
 * a new server on the configured port and starts it. Unlike the DA wrapper, a start failure is
 * caught, counted and logged, and leaves the Error state without throwing. Stop resets the
 * counters, stops the server while ignoring errors from its shutdown, and drops the reference.
 * Pause and Resume change only the reported state.
 */
using DormeLor.Drivers.Core;
using DormeLor.OpcUa;

namespace DormeLor.Drivers.Output;

/// <summary>
/// Output driver, který vystavuje AddressSpace jako OPC UA server.
/// </summary>
public class OpcUaServerDriver : IDriver
{
    private readonly AddressSpace _addressSpace;
    private readonly int _port;
    private OpcUaServer? _server;
    private volatile bool _running;
    public string Name => "OPC_UA_Server";
    public DriverCategory Category => DriverCategory.Output;
    private DriverState _state;
    private long _successCount;
    private long _errorCount;
    private DateTime? _lastSuccessTime;
    private int _lastCycleConnectedConnectionCount;
    private int _lastCycleFailedConnectionCount;
    private int _lastCycleGoodTagCount;
    private int _lastCycleBadTagCount;

    public OpcUaServerDriver(AddressSpace addressSpace, int port = 4840)
    {
        _addressSpace = addressSpace;
        // A zero or negative port falls back to 4840. For example, 0 and -1 become 4840, while
        // 4841 is kept.
        _port = port <= 0 ? 4840 : port;
    }

    public bool IsHealthy => _running && _state == DriverState.Running && _server != null;
    public long SuccessCount => _successCount;
    public long ErrorCount => _errorCount;
    public DateTime? LastSuccessTime => _lastSuccessTime;
    public DriverState State => _state;
    /// <summary>
    /// Live client count from the server. It is 0 before Start, after a failed start, and after
    /// Stop.
    /// </summary>
    public int ConnectionCount => _server == null ? 0 : _server.ConnectionCount;
    public int TagCount => _addressSpace.GetAllTags().Count;
    public int LastCycleConnectedConnectionCount => _lastCycleConnectedConnectionCount;
    public int LastCycleFailedConnectionCount => _lastCycleFailedConnectionCount;
    public int LastCycleGoodTagCount => _lastCycleGoodTagCount;
    public int LastCycleBadTagCount => _lastCycleBadTagCount;

    public void Start()
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ OUTPUT DRIVER:  {Name}  (OPC UA Server, port {_port})");
        try
        {
            // Each Start constructs a new server instance over the same address space and port.
            _server = new OpcUaServer(_addressSpace, _port);
            _server.Start();
            _running = true;
            _state = DriverState.Running;
            _lastCycleConnectedConnectionCount = 1;
            _lastCycleFailedConnectionCount = 0;
            _lastCycleGoodTagCount = TagCount;
            _lastCycleBadTagCount = 0;
            Interlocked.Increment(ref _successCount);
            _lastSuccessTime = DateTime.UtcNow;
            MyOpcDaServer.Log($"[OpcUaServerDriver] OPC UA server spuštěn na opc.tcp://localhost:{_port}");
        }
        catch (Exception ex)
        {
            _lastCycleConnectedConnectionCount = 0;
            _lastCycleFailedConnectionCount = 1;
            _lastCycleGoodTagCount = 0;
            _lastCycleBadTagCount = TagCount;
            Interlocked.Increment(ref _errorCount);
            _state = DriverState.Error;
            // No rethrow here, so callers learn of the failure only through State, IsHealthy and
            // ErrorCount.
            MyOpcDaServer.Log($"[OpcUaServerDriver] CHYBA při startu (port {_port}): " + ex.Message);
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
        if (_server != null)
        {
            // Shutdown errors are swallowed so the reference is always cleared and the stop is
            // logged.
            try { _server.Stop(); } catch { }
            _server = null;
        }
        MyOpcDaServer.Log("[OpcUaServerDriver] OPC UA server zastaven");
    }

    public void Dispose() => Stop();
}
