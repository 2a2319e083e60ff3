using System.Runtime.InteropServices;

namespace IndustryServer.Com;

/// <summary>
/// COM class factory implementation
/// Creates instances of the OPC Server when requested by OPC clients
/// Implements IClassFactory to support CoRegisterClassObject registration
/// </summary>
[ComVisible(true)]
public class OpcClassFactory : IClassFactory
{
    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-C000-000000000046");
    private static readonly Guid IID_IOPCServer = new("39C13A4D-011E-11D0-9675-0020AFD8ADB3");
    private static readonly Guid IID_IOPCCommon = new("F31DFDE2-07B6-11D2-B2D8-0060083BA1FB");
    private static readonly Guid IID_IOPCBrowseServerAddressSpace = new("39C13A4F-011E-11D0-9675-0020AFD8ADB3");
    private static readonly Guid IID_IOPCItemProperties = new("39C13A72-011E-11D0-9675-0020AFD8ADB3");
    
    private readonly object _serverInstance;
    
    /// <summary>
    /// Initialize the class factory with a reference to the actual server instance
    /// </summary>
    public OpcClassFactory(object serverInstance)
    {
        _serverInstance = serverInstance;
    }
    
    /// <summary>
    /// Create an instance of the OPC Server
    /// Called by COM infrastructure when a client requests the server
    /// </summary>
    public int CreateInstance(nint pUnkOuter, ref Guid riid, out nint ppvObject)
    {
        ppvObject = IntPtr.Zero;

        // Aggregation is not supported, so any outer unknown is refused.
        if (pUnkOuter != IntPtr.Zero)
        {
            return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
        }

        Type? interfaceType = GetInterfaceType(riid);
        if (interfaceType == null)
        {
            return unchecked((int)0x80004002); // E_NOINTERFACE
        }

        try
        {
            // Every request returns an interface on the same shared _serverInstance. The returned
            // pointer carries a reference that the COM caller must release.
            ppvObject = Marshal.GetComInterfaceForObject(_serverInstance, interfaceType);
            return OpcServerConstants.S_OK;
        }
        catch
        {
            // Any exception is reported as E_FAIL with ppvObject left zero, for example when
            // _serverInstance does not implement the mapped interface.
            return unchecked((int)0x80004005); // E_FAIL
        }
    }
    
    /// <summary>
    /// Get the interface type based on the requested IID
    /// </summary>
    private Type? GetInterfaceType(Guid riid)
    {
        // An IUnknown request is answered with the IOPCServer interface pointer.
        if (riid == IID_IUnknown || riid == IID_IOPCServer)
            return typeof(IOPCServer);
        
        if (riid == IID_IOPCCommon)
            return typeof(IOPCCommon);
        
        if (riid == IID_IOPCBrowseServerAddressSpace)
            return typeof(IOPCBrowseServerAddressSpace);
        
        if (riid == IID_IOPCItemProperties)
            return typeof(IOPCItemProperties);
        
        // Any other IID gets E_NOINTERFACE, even if the server object implements it.
        return null;
    }
    
    /// <summary>
    /// Lock or unlock the server; always succeeds
    /// </summary>
    public int LockServer(bool fLock)
    {
        // No lock count is kept, so LockServer has no effect on server lifetime.
        return OpcServerConstants.S_OK;
    }
}
