/*
 * Each test instance registers two tags: a read-write double and a read-only string with access
 * rights 3 and 1. It then builds groups through casts to the OPC DA interfaces and checks results,
 * both the overall HRESULT and the per-item error arrays that the server returns in unmanaged
 * memory. Callbacks come from server threads into _calls under a lock, and WaitCall polls that
 * list until a matching record shows up. Every test removes its group at the end, so the server
 * shared by all tests keeps no timers or items from it.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ALVARIO.UI3.OpcDa;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// The started program's OPC DA server (MyOpcDaServer, groups) through its COM interfaces, called
/// in-process: no COM runtime runs off Windows. The test class is the client's IOPCDataCallback sink.
/// </summary>
[Collection("server")]
public class OpcDaTests : IOPCDataCallback
{
    /// <summary>
    /// HRESULTs compared against the per-item error arrays; 0 is success, and S_FALSE is the
    /// overall result when only some items succeed.
    /// </summary>
    private const int S_FALSE = 1, E_INVALIDARG = unchecked((int)0x80070057), UNKNOWN_ID = unchecked((int)0xC0040007),
                      READ_ONLY = unchecked((int)0xC0040005), UNKNOWN_HANDLE = unchecked((int)0xC0040006);
    private readonly ServerFixture _s;
    private MyOpcDaServer Da => _s.Host.OpcDaServer;
    /// <summary>
    /// One record per callback, with handles, values and errors already cut to the callback's
    /// count. The lock guards it because callbacks run on server threads while the test reads it.
    /// </summary>
    private readonly List<(string Kind, int Txn, int[] Handles, object[] Values, int[] Errors)> _calls = new();

    public OpcDaTests(ServerFixture s)
    {
        _s = s;
        // Access rights follow the OPC DA bits: 1 is readable and 3 is readable plus writable.
        Da.AddressSpace.RegisterTag("DaTest.Rw", 1.0, VarEnum.VT_R8, "", 3);
        Da.AddressSpace.RegisterTag("DaTest.Ro", "fixed", VarEnum.VT_BSTR, "", 1);
    }

    /// <summary>
    /// Asks for IOPCItemMgt and asserts S_OK. The random name keeps groups apart on the shared
    /// server, and the client handle 7 is what GetState later reports.
    /// </summary>
    private object AddGroup(bool active, int rate, out int hGroup)
    {
        Guid iid = typeof(IOPCItemMgt).GUID;
        Assert.Equal(0, ((IOPCServer)Da).AddGroup("g" + Guid.NewGuid(), active, rate, 7, IntPtr.Zero, IntPtr.Zero, 0,
            out hGroup, out _, ref iid, out object group));
        return group;
    }

    /// <summary>
    /// Lays the item definitions out one after another in unmanaged memory, with client handles 100
    /// + i. The first item therefore comes back in callbacks as 100 and the second as 101.
    /// </summary>
    private static int AddItems(object group, string[] ids, out int[] hServer, out int[] errors, out OPCITEMRESULT[] results)
    {
        int defSize = Marshal.SizeOf<OPCITEMDEF>(), resSize = Marshal.SizeOf<OPCITEMRESULT>();
        IntPtr defs = Marshal.AllocHGlobal(defSize * ids.Length);
        for (int i = 0; i < ids.Length; i++)
            Marshal.StructureToPtr(new OPCITEMDEF { szItemID = ids[i], bActive = 1, hClient = 100 + i }, defs + i * defSize, false);
        int hr = ((IOPCItemMgt)group).AddItems(ids.Length, defs, out IntPtr pRes, out IntPtr pErr);
        // Results are read at the struct stride from the server's array, in the same order as the
        // ids.
        results = Enumerable.Range(0, ids.Length).Select(i => Marshal.PtrToStructure<OPCITEMRESULT>(pRes + i * resSize)).ToArray();
        hServer = results.Select(r => r.hServer).ToArray();
        errors = Errors(pErr, ids.Length);
        return hr;
    }

    /// <summary>
    /// Copies n 32-bit HRESULTs out of an error array that the server returned.
    /// </summary>
    private static int[] Errors(IntPtr p, int n)
    {
        var e = new int[n];
        Marshal.Copy(p, e, 0, n);
        return e;
    }

    /// <summary>
    /// Connects this object through the group's connection point, so the group's data, read and
    /// write completions arrive in _calls.
    /// </summary>
    private void Advise(object group)
    {
        Guid iid = typeof(IOPCDataCallback).GUID;
        ((IConnectionPointContainer)group).FindConnectionPoint(ref iid, out IConnectionPoint cp);
        cp.Advise(this, out _);
    }

    /// <summary>
    /// Polls for up to 5 s for the latest record that matches. The default tuple has a null Kind,
    /// so a non-null Kind means a match was stored into found.
    /// </summary>
    private (string Kind, int Txn, int[] Handles, object[] Values, int[] Errors) WaitCall(Func<(string Kind, int Txn, int[] Handles, object[] Values, int[] Errors), bool> match)
    {
        (string, int, int[], object[], int[]) found = default;
        ServerFixture.WaitFor(() => { lock (_calls) return (found = _calls.LastOrDefault(match)).Item1 != null; }, 5000, "callback");
        return found;
    }

    [Fact]
    public void GetStatus_reports_running_with_the_group_count()
    {
        // The inactive group only has to exist. The server is expected to report running, version
        // 2.5 and at least this group, and other tests may hold more.
        AddGroup(false, 1000, out int h);
        ((IOPCServer)Da).GetStatus(out IntPtr p);
        var st = Marshal.PtrToStructure<OPCSERVERSTATUS>(p);
        Assert.Equal((OPC_SERVER_STATE.OPC_STATUS_RUNNING, 2, 5), (st.dwServerState, (int)st.wMajorVersion, (int)st.wMinorVersion));
        Assert.True(st.dwGroupCount >= 1);
        ((IOPCServer)Da).RemoveGroup(h, true);
    }

    [Fact]
    public void Browse_lists_branches_leaves_and_flat_ids_at_the_position()
    {
        // Dotted ids form the browse tree. Under DaBrowse, "Line" is a branch because it has
        // children, and "Serial" is a leaf.
        Da.AddressSpace.RegisterTag("DaBrowse.Line.Speed", 0, VarEnum.VT_I4);
        Da.AddressSpace.RegisterTag("DaBrowse.Serial", "", VarEnum.VT_BSTR);
        IOPCBrowseServerAddressSpace b = Da;
        List<string> Names(OPCBROWSETYPE t)
        {
            b.BrowseOPCItemIDs(t, "", VarEnum.VT_EMPTY, 0, out IEnumString e);
            var one = new string[1];
            var names = new List<string>();
            while (e.Next(1, one, IntPtr.Zero) == 0) names.Add(one[0]);
            return names;
        }
        // The browse position lives on the shared server, so it is reset to the root before moving
        // down.
        b.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "");
        b.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "DaBrowse");
        Assert.Equal(new[] { "Line" }, Names(OPCBROWSETYPE.OPC_BRANCH));
        Assert.Equal(new[] { "Serial" }, Names(OPCBROWSETYPE.OPC_LEAF));
        // A flat browse lists the full ids of everything below the position, not the short names.
        Assert.Equal(new[] { "DaBrowse.Line.Speed", "DaBrowse.Serial" }, Names(OPCBROWSETYPE.OPC_FLAT));
        b.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "Line");
        // GetItemID joins the current position and the leaf name into the full id.
        b.GetItemID("Speed", out string id);
        Assert.Equal("DaBrowse.Line.Speed", id);
        b.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_UP, "");
        Assert.Equal(new[] { "Serial" }, Names(OPCBROWSETYPE.OPC_LEAF));
        // The position is returned to the root so that other tests start from there.
        b.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "");
    }

    [Fact]
    public void AddItems_reports_unknown_items_per_item_and_RemoveItems_unknown_handles()
    {
        var g = AddGroup(false, 1000, out int h);
        // The overall result is S_FALSE because one id is unknown, and the error for that id is in
        // its own slot.
        Assert.Equal(S_FALSE, AddItems(g, new[] { "DaTest.Rw", "DaTest.Nope", "DaTest.Ro" }, out var hs, out var errs, out var res));
        Assert.Equal(new[] { 0, UNKNOWN_ID, 0 }, errs);
        // Each result echoes the canonical type and access rights given at registration.
        Assert.Equal(((short)VarEnum.VT_R8, 3, (short)VarEnum.VT_BSTR, 1),
            (res[0].vtCanonicalDataType, res[0].dwAccessRights, res[2].vtCanonicalDataType, res[2].dwAccessRights));
        // An unknown server handle does not fail the whole call; it gets E_INVALIDARG in its own
        // slot.
        Assert.Equal(0, ((IOPCItemMgt)g).RemoveItems(2, new[] { hs[0], 999 }, out IntPtr pErr));
        Assert.Equal(new[] { 0, E_INVALIDARG }, Errors(pErr, 2));
        ((IOPCServer)Da).RemoveGroup(h, true);
    }

    [Fact]
    public void Sync_write_reaches_the_address_space_and_refuses_read_only_and_unknown_handles()
    {
        var g = AddGroup(false, 1000, out int h);
        AddItems(g, new[] { "DaTest.Rw", "DaTest.Ro" }, out var hs, out _, out _);
        ((IOPCSyncIO)g).Write(3, new[] { hs[0], hs[1], 999 }, new object[] { 5.5, "x", 1 }, out IntPtr pErr);
        Assert.Equal(new[] { 0, READ_ONLY, UNKNOWN_HANDLE }, Errors(pErr, 3));
        Assert.Equal((5.5, "fixed"), (Da.AddressSpace.ReadValue("DaTest.Rw"), Da.AddressSpace.ReadValue("DaTest.Ro")));
        ((IOPCServer)Da).RemoveGroup(h, true);
    }

    [Fact]
    public void Async_read_write_and_refresh_complete_through_the_advised_callback()
    {
        var g = AddGroup(false, 1000, out int h);
        AddItems(g, new[] { "DaTest.Rw", "DaTest.Ro" }, out var hs, out _, out _);
        ((IOPCItemMgt)g).SetActiveState(1, new[] { hs[1] }, false, out _);
        Advise(g);
        var async = (IOPCAsyncIO2)g;
        // Transaction id 11 ties the write completion to this call.
        async.Write(2, hs, new object[] { 8.0, "y" }, 11, out _, out IntPtr pErr);
        var write = WaitCall(c => c.Kind == "write" && c.Txn == 11);   // a refused item keeps its client handle
        // Client handles 100 and 101 come first, then the errors: 0 for the written double,
        // READ_ONLY for the string.
        Assert.Equal(new[] { 100, 101, 0, READ_ONLY }, write.Handles.Concat(write.Errors));
        async.Read(2, new[] { hs[0], 999 }, 12, out _, out pErr);
        var read = WaitCall(c => c.Kind == "read" && c.Txn == 12);
        // The read returns the 8.0 written above for the known handle and UNKNOWN_HANDLE for 999.
        Assert.Equal((100, 8.0, 0, UNKNOWN_HANDLE), (read.Handles[0], read.Values[0], read.Errors[0], read.Errors[1]));
        async.Refresh2(OPCDATASOURCE.OPC_DS_CACHE, 13, out _);
        var refresh = WaitCall(c => c.Kind == "change" && c.Txn == 13);   // inactive items are refreshed too
        Assert.Equal(new object[] { 8.0, "fixed" }, refresh.Values);
        ((IOPCServer)Da).RemoveGroup(h, true);
    }

    [Fact]
    public void Active_group_pushes_active_items_on_its_timer_until_set_inactive_and_stops_once_removed()
    {
        // A 100 ms update rate keeps the pushes and the quiet periods below short.
        var g = AddGroup(false, 100, out int h);
        AddItems(g, new[] { "DaTest.Rw", "DaTest.Ro" }, out var hs, out _, out _);
        ((IOPCItemMgt)g).SetActiveState(1, new[] { hs[1] }, false, out _);
        Advise(g);
        var state = (IOPCGroupStateMgt)g;
        // SetState takes a pointer for each optional value, and zero pointers leave that value
        // unchanged. Only the active flag is passed, as a 4-byte integer set to 1.
        IntPtr flag = Marshal.AllocHGlobal(4);
        Marshal.WriteInt32(flag, 1);
        state.SetState(IntPtr.Zero, out _, flag, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        state.GetState(out int rate, out bool active, out _, out _, out _, out _, out int hClient, out int hServerGroup);
        // The group keeps rate 100, is now active, and reports client handle 7 and the server
        // handle from AddGroup.
        Assert.Equal((100, true, 7, h), (rate, active, hClient, hServerGroup));
        Da.AddressSpace.WriteValue("DaTest.Rw", 77.0);
        // Transaction 0 marks a timer push rather than the completion of a request.
        var push = WaitCall(c => c.Kind == "change" && c.Txn == 0 && Equals(c.Values[0], 77.0));
        Assert.Equal(new[] { 100 }, push.Handles);

        Marshal.WriteInt32(flag, 0);
        state.SetState(IntPtr.Zero, out _, flag, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        Marshal.FreeHGlobal(flag);
        // The first pause lets any push already under way arrive. After that, 400 ms (four update
        // periods) must add no record.
        Thread.Sleep(300);
        int count;
        lock (_calls) count = _calls.Count;
        Thread.Sleep(400);
        lock (_calls) Assert.Equal(count, _calls.Count);

        // The group is made active again before removal, so the check below shows that removal
        // alone stops the timer.
        Marshal.WriteInt32(flag = Marshal.AllocHGlobal(4), 1);
        state.SetState(IntPtr.Zero, out _, flag, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        Marshal.FreeHGlobal(flag);
        Assert.Equal(0, ((IOPCServer)Da).RemoveGroup(h, true));
        Thread.Sleep(300);
        lock (_calls) count = _calls.Count;
        Thread.Sleep(400);
        lock (_calls) Assert.Equal(count, _calls.Count);
    }

    [Fact]
    public void Opcda_settings_report_the_platform_and_refuse_enabling_off_windows()
    {
        // Only meaningful off Windows, where there is no COM runtime to serve OPC DA.
        Assert.False(OperatingSystem.IsWindows(), "this test is for non-Windows hosts");
        var get = _s.Call("GET", "/api/settings/opcda");
        Assert.Equal((200, false, false, "Platform"), (get.Status, get.Json.GetProperty("supported").GetBoolean(),
            get.Json.GetProperty("isWindows").GetBoolean(), get.Json.GetProperty("blockCode").GetString()));
        // Enabling is refused with 409, the code "Platform" and a Czech message, and the saved
        // setting stays off.
        var put = _s.Call("PUT", "/api/settings/opcda", new { enabled = true });
        Assert.Equal((409, "Platform"), (put.Status, put.Json.GetProperty("error").GetString()));
        Assert.StartsWith("OPC DA je COM/DCOM – na této platformě", put.Json.GetProperty("message").GetString());
        Assert.False(_s.Call("GET", "/api/settings/opcda").Json.GetProperty("enabled").GetBoolean());
    }

    /// <summary>
    /// The server's arrays may be longer than the count, so each is cut to n; write completions
    /// carry no values.
    /// </summary>
    private void Add(string kind, int txn, int n, int[] h, object[] v, int[] e)
    {
        lock (_calls) _calls.Add((kind, txn, h.Take(n).ToArray(), v?.Take(n).ToArray(), e.Take(n).ToArray()));
    }
    public void OnDataChange(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
        int[] phClient, object[] pvValues, short[] pwQualities, FILETIME[] pftTimeStamps, int[] pErrors)
        => Add("change", dwTransid, dwCount, phClient, pvValues, pErrors);
    public void OnReadComplete(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
        int[] phClient, object[] pvValues, short[] pwQualities, FILETIME[] pftTimeStamps, int[] pErrors)
        => Add("read", dwTransid, dwCount, phClient, pvValues, pErrors);
    public void OnWriteComplete(int dwTransid, int hGroup, int hrMasterError, int dwCount, int[] phClient, int[] pErrors)
        => Add("write", dwTransid, dwCount, phClient, null, pErrors);
    /// <summary>
    /// No test cancels a transaction, so cancel completions are not recorded.
    /// </summary>
    public void OnCancelComplete(int dwTransid, int hGroup) { }
}
