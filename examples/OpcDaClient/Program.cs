// OPC DA example: the client's part, in-process, against the MyOpcDaServer of a started program
// (ServerHost, as Main starts it). No COM runtime is used: the calls go straight through the OPC DA
// interfaces, and this program is the IOPCDataCallback sink advised on the group's connection point.
// Run: dotnet run --project examples/OpcDaClient   (data folder: INDUSTRY_DATA_DIR, else a temp folder)
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ALVARIO.UI3.OpcDa;
using DormeLor;

// Plays an OPC DA client against the server of a ServerHost started in this process. It registers
// two tags, then calls the server's interfaces in turn for status, browsing, group and item setup,
// sync and async reads and writes, activation and removal, printing each result. The group object
// returned by AddGroup serves every later interface by casting. Sink is advised on the group's
// connection point and collects callbacks; Wait polls them, so each async step continues only
// after its callback has arrived. The error arrays the server returns are freed in Errors with
// FreeCoTaskMem, and the host is stopped in finally on any outcome.
if (Environment.GetEnvironmentVariable("INDUSTRY_DATA_DIR") == null)
    Environment.SetEnvironmentVariable("INDUSTRY_DATA_DIR", Directory.CreateTempSubdirectory("opcda-example").FullName);
// Start must run before host.OpcDaServer is used. The try begins only after it, so host.Stop runs
// only once Start has returned.
var host = new ServerHost();
host.Start("OpcDaClientExample");
try
{
    MyOpcDaServer da = host.OpcDaServer;
    // Both tags sit under the branches Example and Line, which the browse steps below walk. Their
    // item ids must match the strings in ids further down.
    da.AddressSpace.RegisterTag("Example.Line.Speed", 12.5, VarEnum.VT_R8, "m/s", 3);
    da.AddressSpace.RegisterTag("Example.Line.Serial", "SN-1", VarEnum.VT_BSTR, "", 1);
    IOPCServer server = da;

    // GetStatus
    server.GetStatus(out IntPtr pStatus);
    // The structure is copied into st before FreeCoTaskMem, so st stays readable after the buffer
    // is gone.
    var st = Marshal.PtrToStructure<OPCSERVERSTATUS>(pStatus);
    Marshal.FreeCoTaskMem(pStatus);
    Console.WriteLine($"GetStatus: state={st.dwServerState} groups={st.dwGroupCount} version={st.wMajorVersion}.{st.wMinorVersion} vendor='{st.szVendorInfo}'");

    // Browse: branches and leaves under Example.Line, then flat
    IOPCBrowseServerAddressSpace browse = da;
    // The browse position is state the server keeps between calls, so each Names call lists what
    // lies at the last position set. Going to the root first makes the first listing independent
    // of any earlier browsing.
    browse.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "");
    Console.WriteLine("Browse branches at root: " + string.Join(", ", Names(browse, OPCBROWSETYPE.OPC_BRANCH)));
    browse.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "Example");
    // OPC_BROWSE_DOWN moves one level per call, so reaching Example.Line takes two steps.
    // OPC_BROWSE_TO below jumps straight to an absolute position.
    browse.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "Line");
    var leaves = Names(browse, OPCBROWSETYPE.OPC_LEAF);
    // leaves[0] relies on at least one leaf under Example.Line, which the two registrations
    // provide. GetItemID turns that short name into the full item id at this position.
    browse.GetItemID(leaves[0], out string fullId);
    Console.WriteLine($"Browse leaves at Example.Line: {string.Join(", ", leaves)} (GetItemID → {fullId})");
    browse.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "Example");
    Console.WriteLine("Browse flat under Example: " + string.Join(", ", Names(browse, OPCBROWSETYPE.OPC_FLAT)));
    // Returns to the root so that later browsing starts from a known position.
    browse.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "");

    // AddGroup (inactive until SetState), AddItems: two known, one unknown
    Guid iid = typeof(IOPCItemMgt).GUID;
    // Arguments in OPC DA order: the name, inactive, a requested update rate of 200 ms and client
    // group handle 77 (GetState prints it back later). They are followed by no time bias or
    // deadband and LCID 0. The iid asks for IOPCItemMgt, and unk, the group object, is later cast
    // to the sync, async, state and connection point interfaces.
    server.AddGroup("ExampleGroup", false, 200, 77, IntPtr.Zero, IntPtr.Zero, 0, out int hGroup, out int rate, ref iid, out object unk);
    var items = (IOPCItemMgt)unk;
    Console.WriteLine($"AddGroup: hServerGroup={hGroup} revisedRate={rate}");
    string[] ids = { "Example.Line.Speed", "Example.Line.Serial", "Example.Line.Missing" };
    // The third id is not registered, so its entry in addErrors is expected to report a failure.
    // Its hServer is never used after the printout.
    int hr = AddItems(items, ids, out int[] hServer, out int[] addErrors);
    for (int i = 0; i < ids.Length; i++)
        Console.WriteLine($"AddItems {ids[i]}: hServer={hServer[i]} error=0x{addErrors[i]:X8}");
    Console.WriteLine($"AddItems hr=0x{hr:X8}");
    // Handles of the two registered items. All later I/O passes them in this order, Speed first.
    int[] known = { hServer[0], hServer[1] };
    // AddItems created the items inactive (bActive = 0), so they are switched on here. Errors
    // reads the returned HRESULT array and frees it.
    items.SetActiveState(2, known, true, out IntPtr pErr);
    Console.WriteLine($"SetActiveState: errors={Errors(pErr, 2)}");

    // Callback advised on the group's connection point
    var sink = new Sink();
    Guid cbIid = typeof(IOPCDataCallback).GUID;
    ((IConnectionPointContainer)unk).FindConnectionPoint(ref cbIid, out IConnectionPoint cp);
    // From here on, group callbacks go to sink and may arrive on other threads, which is why Sink
    // locks its log.
    cp.Advise(sink, out int cookie);
    Console.WriteLine($"Advise: cookie={cookie}");

    // Sync write (writable and read-only item)
    var sync = (IOPCSyncIO)unk;
    // pErr is reassigned on every call, and Errors has freed the previous buffer. Reading the
    // value straight from the address space shows whether the write reached it.
    sync.Write(2, known, new object[] { 20.0, "SN-2" }, out pErr);
    Console.WriteLine($"Sync Write: errors={Errors(pErr, 2)} value now {da.AddressSpace.ReadValue("Example.Line.Speed")}");
    // Sync Read fills OPCITEMSTATE, whose VARIANT field only Windows' COM interop can marshal.
    try { sync.Read(OPCDATASOURCE.OPC_DS_CACHE, 1, known, out _, out pErr); Console.WriteLine($"Sync Read: errors={Errors(pErr, 1)}"); }
    catch (ArgumentException ex) when (!OperatingSystem.IsWindows()) { Console.WriteLine("Sync Read: Windows only here: " + ex.Message); }

    // Async read, write, refresh
    var async = (IOPCAsyncIO2)unk;
    // Transaction ids 1001 to 1003 tag the three async requests. The read and write waits match
    // only the callback name, while the refresh wait matches its id as well. Every wait also sees
    // callbacks recorded before it was called.
    async.Read(2, known, 1001, out int cancel, out pErr);
    sink.Wait("OnReadComplete");
    // Count 1 writes only the first handle, so 30.0 goes to Example.Line.Speed.
    async.Write(1, known, new object[] { 30.0 }, 1002, out cancel, out pErr);
    sink.Wait("OnWriteComplete");
    async.Refresh2(OPCDATASOURCE.OPC_DS_CACHE, 1003, out cancel);
    sink.Wait("OnDataChange txn=1003");

    // GetState / SetState (activate): the timer pushes OnDataChange after a value change
    var state = (IOPCGroupStateMgt)unk;
    // SetState takes pointers, and a zero pointer leaves that setting unchanged. Only the 4-byte
    // BOOL for the active flag is allocated; it is set to 1 and freed once the call returns.
    IntPtr pActive = Marshal.AllocHGlobal(4);
    Marshal.WriteInt32(pActive, 1);
    state.SetState(IntPtr.Zero, out int revised, pActive, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    Marshal.FreeHGlobal(pActive);
    state.GetState(out rate, out bool active, out string name, out _, out _, out _, out int hClientGroup, out _);
    Console.WriteLine($"GetState: name={name} active={active} rate={rate} hClientGroup={hClientGroup}");
    // A change made on the server side makes the now active group push an update by itself, and
    // such pushes carry transaction id 0. The wait also requires 42 in the line, which is how the
    // double 42.0 prints.
    da.AddressSpace.WriteValue("Example.Line.Speed", 42.0);
    sink.Wait("OnDataChange txn=0", "42");

    // Removes the second item, Example.Line.Serial, from the group; the group itself stays until
    // the next call.
    items.RemoveItems(1, new[] { hServer[1] }, out pErr);
    Console.WriteLine($"RemoveItems: errors={Errors(pErr, 1)}");
    // RemoveGroup is called with force set to true. Counting callbacks before and after a
    // one-second sleep then shows whether the group still pushes anything.
    server.RemoveGroup(hGroup, true);
    int after = sink.Count;
    Thread.Sleep(1000);
    Console.WriteLine($"RemoveGroup: callbacks in the second after it: {sink.Count - after}");
    // Returning from inside the try still runs host.Stop in finally. A TimeoutException from Wait
    // also leaves through that finally.
    return 0;
}
finally { host.Stop(); }

// Lists the names at the current browse position. An empty filter, VT_EMPTY and 0 access rights
// ask for everything. Next(1, …) returns 0 (S_OK) while it delivers an element; any other result
// ends the loop.
static List<string> Names(IOPCBrowseServerAddressSpace b, OPCBROWSETYPE type)
{
    b.BrowseOPCItemIDs(type, "", VarEnum.VT_EMPTY, 0, out IEnumString e);
    var names = new List<string>();
    var one = new string[1];
    while (e.Next(1, one, IntPtr.Zero) == 0) names.Add(one[0]);
    return names;
}

// Lays the OPCITEMDEF entries out back to back in one unmanaged block with stride defSize: client
// handles 100, 101 and so on, all inactive. It then reads the OPCITEMRESULT array with the same
// kind of stride. Example with three ids: entry 2 starts at defs + 2 * defSize and gets hClient
// 102.
static int AddItems(IOPCItemMgt items, string[] ids, out int[] hServer, out int[] errors)
{
    int defSize = Marshal.SizeOf<OPCITEMDEF>(), resSize = Marshal.SizeOf<OPCITEMRESULT>();
    IntPtr defs = Marshal.AllocHGlobal(defSize * ids.Length);
    for (int i = 0; i < ids.Length; i++)
        Marshal.StructureToPtr(new OPCITEMDEF { szAccessPath = "", szItemID = ids[i], bActive = 0, hClient = 100 + i }, defs + i * defSize, false);
    int hr = items.AddItems(ids.Length, defs, out IntPtr pRes, out IntPtr pErr);
    hServer = new int[ids.Length];
    for (int i = 0; i < ids.Length; i++) hServer[i] = Marshal.PtrToStructure<OPCITEMRESULT>(pRes + i * resSize).hServer;
    errors = new int[ids.Length];
    // errors holds one HRESULT per id in input order, while hr is the overall result of the call.
    Marshal.Copy(pErr, errors, 0, ids.Length);
    Marshal.FreeHGlobal(defs);
    return hr;
}

// Copies n HRESULTs out of a buffer the server allocated, then frees it with FreeCoTaskMem, so
// each returned pointer must pass through here exactly once. Example: the values 0 and -1 print as
// 0x00000000,0xFFFFFFFF.
static string Errors(IntPtr p, int n)
{
    var e = new int[n];
    Marshal.Copy(p, e, 0, n);
    Marshal.FreeCoTaskMem(p);
    return string.Join(",", e.Select(x => "0x" + x.ToString("X8")));
}

/// <summary>The client's IOPCDataCallback: prints each callback and lets the example wait for one.</summary>
sealed class Sink : IOPCDataCallback
{
    /// <summary>
    /// Every callback line in arrival order, repeats included. It is locked because callbacks and
    /// the waiting main code reach it from different threads.
    /// </summary>
    private readonly List<string> _seen = new();
    public int Count { get { lock (_seen) return _seen.Count; } }

    public void Wait(string what, string value = "")
    {
        // Polls every 20 ms for up to 10 seconds for any recorded line that starts with what and
        // contains value; an empty value matches any line. If none turns up, it throws
        // TimeoutException.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            lock (_seen) if (_seen.Any(s => s.StartsWith(what) && s.Contains(value))) return;
            Thread.Sleep(20);
        }
        throw new TimeoutException("no " + what);
    }

    private void Add(string line)
    {
        lock (_seen)
        {
            if (_seen.Count == 0 || _seen[^1] != line) Console.WriteLine("  callback " + line);   // repeated timer pushes once
            // Only the printing is deduplicated. Every line is still stored, so Count grows with
            // each callback.
            _seen.Add(line);
        }
    }
    /// <summary>
    /// Builds one [hHandle=value qQuality] entry per item. The handles are the client handles 100
    /// and 101 given in AddItems.
    /// </summary>
    private static string Values(int n, int[] h, object[] v, short[] q) =>
        string.Join(" ", Enumerable.Range(0, n).Select(i => $"[h{h[i]}={v[i]} q{q[i]}]"));

    public void OnDataChange(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
        int[] phClient, object[] pvValues, short[] pwQualities, FILETIME[] pftTimeStamps, int[] pErrors)
        => Add($"OnDataChange txn={dwTransid} group={hGroup} {Values(dwCount, phClient, pvValues, pwQualities)}");
    public void OnReadComplete(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
        int[] phClient, object[] pvValues, short[] pwQualities, FILETIME[] pftTimeStamps, int[] pErrors)
        => Add($"OnReadComplete txn={dwTransid} group={hGroup} {Values(dwCount, phClient, pvValues, pwQualities)}");
    public void OnWriteComplete(int dwTransid, int hGroup, int hrMasterError, int dwCount, int[] phClient, int[] pErrors)
        => Add($"OnWriteComplete txn={dwTransid} group={hGroup} errors={string.Join(",", pErrors.Select(e => "0x" + e.ToString("X8")))}");
    public void OnCancelComplete(int dwTransid, int hGroup) => Add($"OnCancelComplete txn={dwTransid}");
}
