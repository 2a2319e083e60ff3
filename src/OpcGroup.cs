/*
 * Implements one OPC DA group as a COM object. Clients add items by ID, which are looked up in the
 * shared AddressSpace and stored under server handles, and then read and write them either
 * synchronously or asynchronously. The item table is guarded by locking _items itself. Every call
 * into the client's IOPCDataCallback, whether from the periodic timer, async Read, async Write or
 * Refresh2, is serialised on _callbackLock. Async operations gather values or perform writes on
 * the calling thread and only deliver the completion callback on a thread-pool thread. A periodic
 * timer pushes all active items at the update rate, AddItems results are summarised in one log
 * line after a short quiet period, and Dispose must be called to stop both timers before the group
 * is dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using ALVARIO.UI3.OpcDa;
using DormeLor;

/// <summary>
/// OPCGroup — Thread-safe implementation.
/// All OPC COM methods may be called concurrently by OPC clients.
/// _items and _callbackLock ensure data integrity.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class OpcGroup : IOPCItemMgt, IOPCSyncIO, IOPCGroupStateMgt, IOPCAsyncIO2, IConnectionPointContainer
{
    /// <summary>
    /// The unchecked casts keep each unsigned HRESULT bit pattern, all of which exceed
    /// int.MaxValue, as the negative int that the [PreserveSig] methods return directly.
    /// </summary>
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
    private const int ITEM_E_UNKNOWN_ID = unchecked((int)0xC0040007);
    private const int ITEM_E_UNKNOWN_HANDLE = unchecked((int)0xC0040006);
    private const int ITEM_E_READ_ONLY = unchecked((int)0xC0040005);

    private readonly string _name;
    /// <summary>
    /// The em dash substitute is what appears in log lines and what is passed to WriteValue as the
    /// writer's identity.
    /// </summary>
    private readonly string _clientName;    // client identity (may be null → "—")

    private bool _active;
    /// <summary>
    /// Milliseconds. It serves as both the due time and the period of _updateTimer, so changing it
    /// through SetState also reschedules the timer.
    /// </summary>
    private int _updateRate;
    /// <summary>
    /// The handle the client chose for this group. It is sent back as hGroup in every callback and
    /// reported by GetState.
    /// </summary>
    private readonly int _clientGroup;
    /// <summary>
    /// Reported by GetState only.
    /// </summary>
    private readonly int _serverGroup;
    private float _percentDeadband;

    private readonly AddressSpace _addressSpace;
    /// <summary>
    /// Holds the client's IOPCDataCallback. Each callback path fetches it through GetCallback and
    /// sends nothing when that returns null.
    /// </summary>
    private readonly OpcDataCallbackConnectionPoint _connectionPoint;
    /// <summary>
    /// Keyed by server handle. The dictionary object itself is the lock for every read or change of
    /// the table, and callers copy what they need and release the lock before touching the address
    /// space or the client.
    /// </summary>
    private readonly Dictionary<int, OpcGroupItem> _items = new();
    /// <summary>
    /// Next server handle, starting at 1. It only counts up, so a handle freed by RemoveItems is
    /// not handed out again by later AddItems calls.
    /// </summary>
    private int _itemCounter = 1;

    /// <summary>
    /// Toggled by SetEnable; only the periodic timer path checks it.
    /// </summary>
    private bool _asyncEnabled = true;
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first cancel ID issued is 2, then 3, and
    /// so on. The counter is shared by async Read, async Write and Refresh2.
    /// </summary>
    private int _cancelIdCounter = 1;
    /// <summary>
    /// Nullable so Dispose can drop it. SetState reschedules it through a null-conditional call,
    /// which does nothing once it has been disposed.
    /// </summary>
    private Timer? _updateTimer;

    // Single lock used by ALL OnDataChange / OnReadComplete / OnWriteComplete callbacks.
    private readonly object _callbackLock = new();

    // Log coalescing: accumulate counts and write one summary line 150 ms after the
    // last AddItems call, so a burst of AddItems calls shows as one line.
    private readonly object _logLock = new();
    private int _logAccepted;   // tags accepted across all AddItems calls since last flush
    private int _logNotFound;   // tags not found across all AddItems calls since last flush
    private Timer? _logTimer;   // one-shot timer; created on first AddItems, disposed on flush

    // Polling counter — incremented on every Read() (sync poll) and every async refresh tick
    // that actually fires a data callback. TakeReadCount() atomically drains it.
    private long _readCount;

    public string Name => _name;
    public string ClientName => _clientName;  // human-readable client identity
    /// <summary>
    /// Returns the polls counted since the previous call and resets the counter to 0 in one atomic
    /// step, so no increment from another thread is lost between the read and the reset. Example:
    /// after 3 sync Reads and 2 delivered timer callbacks it returns 5, and the next call returns 0
    /// if nothing happened in between.
    /// </summary>
    public long TakeReadCount() => Interlocked.Exchange(ref _readCount, 0);

    /// <summary>
    /// Creates the group's connection point and starts the refresh timer at once. The first tick
    /// comes after updateRate milliseconds and then repeats at that interval. An updateRate of 0
    /// makes Timer fire once immediately and never repeat.
    /// </summary>
    public OpcGroup(string name, bool active, int updateRate, int clientGroup,
        int serverGroup, float percentDeadband, AddressSpace addressSpace,
        string? clientName = null)
    {
        _name = name;
        _clientName = clientName ?? "—";
        _active = active;
        _updateRate = updateRate;
        _clientGroup = clientGroup;
        _serverGroup = serverGroup;
        _percentDeadband = percentDeadband;
        _addressSpace = addressSpace;

        _connectionPoint = new OpcDataCallbackConnectionPoint(this);

        // Start timer for async data refresh
        _updateTimer = new Timer(OnUpdateTick, null, updateRate, updateRate);
    }

    /// <summary>Releases timers owned by this group. Call before removing the group from the server.</summary>
    public void Dispose()
    {
        // Timer.Dispose stops further ticks from being scheduled, but a tick already running on
        // the thread pool may still finish.
        if (_updateTimer != null)
        {
            _updateTimer.Dispose();
            _updateTimer = null;
        }
        // Taken under _logLock because AddItems and the flush callback create and dispose
        // _logTimer under the same lock. A summary line still pending at this point is dropped
        // rather than written.
        lock (_logLock)
        {
            _logTimer?.Dispose();
            _logTimer = null;
        }
    }

    /// <summary>
    /// Converts to the Win32 FILETIME layout, 100-nanosecond intervals of the Windows file-time
    /// epoch split into two 32-bit halves. Example: ticks 0x0000_0001_0000_0002 give dwLowDateTime
    /// 2 and dwHighDateTime 1.
    /// </summary>
    private static FILETIME DateTimeToFileTime(DateTime dt)
    {
        long ticks = dt.ToFileTimeUtc();
        return new FILETIME
        {
            dwLowDateTime = (int)(ticks & 0xFFFFFFFF),
            dwHighDateTime = (int)(ticks >> 32)
        };
    }

    /// <summary>
    /// Rejects negative counts and any count whose product with the element size (at least 4, the
    /// size of an int error code) would overflow int in the allocations. Example: with a 24-byte
    /// element the limit is 2147483647 / 24 = 89478485, and 89478485 * 24 = 2147483640 still fits.
    /// A count of 0 passes.
    /// </summary>
    private static bool IsValidCount(int dwCount, int elementSize)
        => dwCount >= 0 && dwCount <= int.MaxValue / Math.Max(elementSize, sizeof(int));

    /// <summary>
    /// False for a null array or one shorter than dwCount, which keeps the per-item loops from
    /// indexing past the end. Extra elements beyond dwCount are ignored.
    /// </summary>
    private static bool HasLength(Array? array, int dwCount)
        => array != null && array.Length >= dwCount;

    // -------------------------------------------------------------------------
    // Async data refresh
    // -------------------------------------------------------------------------

    private void OnUpdateTick(object? state)
    {
        // Timer callbacks run on ThreadPool threads. If any exception escapes here
        // the CLR terminates the process.
        // Everything inside must be caught so the caller (CLR thread pool) is never corrupted.
        try { OnUpdateTickCore(); }
        catch (Exception ex) { MyOpcDaServer.Log("[OPC DA] OnUpdateTick: " + ex.Message); }
    }

    /// <summary>
    /// Runs on every timer tick. It sends every active item on each tick whether or not its value
    /// changed, always with transaction ID 0, whereas Refresh2 passes the client's own ID.
    /// </summary>
    private void OnUpdateTickCore()
    {
        // An inactive group or SetEnable(false) stops the tick here, before any work is done.
        if (!_active || !_asyncEnabled) return;

        // Fetched before the snapshot so nothing is built when no client has advised a callback.
        var callback = _connectionPoint.GetCallback();
        if (callback == null) return;

        // Build item list under the items lock, then fire callback under callbackLock.
        List<OpcGroupItem> snapshot;
        // The lock covers only copying references to active items. Tag lookups and the client call
        // happen after release, so a slow client does not hold the item table.
        lock (_items)
        {
            snapshot = new List<OpcGroupItem>(_items.Count);
            foreach (var item in _items.Values)
                if (item.Active) snapshot.Add(item);
        }

        // An empty or fully inactive group sends no callback and is not counted as a read.
        if (snapshot.Count == 0) return;

        int count          = snapshot.Count;
        var clientHandles  = new int[count];
        var values         = new object?[count];
        var qualities      = new short[count];
        var timestamps     = new System.Runtime.InteropServices.ComTypes.FILETIME[count];
        var errors         = new int[count];

        for (int i = 0; i < count; i++)
        {
            // A tag missing from the address space yields a null value, bad quality and the
            // current UTC time, yet its per-item error stays S_OK.
            var tag = _addressSpace.GetTag(snapshot[i].ItemId);
            clientHandles[i] = snapshot[i].ClientHandle;
            values[i]         = tag?.Value;
            qualities[i]      = tag?.Quality ?? OpcServerConstants.OPC_QUALITY_BAD;
            timestamps[i]     = DateTimeToFileTime(tag?.Timestamp ?? DateTime.UtcNow);
            errors[i]         = OpcServerConstants.S_OK;
        }

        // Serialises with the async Read, Write and Refresh2 completions so the client receives
        // one callback at a time from this group.
        lock (_callbackLock)
        {
            try
            {
                callback.OnDataChange(
                    dwTransid:      0,
                    hGroup:         _clientGroup,
                    hrMasterQuality: OpcServerConstants.S_OK,
                    hrMasterError:  OpcServerConstants.S_OK,
                    dwCount:        count,
                    phClient:       clientHandles,
                    pvValues:       values,
                    pwQualities:    qualities,
                    pftTimeStamps:  timestamps,
                    pErrors:        errors);
                // Counted only after OnDataChange returns. A throwing client leaves the counter
                // unchanged, and its exception is swallowed so later ticks still run.
                Interlocked.Increment(ref _readCount);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Writes the coalesced AddItems summary line and resets the counters.
    /// </summary>
    private void FlushAddItemsLog(object? state)
    {
        // An exception here is discarded; unlike OnUpdateTick, nothing is logged.
        try { FlushAddItemsLogCore(); }
        catch { } // Must not escape — Timer callback runs on CLR ThreadPool thread
    }

    /// <summary>
    /// Copies and zeroes both counters and drops the one-shot timer under _logLock, then logs
    /// outside the lock. The next AddItems call finds _logTimer null and creates a fresh timer.
    /// </summary>
    private void FlushAddItemsLogCore()
    {
        int accepted, notFound;
        lock (_logLock)
        {
            accepted  = _logAccepted;
            notFound  = _logNotFound;
            _logAccepted = 0;
            _logNotFound = 0;
            _logTimer?.Dispose();
            _logTimer = null;
        }

        // Example: 12 accepted and 3 unknown give "12 tags accepted (3 not found)". The
        // parenthesis is omitted when notFound is 0, and the group's current update rate is
        // appended.
        MyOpcDaServer.Log($"[OPC DA Wrapper] ▶ AddItems client='{_clientName}': " +
                        $"{accepted} tags accepted{(notFound > 0 ? $" ({notFound} not found)" : "")} | rate={_updateRate}ms");
    }

    // -------------------------------------------------------------------------
    // IOPCItemMgt
    // -------------------------------------------------------------------------

    [PreserveSig]
    public int AddItems(int dwCount, IntPtr pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors)
    {
        // Marshalled sizes of the native structs, used as strides when walking the client's array
        // and when filling the result block.
        int itemDefSize = Marshal.SizeOf(typeof(OPCITEMDEF));
        int resultSize = Marshal.SizeOf(typeof(OPCITEMRESULT));

        // The count check uses the larger struct so resultSize * dwCount cannot overflow. A
        // non-zero count with a null array is rejected before any memory is allocated, with both
        // outputs set to IntPtr.Zero.
        if (!IsValidCount(dwCount, Math.Max(itemDefSize, resultSize)) ||
            (dwCount > 0 && pItemArray == IntPtr.Zero))
        {
            ppAddResults = IntPtr.Zero;
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }

        // Both blocks come from CoTaskMemAlloc and are handed to the caller, who frees them under
        // COM rules; no path here frees them.
        ppAddResults = Marshal.AllocCoTaskMem(resultSize * dwCount);
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        bool anyError = false;
        for (int i = 0; i < dwCount; i++)
        {
            // Each definition sits at i * itemDefSize from the start of the client's array, and
            // szItemID is marshalled into a managed string.
            var itemDef = (OPCITEMDEF)Marshal.PtrToStructure(
                IntPtr.Add(pItemArray, i * itemDefSize), typeof(OPCITEMDEF))!;

            string itemId = itemDef.szItemID;
            TagDefinition? tag = _addressSpace.GetTag(itemId);

            // An unknown ID gets ITEM_E_UNKNOWN_ID and an all-zero result, so every output slot is
            // initialised, and no item is stored.
            if (tag == null)
            {
                anyError = true;
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_ID);
                var empty = new OPCITEMRESULT();
                Marshal.StructureToPtr(empty,
                    IntPtr.Add(ppAddResults, i * resultSize), false);
            }
            else
            {
                // Each accepted definition gets its own handle, so adding the same item ID twice
                // yields two independent entries with distinct handles.
                int serverHandle = _itemCounter++;
                lock (_items)
                {
                    // CanonicalDataType stores the type the client requested, while the result
                    // below reports the tag's own data type.
                    _items[serverHandle] = new OpcGroupItem
                    {
                        ServerHandle = serverHandle,
                        ClientHandle = itemDef.hClient,
                        ItemId = itemDef.szItemID,
                        Active = itemDef.bActive != 0,
                        CanonicalDataType = (System.Runtime.InteropServices.VarEnum)itemDef.vtRequestedDataType
                    };
                }

                // hServer is the handle the client passes to Read, Write, RemoveItems and the
                // other per-handle methods.
                var addResult = new OPCITEMRESULT
                {
                    hServer = serverHandle,
                    vtCanonicalDataType = (short)tag.DataType,
                    dwAccessRights = tag.AccessRights
                };
                // fDeleteOld is false because the target memory was just allocated and holds
                // nothing to release.
                Marshal.StructureToPtr(addResult,
                    IntPtr.Add(ppAddResults, i * resultSize), false);

                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    OpcServerConstants.S_OK);
            }
        }

        // Coalesce: accumulate counts, flush 150ms after last AddItems call.
        lock (_logLock)
        {
            // Re-reads the per-item codes just written. S_OK counts as accepted, and any other
            // code, which here can only be ITEM_E_UNKNOWN_ID, counts as not found.
            for (int i = 0; i < dwCount; i++)
            {
                int err = Marshal.ReadInt32(IntPtr.Add(ppErrors, i * sizeof(int)));
                if (err == OpcServerConstants.S_OK) _logAccepted++;
                else _logNotFound++;
            }
            // Each call restarts the 150 ms one-shot countdown. Example: three calls 50 ms apart
            // adding 10, 5 and 3 known tags produce one line reporting 18 accepted, about 150 ms
            // after the third call.
            if (_logTimer == null)
                _logTimer = new Timer(FlushAddItemsLog, null, 150, Timeout.Infinite);
            else
                _logTimer.Change(150, Timeout.Infinite);
        }

        // S_FALSE signals partial failure: the call succeeded but at least one entry in ppErrors
        // is not S_OK.
        return anyError ? OpcServerConstants.S_FALSE : OpcServerConstants.S_OK;
    }

    /// <summary>
    /// Performs the same lookup as AddItems and reports type and access rights without storing
    /// anything, so hServer stays 0 in every result.
    /// </summary>
    [PreserveSig]
    public int ValidateItems(int dwCount, IntPtr pItemArray, bool bBlobUpdate,
        out IntPtr ppValidationResults, out IntPtr ppErrors)
    {
        int itemDefSize = Marshal.SizeOf(typeof(OPCITEMDEF));
        int resultSize = Marshal.SizeOf(typeof(OPCITEMRESULT));

        if (!IsValidCount(dwCount, Math.Max(itemDefSize, resultSize)) ||
            (dwCount > 0 && pItemArray == IntPtr.Zero))
        {
            ppValidationResults = IntPtr.Zero;
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }

        ppValidationResults = Marshal.AllocCoTaskMem(resultSize * dwCount);
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        bool anyError = false;
        for (int i = 0; i < dwCount; i++)
        {
            var itemDef = (OPCITEMDEF)Marshal.PtrToStructure(
                IntPtr.Add(pItemArray, i * itemDefSize), typeof(OPCITEMDEF))!;

            TagDefinition? tag = _addressSpace.GetTag(itemDef.szItemID);
            if (tag == null)
            {
                anyError = true;
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_ID);
                var empty = new OPCITEMRESULT();
                Marshal.StructureToPtr(empty,
                    IntPtr.Add(ppValidationResults, i * resultSize), false);
            }
            else
            {
                var res = new OPCITEMRESULT
                {
                    vtCanonicalDataType = (short)tag.DataType,
                    dwAccessRights = tag.AccessRights
                };
                Marshal.StructureToPtr(res,
                    IntPtr.Add(ppValidationResults, i * resultSize), false);
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    OpcServerConstants.S_OK);
            }
        }

        return anyError ? OpcServerConstants.S_FALSE : OpcServerConstants.S_OK;
    }

    /// <summary>
    /// Removes the whole batch under one lock, so the timer snapshot sees either all or none of it.
    /// Unknown or already removed handles get E_INVALIDARG in their slot while the call still
    /// returns S_OK.
    /// </summary>
    [PreserveSig]
    public int RemoveItems(int dwCount, int[] phServer, out IntPtr ppErrors)
    {
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);
        lock (_items)
        {
            for (int i = 0; i < dwCount; i++)
            {
                bool removed = _items.Remove(phServer[i]);
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    removed ? OpcServerConstants.S_OK : E_INVALIDARG);
            }
        }
        return OpcServerConstants.S_OK;
    }

    /// <summary>
    /// Inactive items are skipped only by the timer tick; Read, async Read and Refresh2 still
    /// return them. Unknown handles get E_INVALIDARG per entry.
    /// </summary>
    [PreserveSig]
    public int SetActiveState(int dwCount, int[] phServer, bool bActive, out IntPtr ppErrors)
    {
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);
        lock (_items)
        {
            for (int i = 0; i < dwCount; i++)
            {
                if (_items.TryGetValue(phServer[i], out var item))
                {
                    item.Active = bActive;
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        OpcServerConstants.S_OK);
                }
                else
                {
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        E_INVALIDARG);
                }
            }
        }
        return OpcServerConstants.S_OK;
    }

    /// <summary>
    /// Changes the handle that later callbacks and Read results carry for each item. A pending
    /// async Read has already copied the old handle into its arrays and delivers that one.
    /// </summary>
    [PreserveSig]
    public int SetClientHandles(int dwCount, int[] phServer, int[] phClient, out IntPtr ppErrors)
    {
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount) ||
            !HasLength(phClient, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);
        lock (_items)
        {
            for (int i = 0; i < dwCount; i++)
            {
                if (_items.TryGetValue(phServer[i], out var item))
                {
                    item.ClientHandle = phClient[i];
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        OpcServerConstants.S_OK);
                }
                else
                {
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        E_INVALIDARG);
                }
            }
        }
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int SetDatatypes(int dwCount, int[] phServer, IntPtr pRequestedDatatypes,
        out IntPtr ppErrors)
    {
        if (!IsValidCount(dwCount, sizeof(int)))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);
        for (int i = 0; i < dwCount; i++)
            Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                OpcServerConstants.S_OK);
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int CreateEnumerator(ref Guid riid, out object ppUnk)
    {
        ppUnk = null!;
        return OpcServerConstants.E_NOTIMPL;
    }

    // -------------------------------------------------------------------------
    // IOPCSyncIO
    // -------------------------------------------------------------------------

    [PreserveSig]
    public int Read(OPCDATASOURCE dwSource, int dwCount, int[] phServer,
        out IntPtr ppItemValues, out IntPtr ppErrors)
    {
        // Each OPCITEMSTATE is written at i * stateSize in one block, so the count limit uses that
        // struct's size.
        int stateSize = Marshal.SizeOf(typeof(OPCITEMSTATE));
        if (!IsValidCount(dwCount, stateSize) || !HasLength(phServer, dwCount))
        {
            ppItemValues = IntPtr.Zero;
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }

        // Counted once per call, regardless of how many items it holds or how many fail.
        Interlocked.Increment(ref _readCount);

        ppItemValues = Marshal.AllocCoTaskMem(stateSize * dwCount);
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        for (int i = 0; i < dwCount; i++)
        {
            OpcGroupItem? groupItem;
            // The lock is held only for the lookup, so an item removed right after can still be
            // read once through the reference found here.
            lock (_items) { _items.TryGetValue(phServer[i], out groupItem); }
            if (groupItem != null)
            {
                // Any exception while building or marshalling the state becomes E_FAIL for this
                // item alone, and the slot still gets the client handle so the caller can match
                // it.
                try
                {
                    TagDefinition? tag = _addressSpace.GetTag(groupItem.ItemId);
                    var state = new OPCITEMSTATE
                    {
                        hClient = groupItem.ClientHandle,
                        ftTimeStamp = DateTimeToFileTime(tag?.Timestamp ?? DateTime.UtcNow),
                        wQuality = tag?.Quality ?? OpcServerConstants.OPC_QUALITY_BAD,
                        vDataValue = tag?.Value
                    };
                    Marshal.StructureToPtr(state,
                        IntPtr.Add(ppItemValues, i * stateSize), false);
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        OpcServerConstants.S_OK);
                }
                catch
                {
                    Marshal.StructureToPtr(new OPCITEMSTATE { hClient = groupItem.ClientHandle },
                        IntPtr.Add(ppItemValues, i * stateSize), false);
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        E_FAIL);
                }
            }
            else
            {
                // An unknown handle gets a zeroed state, including client handle 0, plus
                // ITEM_E_UNKNOWN_HANDLE.
                Marshal.StructureToPtr(new OPCITEMSTATE(),
                    IntPtr.Add(ppItemValues, i * stateSize), false);
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_HANDLE);
            }
        }
        // Per-item problems are reported only through ppErrors; the call itself returns S_OK once
        // the arguments pass validation.
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int Write(int dwCount, int[] phServer, object[] pItemValues,
        out IntPtr ppErrors)
    {
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount) ||
            !HasLength(pItemValues, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        for (int i = 0; i < dwCount; i++)
        {
            OpcGroupItem? groupItem;
            lock (_items) { _items.TryGetValue(phServer[i], out groupItem); }
            if (groupItem != null)
            {
                // Re-check writability on every write (tag state may have changed)
                TagDefinition? writeTag = _addressSpace.GetTag(groupItem.ItemId);
                // Only a tag whose access rights equal exactly OPC_READABLE is refused here. A tag
                // missing from the address space goes on to WriteValue, where a throw becomes
                // E_FAIL.
                if (writeTag != null && writeTag.AccessRights == OpcServerConstants.OPC_READABLE)
                {
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        ITEM_E_READ_ONLY);
                    continue;
                }
                try
                {
                    // _clientName is passed as the identity of the writer.
                    _addressSpace.WriteValue(groupItem.ItemId, pItemValues[i], _clientName);
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        OpcServerConstants.S_OK);
                }
                catch
                {
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        E_FAIL);
                }
            }
            else
            {
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_HANDLE);
            }
        }
        return OpcServerConstants.S_OK;
    }

    // -------------------------------------------------------------------------
    // IOPCGroupStateMgt
    // -------------------------------------------------------------------------

    [PreserveSig]
    public int GetState(out int pUpdateRate,
        [MarshalAs(UnmanagedType.Bool)] out bool pActive, out string ppName,
        out int pTimeBias, out float pPercentDeadband, out int pLCID,
        out int phClientGroup, out int phServerGroup)
    {
        pUpdateRate = _updateRate;
        pActive = _active;
        ppName = _name;
        // Time bias and locale are always reported as 0.
        pTimeBias = 0;
        pPercentDeadband = _percentDeadband;
        pLCID = 0;
        phClientGroup = _clientGroup;
        phServerGroup = _serverGroup;
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int SetState(IntPtr pRequestedUpdateRate, out int pRevisedUpdateRate,
        IntPtr pActive, IntPtr pTimeBias, IntPtr pPercentDeadband,
        IntPtr pLCID, IntPtr phClientGroup)
    {
        // Each optional input is read only when its pointer is non-zero and its numeric value is
        // at least 0x10000; otherwise that setting is left unchanged.
        if (pRequestedUpdateRate != IntPtr.Zero && pRequestedUpdateRate.ToInt64() >= 0x10000)
        {
            _updateRate = Marshal.ReadInt32(pRequestedUpdateRate);
            // Change restarts the countdown from now, using the new rate as both due time and
            // period.
            _updateTimer?.Change(_updateRate, _updateRate);
        }
        if (pActive != IntPtr.Zero && pActive.ToInt64() >= 0x10000)
        {
            _active = Marshal.ReadInt32(pActive) != 0;
        }
        if (pPercentDeadband != IntPtr.Zero && pPercentDeadband.ToInt64() >= 0x10000)
        {
            // The deadband is read as a raw 4-byte float from the caller's memory.
            _percentDeadband = Marshal.PtrToStructure<float>((IntPtr)pPercentDeadband);
        }
        // Returned whether or not a new rate was supplied, so the caller always gets the rate now
        // in force.
        pRevisedUpdateRate = _updateRate;
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int SetName(string szName)
    {
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int CloneGroup(string szName, ref Guid riid, out object ppUnk)
    {
        ppUnk = null!;
        return OpcServerConstants.E_NOTIMPL;
    }

    // -------------------------------------------------------------------------
    // IOPCAsyncIO2
    // -------------------------------------------------------------------------

    [PreserveSig]
    public int Read(int dwCount, int[] phServer, int dwTransactionID,
        out int pdwCancelID, out IntPtr ppErrors)
    {
        pdwCancelID = Interlocked.Increment(ref _cancelIdCounter);
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        // Collect read data synchronously
        var clientHandles = new int[dwCount];
        var values = new object?[dwCount];
        var qualities = new short[dwCount];
        var timestamps = new FILETIME[dwCount];
        var errors = new int[dwCount];

        // Values are captured on the calling thread, so the later callback delivers this snapshot
        // rather than values current when it runs.
        for (int i = 0; i < dwCount; i++)
        {
            OpcGroupItem? groupItem;
            lock (_items) { _items.TryGetValue(phServer[i], out groupItem); }
            if (groupItem != null)
            {
                TagDefinition? tag = _addressSpace.GetTag(groupItem.ItemId);
                clientHandles[i] = groupItem.ClientHandle;
                values[i] = tag?.Value;
                qualities[i] = tag?.Quality ?? OpcServerConstants.OPC_QUALITY_BAD;
                timestamps[i] = DateTimeToFileTime(tag?.Timestamp ?? DateTime.UtcNow);
                errors[i] = OpcServerConstants.S_OK;
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)), OpcServerConstants.S_OK);
            }
            else
            {
                // An unknown handle leaves the client handle, value, quality and timestamp at
                // their defaults in the callback arrays; only the error slot is set.
                errors[i] = ITEM_E_UNKNOWN_HANDLE;
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_HANDLE);
            }
        }

        // Fire callback asynchronously via thread pool
        int captureTxn = dwTransactionID;
        // Plain copies for the closure. The five arrays are captured by reference and are not
        // touched again by this thread after queuing.
        int captureClientGroup = _clientGroup;
        int captureCount = dwCount;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // The callback is looked up when the work item runs, so a client that unadvised in the
            // meantime gets no completion.
            var callback = _connectionPoint.GetCallback();
            if (callback == null) return;
            // Serialised with the timer's OnDataChange and the other completions, and any
            // exception from the client is discarded.
            lock (_callbackLock)
                try
                {
                    callback.OnReadComplete(
                        dwTransid: captureTxn,
                        hGroup: captureClientGroup,
                        hrMasterQuality: OpcServerConstants.S_OK,
                        hrMasterError: OpcServerConstants.S_OK,
                        dwCount: captureCount,
                        phClient: clientHandles,
                        pvValues: values,
                        pwQualities: qualities,
                        pftTimeStamps: timestamps,
                        pErrors: errors);
                }
                catch { }
        });

        // Returns before the completion is delivered; the client matches the later OnReadComplete
        // by dwTransactionID.
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int Write(int dwCount, int[] phServer, object[] pItemValues,
        int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors)
    {
        pdwCancelID = Interlocked.Increment(ref _cancelIdCounter);
        if (!IsValidCount(dwCount, sizeof(int)) || !HasLength(phServer, dwCount) ||
            !HasLength(pItemValues, dwCount))
        {
            ppErrors = IntPtr.Zero;
            return E_INVALIDARG;
        }
        ppErrors = Marshal.AllocCoTaskMem(sizeof(int) * dwCount);

        // The writes run synchronously below; only the completion notice is deferred to the thread
        // pool.
        var clientHandles = new int[dwCount];
        var errors = new int[dwCount];

        for (int i = 0; i < dwCount; i++)
        {
            OpcGroupItem? groupItem;
            lock (_items) { _items.TryGetValue(phServer[i], out groupItem); }
            if (groupItem != null)
            {
                clientHandles[i] = groupItem.ClientHandle;
                // Re-check writability on every write (tag state may have changed)
                TagDefinition? writeTag = _addressSpace.GetTag(groupItem.ItemId);
                // Same read-only rule as the synchronous Write. A refused entry still carries its
                // client handle in the completion arrays, because that handle is set first.
                if (writeTag != null && writeTag.AccessRights == OpcServerConstants.OPC_READABLE)
                {
                    errors[i] = ITEM_E_READ_ONLY;
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        ITEM_E_READ_ONLY);
                    continue;
                }
                try
                {
                    _addressSpace.WriteValue(groupItem.ItemId, pItemValues[i], _clientName);
                    errors[i] = OpcServerConstants.S_OK;
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        OpcServerConstants.S_OK);
                }
                catch
                {
                    errors[i] = E_FAIL;
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                        E_FAIL);
                }
            }
            else
            {
                // An unknown handle leaves client handle 0 in the completion arrays.
                errors[i] = ITEM_E_UNKNOWN_HANDLE;
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * sizeof(int)),
                    ITEM_E_UNKNOWN_HANDLE);
            }
        }

        int captureTxn = dwTransactionID;
        int captureCG = _clientGroup;
        int captureCount = dwCount;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var callback = _connectionPoint.GetCallback();
            if (callback == null) return;
            // The master error passed to OnWriteComplete is 0 whatever the per-item codes are, so
            // the client learns of failures only from the errors array.
            lock (_callbackLock)
                try { callback.OnWriteComplete(captureTxn, captureCG, 0, captureCount, clientHandles, errors); }
                catch { }
        });

        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int Refresh2(OPCDATASOURCE dwSource, int dwTransactionID, out int pdwCancelID)
    {
        pdwCancelID = Interlocked.Increment(ref _cancelIdCounter);

        // Unlike async Read and Write, the callback is fetched on the calling thread. With no
        // callback or no items, the call returns S_OK and nothing is sent.
        var callback = _connectionPoint.GetCallback();
        if (callback == null) return OpcServerConstants.S_OK;

        // Snapshot items under lock; count is known before firing callback.
        List<OpcGroupItem> snapshot;
        // Copies every item, active or not, unlike the timer snapshot.
        lock (_items) { snapshot = new List<OpcGroupItem>(_items.Values); }

        int count = snapshot.Count;
        if (count == 0) return OpcServerConstants.S_OK;

        var clientHandles = new int[count];
        var values        = new object?[count];
        var qualities     = new short[count];
        var timestamps    = new System.Runtime.InteropServices.ComTypes.FILETIME[count];
        var errors        = new int[count];

        for (int i = 0; i < count; i++)
        {
            var tag = _addressSpace.GetTag(snapshot[i].ItemId);
            clientHandles[i] = snapshot[i].ClientHandle;
            values[i]        = tag?.Value;
            qualities[i]     = tag?.Quality ?? OpcServerConstants.OPC_QUALITY_BAD;
            timestamps[i]    = DateTimeToFileTime(tag?.Timestamp ?? DateTime.UtcNow);
            errors[i]        = OpcServerConstants.S_OK;
        }

        int captureTxn = dwTransactionID;
        int captureCG  = _clientGroup;
        int captureCount = count;
        // Delivered as OnDataChange carrying the client's transaction ID, which sets it apart from
        // timer updates that use 0.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_callbackLock)
                try
                {
                    callback.OnDataChange(
                        dwTransid: captureTxn,
                        hGroup: captureCG,
                        hrMasterQuality: OpcServerConstants.S_OK,
                        hrMasterError: OpcServerConstants.S_OK,
                        dwCount: captureCount,
                        phClient: clientHandles,
                        pvValues: values,
                        pwQualities: qualities,
                        pftTimeStamps: timestamps,
                        pErrors: errors);
                }
                catch { }
        });

        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int Cancel2(int dwCancelID)
    {
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int SetEnable(bool bEnable)
    {
        // Only the timer path checks this flag; async Read, Write and Refresh2 run regardless.
        _asyncEnabled = bEnable;
        return OpcServerConstants.S_OK;
    }

    [PreserveSig]
    public int GetEnable(out bool pbEnable)
    {
        pbEnable = _asyncEnabled;
        return OpcServerConstants.S_OK;
    }

    // -------------------------------------------------------------------------
    // IConnectionPointContainer
    // -------------------------------------------------------------------------

    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
    {
        // Throwing COMException makes COM interop return E_NOTIMPL as the method's HRESULT.
        ppEnum = null!;
        throw new COMException("EnumConnectionPoints not implemented", OpcServerConstants.E_NOTIMPL);
    }

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
    {
        // Only the IOPCDataCallback interface ID is supported. Any other request throws, and
        // CONNECT_E_NOCONNECTION reaches the COM caller as the HRESULT.
        if (riid == typeof(IOPCDataCallback).GUID)
        {
            ppCP = _connectionPoint;
        }
        else
        {
            ppCP = null!;
            throw new COMException("Interface not supported", CONNECT_E_NOCONNECTION);
        }
    }
}
