// OPC Data Access 2.05 custom interfaces and structures (COM interop declarations), written from
// the OPC DA specification's IDL and from the server classes that implement them (OpcDaServer.cs,
// OpcGroup.cs, OpcClassFactory.cs). Methods are in vtable order.
global using ALVARIO.UI3.OpcDa;

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ALVARIO.UI3.OpcDa
{
    /// <summary>
    /// HRESULTs are signed 32-bit values: zero and positive numbers are success codes, negative
    /// numbers are failures. S_FALSE therefore counts as success even though it differs from S_OK.
    /// </summary>
    public static class OpcServerConstants
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        /// <summary>
        /// The hex literal exceeds int.MaxValue. The unchecked cast turns it into the negative int
        /// that an HRESULT failure has; a checked constant conversion would not compile.
        /// </summary>
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        /// Access rights of an item.
        public const int OPC_READABLE = 1;
        /// <summary>
        /// A quality word with every bit clear.
        /// </summary>
        public const short OPC_QUALITY_BAD = 0x00;
    }

    /// <summary>
    /// COM passes these enums as plain 32-bit integers, so the member values must stay exactly as
    /// written.
    /// </summary>
    public enum OPCDATASOURCE
    {
        OPC_DS_CACHE = 1,
        OPC_DS_DEVICE = 2,
    }

    public enum OPCBROWSETYPE
    {
        OPC_BRANCH = 1,
        OPC_LEAF = 2,
        OPC_FLAT = 3,
    }

    public enum OPCBROWSEDIRECTION
    {
        OPC_BROWSE_UP = 1,
        OPC_BROWSE_DOWN = 2,
        OPC_BROWSE_TO = 3,
    }

    public enum OPCNAMESPACETYPE
    {
        /// <summary>
        /// This is the only organisation declared, so it is the only value QueryOrganization can be
        /// given here.
        /// </summary>
        OPC_NS_HIERARCHIAL = 1,
    }

    /// OPCSERVERSTATE of the specification.
    public enum OPC_SERVER_STATE
    {
        OPC_STATUS_RUNNING = 1,
    }

    /// <summary>
    /// Sequential layout must match the native struct field for field. A short stands for a 16-bit
    /// field and an int for a 32-bit one, so changing the order or a width shifts every later
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPCSERVERSTATUS
    {
        public FILETIME ftStartTime;
        public FILETIME ftCurrentTime;
        public FILETIME ftLastUpdateTime;
        public OPC_SERVER_STATE dwServerState;
        public int dwGroupCount;
        public int dwBandWidth;
        public short wMajorVersion;
        public short wMinorVersion;
        public short wBuildNumber;
        public short wReserved;
        /// <summary>
        /// LPWStr turns the field into a pointer to a wide string in native memory. When the struct
        /// is copied to native memory, that string is allocated separately and must be released
        /// along with the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string szVendorInfo;
    }

    /// <summary>
    /// Layout of one entry of an item array. IOPCItemMgt takes such arrays as an untyped IntPtr, so
    /// their entries are marshalled explicitly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPCITEMDEF
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string szAccessPath;
        [MarshalAs(UnmanagedType.LPWStr)] public string szItemID;
        /// <summary>
        /// A plain int, because a 4-byte BOOL inside a struct is not converted to bool
        /// automatically.
        /// </summary>
        public int bActive;
        public int hClient;
        public int dwBlobSize;
        /// <summary>
        /// The blob stays a raw pointer of dwBlobSize bytes. Nothing in this declaration copies or
        /// frees it.
        /// </summary>
        public IntPtr pBlob;
        public short vtRequestedDataType;
        public short wReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMRESULT
    {
        public int hServer;
        public short vtCanonicalDataType;
        public short wReserved;
        public int dwAccessRights;
        public int dwBlobSize;
        public IntPtr pBlob;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMSTATE
    {
        public int hClient;
        public FILETIME ftTimeStamp;
        public short wQuality;
        public short wReserved;
        /// <summary>
        /// UnmanagedType.Struct lays the object out as an inline VARIANT. A VARIANT holding a
        /// string or an array owns memory, which must be cleared when the native copy is discarded.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)] public object vDataValue;
    }

    /// <summary>
    /// Each ComImport interface here derives from IUnknown, so its first method takes the slot
    /// after the three IUnknown methods. Inserting or reordering a method moves every later slot
    /// and breaks the binding. PreserveSig makes each method return its HRESULT as an int instead
    /// of throwing, so results must be checked by value.
    /// </summary>
    [ComImport, Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServer
    {
        /// <summary>
        /// pTimeBias and pPercentDeadband are IntPtr so that either can be passed as a null
        /// pointer. IidParameterIndex = 9 points at riid, so ppUnk is marshalled as the interface
        /// that riid names rather than as plain IUnknown.
        /// </summary>
        [PreserveSig]
        int AddGroup([MarshalAs(UnmanagedType.LPWStr)] string szName, [MarshalAs(UnmanagedType.Bool)] bool bActive,
            int dwRequestedUpdateRate, int hClientGroup, IntPtr pTimeBias, IntPtr pPercentDeadband, int dwLCID,
            out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 9)] out object ppUnk);
        [PreserveSig]
        int GetErrorString(int dwError, int dwLocale, [MarshalAs(UnmanagedType.LPWStr)] out string ppString);
        [PreserveSig]
        int GetGroupByName([MarshalAs(UnmanagedType.LPWStr)] string szName, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppUnk);
        /// <summary>
        /// Returns a pointer to an OPCSERVERSTATUS block rather than the struct itself. The
        /// receiver reads the block with explicit marshalling and handles its memory.
        /// </summary>
        [PreserveSig]
        int GetStatus(out IntPtr ppServerStatus);
        [PreserveSig]
        int RemoveGroup(int hServerGroup, [MarshalAs(UnmanagedType.Bool)] bool bForce);
        [PreserveSig]
        int CreateGroupEnumerator(int dwScope, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppUnk);
    }

    [ComImport, Guid("F31DFDE2-07B6-11D2-B2D8-0060083BA1FB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCCommon
    {
        [PreserveSig]
        int SetLocaleID(int dwLcid);
        [PreserveSig]
        int GetLocaleID(out int pdwLcid);
        /// <summary>
        /// Returns a count plus a raw pointer to that many 32-bit locale ids.
        /// </summary>
        [PreserveSig]
        int QueryAvailableLocaleIDs(out int pdwCount, out IntPtr pdwLcid);
        [PreserveSig]
        int GetErrorString(int dwError, [MarshalAs(UnmanagedType.LPWStr)] out string ppString);
        [PreserveSig]
        int SetClientName([MarshalAs(UnmanagedType.LPWStr)] string szName);
    }

    [ComImport, Guid("39C13A4F-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCBrowseServerAddressSpace
    {
        [PreserveSig]
        int QueryOrganization(out OPCNAMESPACETYPE pNameSpaceType);
        [PreserveSig]
        int ChangeBrowsePosition(OPCBROWSEDIRECTION dwBrowseDirection, [MarshalAs(UnmanagedType.LPWStr)] string szString);
        /// <summary>
        /// VarEnum travels as its 32-bit value. The result is the standard IEnumString from
        /// ComTypes, wrapped as a runtime-callable object.
        /// </summary>
        [PreserveSig]
        int BrowseOPCItemIDs(OPCBROWSETYPE dwBrowseFilterType, [MarshalAs(UnmanagedType.LPWStr)] string szFilterCriteria,
            VarEnum vtDataTypeFilter, int dwAccessRightsFilter, out IEnumString ppIEnumString);
        [PreserveSig]
        int GetItemID([MarshalAs(UnmanagedType.LPWStr)] string szItemDataID, [MarshalAs(UnmanagedType.LPWStr)] out string szItemID);
        [PreserveSig]
        int BrowseAccessPaths([MarshalAs(UnmanagedType.LPWStr)] string szItemID, out IEnumString ppIEnumString);
    }

    [ComImport, Guid("39C13A72-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemProperties
    {
        /// <summary>
        /// All three results are raw pointers. Their element sizes and their release are left to
        /// the code that reads them.
        /// </summary>
        [PreserveSig]
        int QueryAvailableProperties([MarshalAs(UnmanagedType.LPWStr)] string szItemID, out int pdwCount,
            out IntPtr ppPropertyIDs, out IntPtr ppDescriptions, out IntPtr ppvtDataTypes);
        /// <summary>
        /// SizeParamIndex = 1 makes the marshaller take the array length from dwCount, so the array
        /// length and dwCount must agree.
        /// </summary>
        [PreserveSig]
        int GetItemProperties([MarshalAs(UnmanagedType.LPWStr)] string szItemID, int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwPropertyIDs,
            out IntPtr ppvData, out IntPtr ppErrors);
        [PreserveSig]
        int LookupItemIDs([MarshalAs(UnmanagedType.LPWStr)] string szItemID, int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwPropertyIDs,
            out IntPtr ppszNewItemIDs, out IntPtr ppErrors);
    }

    [ComImport, Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemMgt
    {
        /// <summary>
        /// pItemArray is a raw pointer, so the caller lays out dwCount entries by hand. Results and
        /// per-item errors come back as raw pointers as well.
        /// </summary>
        [PreserveSig]
        int AddItems(int dwCount, IntPtr pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors);
        [PreserveSig]
        int ValidateItems(int dwCount, IntPtr pItemArray, [MarshalAs(UnmanagedType.Bool)] bool bBlobUpdate,
            out IntPtr ppValidationResults, out IntPtr ppErrors);
        /// <summary>
        /// SizeParamIndex = 0 refers to dwCount, the first parameter. The same applies to every
        /// phServer array in this interface.
        /// </summary>
        [PreserveSig]
        int RemoveItems(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer, out IntPtr ppErrors);
        [PreserveSig]
        int SetActiveState(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.Bool)] bool bActive, out IntPtr ppErrors);
        [PreserveSig]
        int SetClientHandles(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phClient, out IntPtr ppErrors);
        /// <summary>
        /// Requested types come in as a raw pointer rather than a sized array.
        /// </summary>
        [PreserveSig]
        int SetDatatypes(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            IntPtr pRequestedDatatypes, out IntPtr ppErrors);
        [PreserveSig]
        int CreateEnumerator(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 0)] out object ppUnk);
    }

    [ComImport, Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCSyncIO
    {
        [PreserveSig]
        int Read(OPCDATASOURCE dwSource, int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] phServer,
            out IntPtr ppItemValues, out IntPtr ppErrors);
        /// <summary>
        /// ArraySubType Struct marshals each element of pItemValues as a VARIANT, giving a native
        /// array of dwCount VARIANTs.
        /// </summary>
        [PreserveSig]
        int Write(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] object[] pItemValues,
            out IntPtr ppErrors);
    }

    [ComImport, Guid("39C13A50-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCGroupStateMgt
    {
        /// <summary>
        /// MarshalAs(Bool) maps the out flag to a 4-byte BOOL rather than a 1-byte bool.
        /// </summary>
        [PreserveSig]
        int GetState(out int pUpdateRate, [MarshalAs(UnmanagedType.Bool)] out bool pActive,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppName, out int pTimeBias, out float pPercentDeadband,
            out int pLCID, out int phClientGroup, out int phServerGroup);
        /// <summary>
        /// Every input is an IntPtr, so each can be passed as a null pointer. Only the revised rate
        /// is a typed out value.
        /// </summary>
        [PreserveSig]
        int SetState(IntPtr pRequestedUpdateRate, out int pRevisedUpdateRate, IntPtr pActive, IntPtr pTimeBias,
            IntPtr pPercentDeadband, IntPtr pLCID, IntPtr phClientGroup);
        [PreserveSig]
        int SetName([MarshalAs(UnmanagedType.LPWStr)] string szName);
        [PreserveSig]
        int CloneGroup([MarshalAs(UnmanagedType.LPWStr)] string szName, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppUnk);
    }

    [ComImport, Guid("39C13A71-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCAsyncIO2
    {
        /// <summary>
        /// dwTransactionID is a value chosen by the caller. The IOPCDataCallback methods receive a
        /// dwTransid parameter of the same kind.
        /// </summary>
        [PreserveSig]
        int Read(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer, int dwTransactionID,
            out int pdwCancelID, out IntPtr ppErrors);
        [PreserveSig]
        int Write(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] object[] pItemValues,
            int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors);
        [PreserveSig]
        int Refresh2(OPCDATASOURCE dwSource, int dwTransactionID, out int pdwCancelID);
        [PreserveSig]
        int Cancel2(int dwCancelID);
        [PreserveSig]
        int SetEnable([MarshalAs(UnmanagedType.Bool)] bool bEnable);
        [PreserveSig]
        int GetEnable([MarshalAs(UnmanagedType.Bool)] out bool pbEnable);
    }

    /// Implemented by the client; the server calls it. A failed HRESULT surfaces as an exception.
    [ComImport, Guid("39C13A70-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCDataCallback
    {
        /// <summary>
        /// Unlike the interfaces above, these methods have no PreserveSig. All five arrays take
        /// their length from dwCount, which is parameter index 4.
        /// </summary>
        void OnDataChange(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] phClient,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4, ArraySubType = UnmanagedType.Struct)] object[] pvValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] short[] pwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] FILETIME[] pftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] pErrors);
        void OnReadComplete(int dwTransid, int hGroup, int hrMasterQuality, int hrMasterError, int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] phClient,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4, ArraySubType = UnmanagedType.Struct)] object[] pvValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] short[] pwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] FILETIME[] pftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] pErrors);
        /// <summary>
        /// This signature has no master quality, so dwCount is parameter index 3 and both arrays
        /// are sized from it.
        /// </summary>
        void OnWriteComplete(int dwTransid, int hGroup, int hrMasterError, int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] phClient,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] pErrors);
        void OnCancelComplete(int dwTransid, int hGroup);
    }

    /// COM class factory (IClassFactory of objidl.h), handed to CoRegisterClassObject.
    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// pUnkOuter is non-null only when aggregation is requested. ppvObject must receive an
        /// interface pointer for riid that already carries a reference, and failures are reported
        /// through the returned HRESULT.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        /// <summary>
        /// The flag increments or decrements a lock count that keeps the server process alive.
        /// </summary>
        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }
}
