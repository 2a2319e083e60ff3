using System.Runtime.InteropServices;

namespace IndustryServer.Com;

/// <summary>
/// COM server interoperability wrapper
/// Provides P/Invoke declarations for COM server registration and class factory functionality
/// </summary>
public static class ComServer
{
    // CoRegisterClassObject flags
    // REGCLS_MULTIPLEUSE = 0x01 (the class object accepts multiple activation requests)
    // REGCLS_SUSPENDED = 0x04 (registers the class object, but suspends activation requests until CoResumeClassObjects)
    private const uint REGCLS_MULTIPLEUSE = 1;
    private const uint REGCLS_SUSPENDED = 4;
    
    // Registration token returned by CoRegisterClassObject
    private static int _cookie = 0;
    
    // Security authentication levels and flags for DCOM
    private const uint RPC_C_AUTHN_LEVEL_DEFAULT = 0;
    private const uint RPC_C_AUTHN_LEVEL_NONE = 1;
    private const uint RPC_C_IMP_LEVEL_IMPERSONATE = 3;
    private const uint EOAC_NONE = 0;
    // EOAC_APPID = 0x08 (pSecDesc points to the AppID GUID; security settings are read from the AppID registry key)
    private const uint EOAC_APPID = 0x8;
    
    // CLSCTX constants for COM activation
    private const uint CLSCTX_LOCAL_SERVER = 4;
    
    // COINIT constants for CoInitializeEx
    // COINIT_MULTITHREADED = 0 (MTA - Multi-threaded apartment)
    // COINIT_APARTMENTTHREADED = 2 (STA - Single-threaded apartment)
    private const uint COINIT_MULTITHREADED = 0x0;
    private const uint COINIT_APARTMENTTHREADED = 0x2;
    
    // Track if COM has been initialized
    private static bool _comInitialized = false;
    
    /// <summary>
    /// Optional logger for COM activation diagnostics
    /// </summary>
    public static Action<string>? LogCallback { get; set; }
    
    /// <summary>
    /// Log a message
    /// </summary>
    private static void Log(string message)
    {
        LogCallback?.Invoke($"[COM] {message}");
    }
    
    /// <summary>
    /// COM API imports for registration and class factory operations
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(
        [In] ref Guid rclsid,
        [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
        uint dwClsContext,
        uint flags,
        out int lpdwRegister);
    
    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(int dwRegister);
    
    [DllImport("ole32.dll")]
    private static extern int CoResumeClassObjects();
    
    /// <summary>
    /// Initialize COM library for the current thread
    /// Must be called before CoRegisterClassObject
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);
    
    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();
    
    /// <summary>
    /// Register a COM class object for activation
    /// </summary>
    public static void RegisterClassObject(object serverInstance)
    {
        Log($"=== Zahajuji registraci COM Class Object ===");
        Log($"Thread ID: {Thread.CurrentThread.ManagedThreadId}");
        Log($"ApartmentState: {Thread.CurrentThread.GetApartmentState()}");
        
        // Initialize COM library for this thread with STA, falling back to MTA.
        Log("Volám CoInitializeEx(COINIT_APARTMENTTHREADED)...");
        int initResult = CoInitializeEx(
            IntPtr.Zero,
            COINIT_APARTMENTTHREADED
        );
        
        Log($"CoInitializeEx vrátil: 0x{initResult:X8} ({GetHResultName(initResult)})");
        
        // S_FALSE means this thread already has COM in the same apartment mode. Both it and S_OK
        // count as success. Any other result, such as RPC_E_CHANGED_MODE when the thread is
        // already MTA, triggers a second attempt in MTA.
        if (initResult != 0 && initResult != 1) // S_OK = 0, S_FALSE = 1 (already initialized)
        {
            Log("STA init selhal, zkouším MTA...");
            // Try MTA as fallback
            initResult = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
            Log($"CoInitializeEx(MTA) vrátil: 0x{initResult:X8}");
        }
        
        // S_FALSE also sets this flag, because every successful CoInitializeEx, including S_FALSE,
        // must be balanced by one CoUninitialize in RevokeClassObject.
        _comInitialized = (initResult == 0 || initResult == 1);
        
        if (!_comInitialized)
        {
            Log($"CHYBA: COM inicializace selhala!");
            throw new COMException($"CoInitializeEx selhalo: 0x{initResult:X8}", initResult);
        }
        
        // Configure COM security levels AFTER COM initialization but BEFORE class registration.
        // Access permissions and authentication level are taken from the server's AppID registration.
        Log("Configuring COM Security...");
        // The AppID is the same GUID as the CLSID, matching the AppID key that DcomConfigurator
        // reads.
        Guid appId = ServerRegistration.ServerClsid;
        // With EOAC_APPID, pSecDesc must point to the AppID GUID rather than a security
        // descriptor, so the GUID is copied into unmanaged memory. The finally block frees it even
        // if the call throws.
        nint pAppId = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        int securityResult;
        try
        {
            Marshal.StructureToPtr(appId, pAppId, false);
            securityResult = CoInitializeSecurity(
                pAppId,
                -1,
                IntPtr.Zero,
                IntPtr.Zero,
                RPC_C_AUTHN_LEVEL_DEFAULT,
                RPC_C_IMP_LEVEL_IMPERSONATE,
                IntPtr.Zero,
                EOAC_APPID,
                IntPtr.Zero
            );
        }
        finally
        {
            Marshal.FreeHGlobal(pAppId);
        }
        
        // CoInitializeSecurity can succeed only once per process, so RPC_E_TOO_LATE means security
        // was already set and counts as success. Any other failure is only logged, and
        // registration still continues.
        if (securityResult != 0 && securityResult != unchecked((int)0x80010119)) // RPC_E_TOO_LATE is expected if security was already initialized
        {
            Log($"ALERT: CoInitializeSecurity returned: 0x{securityResult:X8}");
        }
        else
        {
            Log($"COM Security configured successfully");
        }

        // Create class factory instance
        Log("Creating OpcClassFactory...");
        // Every activation hands out an interface on this one serverInstance, so all clients share
        // the same server object.
        var factory = new OpcClassFactory(serverInstance);
        
        // Get the CLSID
        Guid clsid = ServerRegistration.ServerClsid;
        Log($"CLSID: {clsid}");
        
        // Register the class object as suspended, then resume activation.
        Log("Calling CoRegisterClassObject...");
        // MULTIPLEUSE lets one registration serve every client. SUSPENDED holds activation
        // requests until CoResumeClassObjects. The cookie is kept for RevokeClassObject.
        int hr = CoRegisterClassObject(
            ref clsid,
            factory,
            CLSCTX_LOCAL_SERVER,
            REGCLS_MULTIPLEUSE | REGCLS_SUSPENDED,
            out _cookie
        );
        
        Log($"CoRegisterClassObject returned: 0x{hr:X8}, cookie: {_cookie}");
        
        if (hr != 0)
        {
            Log($"ERROR: CoRegisterClassObject failed!");
            // ThrowExceptionForHR throws only for failure codes. A non-zero success code returns
            // here without throwing, and registration continues.
            Marshal.ThrowExceptionForHR(hr);
        }
        
        Log("Calling CoResumeClassObjects...");
        hr = CoResumeClassObjects();
        Log($"CoResumeClassObjects returned: 0x{hr:X8}");

        if (hr != 0)
        {
            // The class object stays registered after this failure, and _cookie is still set, so
            // RevokeClassObject will still revoke it.
            Log("ERROR: CoResumeClassObjects failed!");
            Marshal.ThrowExceptionForHR(hr);
        }
        
        Log($"=== COM Class Object SUCCESSFULLY registered ===");
    }
    
    /// <summary>
    /// Revoke a previously registered COM class object
    /// </summary>
    public static void RevokeClassObject()
    {
        Log("Revoking COM Class Object...");
        
        // A cookie of 0 means nothing is registered. Resetting it makes a second call a no-op.
        if (_cookie != 0)
        {
            CoRevokeClassObject(_cookie);
            Log($"CoRevokeClassObject called for cookie {_cookie}");
            _cookie = 0;
        }
        
        // Uninitialize COM
        if (_comInitialized)
        {
            // CoUninitialize must run on the thread that called CoInitializeEx, so call this
            // method from the thread that ran RegisterClassObject.
            CoUninitialize();
            Log("CoUninitialize called");
            _comInitialized = false;
        }
    }
    
    /// <summary>
    /// Set COM security levels 
    /// MUST be called after CoInitializeEx but BEFORE CoRegisterClassObject
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoInitializeSecurity(
        nint pSecDesc,
        int cAuthSvc,
        nint asAuthSvc,
        nint pReserved1,
        uint dwAuthnLevel,
        uint dwImpLevel,
        nint pAuthList,
        uint dwCapabilities,
        nint pReserved3
    );
    
    /// <summary>
    /// Get readable name for HRESULT
    /// </summary>
    private static string GetHResultName(int hr)
    {
        // These names are used only for log text. Unlisted codes appear as hex.
        return hr switch
        {
            0 => "S_OK",
            1 => "S_FALSE",
            unchecked((int)0x80010106) => "RPC_E_CHANGED_MODE",
            unchecked((int)0x80004015) => "CO_E_WRONG_SERVER_IDENTITY",
            _ => $"UNKNOWN(0x{hr:X8})"
        };
    }
}
