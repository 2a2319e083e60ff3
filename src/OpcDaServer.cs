/*
 * Implements a COM-visible OPC DA server object with one shared address space and a table of
 * groups keyed by server handle. Start registers the object as the COM class object, and Stop
 * halts the address-space simulation before revoking it. AddGroup creates each group with the
 * address space and the current client name, and RemoveGroup disposes it. Browse, property and
 * status calls read from the address space or the group table and return results in CoTaskMem
 * buffers, which the COM caller frees. The same file also holds the single-sink connection point
 * used for group data callbacks and the string enumerator returned by browse calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DormeLor
{
    // OPC Server Part
    [ComVisible(true)]
    [Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890")]
    [ClassInterface(ClassInterfaceType.None)]
    public class MyOpcDaServer : IOPCServer, IOPCCommon, IOPCBrowseServerAddressSpace, IOPCItemProperties, IDisposable
    {
        /// <summary>
        /// Created and initialized in the constructor and passed to every new group; browsing, tag
        /// lookup and property reads all go through it, and Stop and Dispose halt its simulation.
        /// </summary>
        private readonly AddressSpace _addressSpace;
        /// <summary>
        /// Only stored by SetLocaleID and returned by GetLocaleID; nothing else here reads it.
        /// </summary>
        private int _localeId = 0;
        /// <summary>
        /// Maps server handles to groups; GetStatus reports its count, RemoveGroup disposes entries
        /// and GetGroupByName scans it.
        /// </summary>
        private readonly Dictionary<int, OpcGroup> _groups = new Dictionary<int, OpcGroup>();
        /// <summary>
        /// Only ever incremented, so handles are not reused: add groups 1 and 2, remove 1, and the
        /// next AddGroup gets 3.
        /// </summary>
        private int _groupCounter = 1;
        /// <summary>
        /// Captured when the object is constructed and reported as ftStartTime on every GetStatus.
        /// </summary>
        private DateTime _startTime = DateTime.UtcNow;
        /// <summary>
        /// Empty until SetClientName is called; it is copied into each group when AddGroup runs, so
        /// groups created earlier keep the old value.
        /// </summary>
        private string _clientName = "";

        // Adaptive GetStatus logging - only log when interval elapses to reduce spam
        private DateTime _lastGetStatusLog = DateTime.MinValue;
        /// <summary>
        /// Counts GetStatus calls since the last status log line and is reset to 0 when a line is
        /// written.
        /// </summary>
        private int _getStatusCount = 0;

        public MyOpcDaServer()
        {
            _addressSpace = new AddressSpace();
            // The address space must be initialized here, before any group can be created from it.
            _addressSpace.Initialize(false);
        }

        /// <summary>
        /// Writes local time with milliseconds; it is internal static, so other classes in the
        /// assembly can share the format.
        /// </summary>
        internal static void Log(string msg) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");

        /// <summary>
        /// Registers this instance with the COM runtime as the class object.
        /// </summary>
        public void Start()
        {
            ComServer.RegisterClassObject(this);
            Log("OPC DA Server – COM Class Factory registered.");
        }

        public void Stop()
        {
            // Simulation stops before the class object is revoked, so no more values change while
            // clients detach.
            _addressSpace.StopSimulation();
            ComServer.RevokeClassObject();
            Log("Server stopped.");
        }

        /// <summary>
        /// ToFileTimeUtc gives 100-ns ticks since 1601 UTC, split into two 32-bit halves; for
        /// example, 0x0000000500000003 becomes low 3 and high 5. A low half above int.MaxValue
        /// becomes a negative int with the same bit pattern.
        /// </summary>
        private static System.Runtime.InteropServices.ComTypes.FILETIME DateTimeToFileTime(DateTime dt)
        {
            long fileTime = dt.ToFileTimeUtc();
            return new System.Runtime.InteropServices.ComTypes.FILETIME
            {
                dwLowDateTime = (int)(fileTime & 0xFFFFFFFF),
                dwHighDateTime = (int)(fileTime >> 32)
            };
        }

        // ---------- Helper: Provide all required interfaces of a group ----------
        internal static object GetGroupInterface(OpcGroup group, Guid riid)
        {
            // Each supported IID returns the same group object; any other IID throws a
            // COMException carrying E_NOINTERFACE.
            if (riid == typeof(IOPCItemMgt).GUID) return group;
            if (riid == typeof(IOPCSyncIO).GUID) return group;
            if (riid == typeof(IOPCGroupStateMgt).GUID) return group;
            if (riid == typeof(IOPCAsyncIO2).GUID) return group;
            // IUnknown
            if (riid == new Guid("00000000-0000-0000-C000-000000000046")) return group;
            // IConnectionPointContainer
            if (riid == new Guid("B196B284-BAB4-101A-B69C-00AA00341D07")) return group;

            throw new COMException("E_NOINTERFACE", unchecked((int)0x80004002));
        }

        #region IOPCServer

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int AddGroup(string szName, bool bActive, int dwRequestedUpdateRate,
            int hClientGroup, IntPtr pTimeBias, IntPtr pPercentDeadband,
            int dwLCID, out int phServerGroup, out int pRevisedUpdateRate,
            ref Guid riid, out object ppUnk)
        {
            // The deadband defaults to 0 when the client passes a null pointer; otherwise one
            // float is read from that address.
            float deadband = 0.0f;
            if (pPercentDeadband != IntPtr.Zero)
                deadband = (float)Marshal.PtrToStructure(pPercentDeadband, typeof(float));

            // Post-increment hands out the current counter value, then advances it for the next
            // group.
            int serverGroupId = _groupCounter++;
            var group = new OpcGroup(szName, bActive, dwRequestedUpdateRate,
                                     hClientGroup, serverGroupId, deadband, _addressSpace, _clientName);
            _groups[serverGroupId] = group;

            phServerGroup = serverGroupId;
            // The requested rate is echoed back unchanged; no clamping or rounding happens here.
            pRevisedUpdateRate = dwRequestedUpdateRate;
            ppUnk = GetGroupInterface(group, riid);

            var clientDisplay = string.IsNullOrEmpty(_clientName) ? "(unknown)" : _clientName;
            Log($"[OPC DA Wrapper] ▶ Connected: client='{clientDisplay}' group='{szName}' rate={dwRequestedUpdateRate}ms");
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetErrorString(int dwError, int dwLocale, out string ppString)
        {
            // dwLocale is ignored, and the code becomes eight hex digits: -2147467259 gives "Error
            // 0x80004005".
            ppString = "Error 0x" + dwError.ToString("X8");
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetGroupByName(string szName, ref Guid riid, out object ppUnk)
        {
            // Linear, case-insensitive scan that returns the first match in dictionary enumeration
            // order; AddGroup does not reject duplicate names.
            foreach (var kvp in _groups)
            {
                if (string.Equals(kvp.Value.Name, szName, StringComparison.OrdinalIgnoreCase))
                {
                    ppUnk = GetGroupInterface(kvp.Value, riid);
                    return OpcServerConstants.S_OK;
                }
            }
            ppUnk = null!;
            // A name with no match returns E_INVALIDARG with a null interface.
            return unchecked((int)0x80070057); // E_INVALIDARG
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetStatus(out IntPtr ppServerStatus)
        {
            DateTime now = DateTime.UtcNow;
            OPCSERVERSTATUS status = new OPCSERVERSTATUS
            {
                ftStartTime = DateTimeToFileTime(_startTime),
                ftCurrentTime = DateTimeToFileTime(now),
                ftLastUpdateTime = DateTimeToFileTime(now),
                dwServerState = OPC_SERVER_STATE.OPC_STATUS_RUNNING,
                dwGroupCount = _groups.Count,
                dwBandWidth = 0,
                wMajorVersion = 2,
                wMinorVersion = 5,
                wBuildNumber = 100,
                szVendorInfo = "brirevan INDUSTRY " + Branding.Version
            };
            // The structure is marshaled into fresh CoTaskMem, which the caller frees; fDeleteOld
            // is false because the block holds nothing to release.
            ppServerStatus = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(OPCSERVERSTATUS)));
            Marshal.StructureToPtr(status, ppServerStatus, false);

            // Adaptive logging: count calls, log only every 60 s + read summary.
            _getStatusCount++;
            // Logs at most once per 60 s, and the first call always logs because the last log time
            // starts at MinValue. With calls at 0 s, 10 s and 61 s, the first logs "1x", and the
            // 61 s call logs "2x".
            if ((now - _lastGetStatusLog).TotalSeconds >= 60)
            {
                var parts = new List<string>();
                parts.Add($"groups={_groups.Count}");
                parts.Add($"GetStatus {_getStatusCount}x");
                foreach (var g in _groups.Values)
                {
                    // One entry is appended per group, so the log line grows with the number of
                    // open groups.
                    long reads = g.TakeReadCount();
                    parts.Add($" {reads}x reads ({g.ClientName})");
                }
                Log($"[OPC DA Wrapper] ◀ Status: {string.Join(" | ", parts)}");
                _lastGetStatusLog = now;
                _getStatusCount = 0;
            }
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int RemoveGroup(int hServerGroup, bool bForce)
        {
            // Name and client are read before removal so the log can show them; an unknown handle
            // shows "?".
            var groupName = _groups.ContainsKey(hServerGroup) ? _groups[hServerGroup].Name : "?";
            var clientName = _groups.ContainsKey(hServerGroup) ? _groups[hServerGroup].ClientName : "?";
            // An unknown handle still returns S_OK, and bForce has no effect.
            if (_groups.Remove(hServerGroup, out var removed))
            {
                removed.Dispose();   // stops the group's timer, else it keeps calling OnDataChange
                Log($"[OPC DA Wrapper] ▶ Disconnected: client='{clientName}' group='{groupName}'");
            }
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int CreateGroupEnumerator(int dwScope, ref Guid riid, out object ppUnk)
        {
            // Group enumeration is not offered; the caller gets E_NOTIMPL and a null interface.
            ppUnk = null!;
            return OpcServerConstants.E_NOTIMPL;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int SetLocaleID(int dwLcid)
        {
            _localeId = dwLcid;
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetLocaleID(out int pdwLcid)
        {
            pdwLcid = _localeId;
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int QueryAvailableLocaleIDs(out int pdwCount, out IntPtr pdwLcid)
        {
            // Reports exactly one locale, 0, in a 4-byte CoTaskMem block the caller must free.
            pdwCount = 1;
            pdwLcid = Marshal.AllocCoTaskMem(4);
            Marshal.WriteInt32(pdwLcid, 0);
            return OpcServerConstants.S_OK;
        }

        #endregion

        #region IOPCCommon

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetErrorString(int dwError, out string ppString)
        {
            // Same formatting as the IOPCServer overload, with no locale parameter.
            ppString = "Error 0x" + dwError.ToString("X8");
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int SetClientName(string szName)
        {
            // Only groups added after this call receive the new name.
            _clientName = szName;
            return OpcServerConstants.S_OK;
        }

        #endregion

        #region IOPCBrowseServerAddressSpace

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int QueryOrganization(out OPCNAMESPACETYPE pNameSpaceType)
        {
            pNameSpaceType = OPCNAMESPACETYPE.OPC_NS_HIERARCHIAL;
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int ChangeBrowsePosition(OPCBROWSEDIRECTION dwBrowseDirection, string szString)
        {
            // Always reports S_OK, whatever the address space does with the direction and string.
            _addressSpace.ChangeBrowsePosition(dwBrowseDirection, szString);
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int BrowseOPCItemIDs(OPCBROWSETYPE dwBrowseFilterType, string szFilterCriteria,
            VarEnum vtDataTypeFilter, int dwAccessRightsFilter, out IEnumString ppIEnumString)
        {
            // Only the browse type reaches the address space; the filter string, data type and
            // access-rights filters are not applied.
            var items = _addressSpace.Browse(dwBrowseFilterType);
            ppIEnumString = new OpcEnumString(items);
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetItemID(string szItemDataID, out string szItemID)
        {
            szItemID = _addressSpace.GetFullItemId(szItemDataID);
            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int BrowseAccessPaths(string szItemID, out IEnumString ppIEnumString)
        {
            // Access paths are not used, so an empty enumerator is returned for any item.
            ppIEnumString = new OpcEnumString(new List<string>());
            return OpcServerConstants.S_OK;
        }

        #endregion

        #region IOPCItemProperties

        // Mandatory properties as per OPC DA 2.0 spec
        private static readonly int[] MandatoryPropertyIDs = new int[] { 1, 2, 3, 4, 5, 6 };
        /// <summary>
        /// Descriptions and types are paired with MandatoryPropertyIDs by index, and the loop below
        /// takes its count from the ID array, so all three arrays must stay the same length.
        /// </summary>
        private static readonly string[] MandatoryPropertyDescs = new string[]
        {
            "Item Canonical DataType",
            "Item Value",
            "Item Quality",
            "Item Timestamp",
            "Item Access Rights",
            "Server Scan Rate"
        };
        private static readonly VarEnum[] MandatoryPropertyTypes = new VarEnum[]
        {
            VarEnum.VT_I2,      // 1
            VarEnum.VT_VARIANT, // 2
            VarEnum.VT_I2,      // 3
            VarEnum.VT_DATE,    // 4
            VarEnum.VT_I4,      // 5
            VarEnum.VT_R4       // 6
        };

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int QueryAvailableProperties(string szItemID, out int pdwCount,
            out IntPtr ppPropertyIDs, out IntPtr ppDescriptions, out IntPtr ppvtDataTypes)
        {
            // An unknown item is not an error here: the count is 0, all pointers are null and the
            // result is S_OK.
            if (!_addressSpace.TagExists(szItemID))
            {
                pdwCount = 0;
                ppPropertyIDs = IntPtr.Zero;
                ppDescriptions = IntPtr.Zero;
                ppvtDataTypes = IntPtr.Zero;
                return OpcServerConstants.S_OK;
            }

            int count = MandatoryPropertyIDs.Length;
            pdwCount = count;

            // Buffer sizes are 4 bytes per ID, one pointer per description and 2 bytes per
            // VARTYPE; for six properties on x64 that is 24, 48 and 12 bytes.
            ppPropertyIDs = Marshal.AllocCoTaskMem(4 * count);
            ppDescriptions = Marshal.AllocCoTaskMem(IntPtr.Size * count);
            ppvtDataTypes = Marshal.AllocCoTaskMem(2 * count);

            for (int i = 0; i < count; i++)
            {
                Marshal.WriteInt32(IntPtr.Add(ppPropertyIDs, i * 4), MandatoryPropertyIDs[i]);

                // Each description is its own CoTaskMem string, so the caller frees every string
                // as well as the pointer array.
                IntPtr descPtr = Marshal.StringToCoTaskMemUni(MandatoryPropertyDescs[i]);
                Marshal.WriteIntPtr(IntPtr.Add(ppDescriptions, i * IntPtr.Size), descPtr);

                Marshal.WriteInt16(IntPtr.Add(ppvtDataTypes, i * 2), (short)MandatoryPropertyTypes[i]);
            }

            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int GetItemProperties(string szItemID, int dwCount, int[] pdwPropertyIDs,
            out IntPtr ppvData, out IntPtr ppErrors)
        {
            // The bound int.MaxValue / 24 (89478485) keeps varSize * dwCount and 4 * dwCount
            // within int range, so 89478486 is rejected.
            if (dwCount < 0 || dwCount > int.MaxValue / 24 ||
                (dwCount > 0 && (pdwPropertyIDs == null || pdwPropertyIDs.Length < dwCount)))
            {
                ppvData = IntPtr.Zero;
                ppErrors = IntPtr.Zero;
                return unchecked((int)0x80070057); // E_INVALIDARG
            }

            // The error array is allocated before the tag lookup, so an unknown item still gets a
            // filled array and an S_OK result.
            ppErrors = Marshal.AllocCoTaskMem(4 * dwCount);

            TagDefinition tag = _addressSpace.GetTag(szItemID);
            if (tag == null)
            {
                ppvData = IntPtr.Zero;
                for (int i = 0; i < dwCount; i++)
                    Marshal.WriteInt32(IntPtr.Add(ppErrors, i * 4), unchecked((int)0xC0040007)); // OPC_E_UNKNOWNITEMID
                return OpcServerConstants.S_OK;
            }

            // A VARIANT is 16 bytes on x86 and 24 bytes on x64.
            int varSize = IntPtr.Size == 8 ? 24 : 16;
            // dwCount entries of platform-sized VARIANTs are laid out back to back and indexed by
            // i * varSize.
            ppvData = Marshal.AllocCoTaskMem(varSize * dwCount);

            // Zero all VARIANT memory before filling
            for (int b = 0; b < varSize * dwCount; b++)
                Marshal.WriteByte(IntPtr.Add(ppvData, b), 0);

            // Because the memory was zeroed, an entry for an unsupported ID stays VT_EMPTY while
            // its slot in ppErrors gets OPC_E_INVALIDPROPERTYID.
            for (int i = 0; i < dwCount; i++)
            {
                IntPtr varAddr = IntPtr.Add(ppvData, i * varSize);
                int propId = pdwPropertyIDs[i];
                int errorCode = 0;

                switch (propId)
                {
                    case 1: // Data Type
                        // The cast to short makes the VARIANT a VT_I2, which matches the type
                        // advertised for property 1.
                        Marshal.GetNativeVariantForObject((short)tag.DataType, varAddr);
                        break;
                    case 2: // Item Value
                        Marshal.GetNativeVariantForObject(tag.Value, varAddr);
                        break;
                    case 3: // Quality
                        Marshal.GetNativeVariantForObject(tag.Quality, varAddr);
                        break;
                    case 4: // Timestamp
                        // A DateTime marshals as VT_DATE, which matches property 4.
                        Marshal.GetNativeVariantForObject(tag.Timestamp, varAddr);
                        break;
                    case 5: // Access Rights
                        Marshal.GetNativeVariantForObject(tag.AccessRights, varAddr);
                        break;
                    case 6: // Server Scan Rate
                        // The scan rate is a fixed 100.0f, sent as VT_R4, whatever the groups'
                        // actual rates are.
                        Marshal.GetNativeVariantForObject(100.0f, varAddr);
                        break;
                    default:
                        errorCode = unchecked((int)0xC0040203); // OPC_E_INVALIDPROPERTYID
                        break;
                }
                // Successful entries write 0 (S_OK) so every slot in the error array is defined.
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * 4), errorCode);
            }

            return OpcServerConstants.S_OK;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        public int LookupItemIDs(string szItemID, int dwCount, int[] pdwPropertyIDs,
            out IntPtr ppszNewItemIDs, out IntPtr ppErrors)
        {
            // No new item IDs are ever returned; the pointer stays null while every error entry is
            // set to 0.
            ppszNewItemIDs = IntPtr.Zero;
            // The int.MaxValue / 4 bound keeps the 4 * dwCount allocation size from overflowing.
            if (dwCount < 0 || dwCount > int.MaxValue / 4)
            {
                ppErrors = IntPtr.Zero;
                return unchecked((int)0x80070057); // E_INVALIDARG
            }
            ppErrors = Marshal.AllocCoTaskMem(4 * dwCount);
            for (int i = 0; i < dwCount; i++)
                Marshal.WriteInt32(IntPtr.Add(ppErrors, i * 4), 0);
            return OpcServerConstants.S_OK;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Stops the simulation and forgets all groups; revoking the class object remains
            // Stop's job.
            _addressSpace?.StopSimulation();
            _groups.Clear();
        }

        public AddressSpace AddressSpace => _addressSpace;

        #endregion
    }

    // IConnectionPoint implementation for OPC group callbacks
    public class OpcDataCallbackConnectionPoint : IConnectionPoint
    {
        private readonly OpcGroup _group;
        /// <summary>
        /// Holds at most one sink. A new Advise replaces the old one, and the as-cast stores null
        /// if the sink lacks IOPCDataCallback.
        /// </summary>
        private IOPCDataCallback? _callback;
        private int _cookie;
        private static readonly Guid DataCallbackGuid = typeof(IOPCDataCallback).GUID;

        public OpcDataCallbackConnectionPoint(OpcGroup group)
        {
            _group = group;
        }

        public IOPCDataCallback? GetCallback() => _callback;

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = DataCallbackGuid;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            // The owning group is returned as the container, which matches GetGroupInterface
            // answering IConnectionPointContainer with the group.
            ppCPC = _group;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            _callback = pUnkSink as IOPCDataCallback;
            // The cookie is always 1, so Unadvise(1) clears whichever sink is current.
            _cookie = 1;
            pdwCookie = _cookie;
        }

        public void Unadvise(int dwCookie)
        {
            // A cookie other than the issued one is ignored silently.
            if (dwCookie == _cookie)
            {
                _callback = null;
            }
        }

        // Connection enumeration is not supported: reports E_NOTIMPL (0x80004001).
        public void EnumConnections(out IEnumConnections ppEnum)
        {
            ppEnum = null!;
            throw new COMException("EnumConnections not implemented", OpcServerConstants.E_NOTIMPL);
        }
    }

    // -------- COM object for IEnumString (OPC browse results) --------
    [ComVisible(true)]
    public class OpcEnumString : IEnumString
    {
        private readonly List<string> _items;
        /// <summary>
        /// The cursor into _items is shared by Next, Skip and Reset and copied by Clone.
        /// </summary>
        private int _index;

        public OpcEnumString(List<string> items)
        {
            // A null list is treated as an empty one, so Next immediately returns S_FALSE with
            // zero fetched.
            _items = items ?? new List<string>();
            _index = 0;
        }

        public int Next(int celt, string[] rgelt, nint pceltFetched)
        {
            int fetched = 0;
            // Copies up to celt items from the cursor; rgelt must have at least celt slots. With 5
            // items, cursor 3 and celt 4, it fetches 2, leaves the cursor at 5 and returns
            // S_FALSE.
            for (; fetched < celt && _index < _items.Count; fetched++)
            {
                rgelt[fetched] = _items[_index];
                _index++;
            }
            // The fetched count is written only when the caller supplies a pointer.
            if (pceltFetched != IntPtr.Zero)
                Marshal.WriteInt32(pceltFetched, fetched);
            return fetched == celt ? OpcServerConstants.S_OK : OpcServerConstants.S_FALSE;
        }

        public int Skip(int celt)
        {
            // The cursor can move past the end: with 5 items, cursor 3 and Skip(4) it becomes 7,
            // the call returns S_FALSE, and Next fetches nothing until Reset.
            _index += celt;
            return _index <= _items.Count ? OpcServerConstants.S_OK : OpcServerConstants.S_FALSE;
        }

        public void Reset() => _index = 0;

        public void Clone(out IEnumString ppenum)
        {
            // The clone gets its own copy of the list and the current position, so advancing one
            // enumerator does not move the other.
            var clone = new OpcEnumString(new List<string>(_items));
            clone._index = _index;
            ppenum = clone;
        }
    }
}
