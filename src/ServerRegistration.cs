/*
 * Writes and removes COM registration for an OPC DA local server under HKLM\SOFTWARE\Classes,
 * repeating each step in the 64-bit and 32-bit registry views. RegisterCore writes the CLSID,
 * ProgID, AppID and implemented-category keys directly and deletes the legacy ProgIDs. It then
 * also tries the COM component-category manager, whose failure is only printed. EnsureRegistered
 * reads back a few values and calls RegisterCore only when a view differs, and Unregister deletes
 * the same key trees. EnableServiceMode and DisableServiceMode set or remove LocalService under
 * the AppID key.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

public static class ServerRegistration
{
    /// <summary>
    /// Used both as the CLSID and as the AppID GUID; each method formats it braced and uppercase.
    /// </summary>
    public static readonly Guid ServerClsid = new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890");

    public const string ServerProgId   = "Brirevan.Industry.DA.1";
    public const string ServerProgIdVer = "Brirevan.Industry.DA";      // version-independent
    public const string ServerName     = "Brirevan INDUSTRY OPC DA Server";
    public const string ServerDescription = "Brirevan INDUSTRY OPC DA Server (OPC DA 2.05a)";
    public const string ServerVersion  = "1.0";

    public const string ServiceName    = "BrirevanIndustry";
    public const string LegacyServiceName = "DormeLor";

    /// <summary>Starší ProgID, které se při registraci odstraňují.</summary>
    private static readonly string[] LegacyProgIds =
    {
        "MujOpcServer.DA.1",
        "MujOpcServer.DA",
    };

    // OPC DA Server kategorie (1.0 a 2.0).
    private static readonly Guid CATID_OPCDAServer20 = new Guid("63D5F430-CFE4-11d1-B2C8-0060083BA1FB");
    /// <summary>
    /// RegisterCore writes both categories, in both registry views.
    /// </summary>
    private static readonly Guid CATID_OPCDAServer10 = new Guid("63D5F432-CFE4-11d1-B2C8-0060083BA1FB");

    /// <summary>
    /// Registrace píšeme ručně do registry (bez ComRegisterFunction), a to VŽDY do obou
    /// registry views (64 i 32 bit).
    /// </summary>
    private static readonly RegistryView[] RegViews =
        { RegistryView.Registry64, RegistryView.Registry32 };

    /// <summary>
    /// CreateSubKey opens SOFTWARE\Classes for writing, creating it if it is missing; this needs
    /// write access to HKLM.
    /// </summary>
    private static RegistryKey OpenClasses(RegistryView view) =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey(@"SOFTWARE\Classes");

    /// <summary>Explicitní registrace.</summary>
    public static void Register() => RegisterCore();

    [Obsolete("Použijte Register() - již není rozdíl mezi service/console režimem")]
    public static void RegisterConsole() => RegisterCore();

    /// <summary>Zaregistruje server, pokud registrace v některém view chybí nebo neodpovídá.</summary>
    public static void EnsureRegistered()
    {
        string clsidStr = "{" + ServerClsid.ToString().ToUpper() + "}";
        string exePath = Assembly.GetExecutingAssembly().Location;
        // Same quoted path that RegisterCore writes into LocalServer32, so an unchanged install
        // compares equal.
        string expectedServer = "\"" + exePath + "\"";

        try
        {
            bool upToDate = true;
            foreach (RegistryView view in RegViews)
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                string clsidPath = @"SOFTWARE\Classes\CLSID\" + clsidStr;
                using RegistryKey server = baseKey.OpenSubKey(clsidPath + @"\LocalServer32");
                using RegistryKey progId = baseKey.OpenSubKey(clsidPath + @"\ProgID");
                using RegistryKey clsid = baseKey.OpenSubKey(clsidPath);
                using RegistryKey legacy = baseKey.OpenSubKey(@"SOFTWARE\Classes\" + LegacyProgIds[0]);

                // A view is current when LocalServer32 names this executable (case-insensitive),
                // the ProgID and CLSID default values match exactly, and the first legacy ProgID
                // is absent. Any missing key fails the check.
                string serverPath = server?.GetValue("") as string;
                bool ok = serverPath != null
                          && serverPath.Equals(expectedServer, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(progId?.GetValue("") as string, ServerProgId, StringComparison.Ordinal)
                          && string.Equals(clsid?.GetValue("") as string, ServerName, StringComparison.Ordinal)
                          && legacy == null;
                if (!ok)
                {
                    upToDate = false;
                    break;
                }
            }
            // Returns only when both views pass.
            if (upToDate) return;
        }
        catch { }

        // Reached when a view is out of date or the check threw, for example because a key could
        // not be read.
        RegisterCore();
    }

    // ───────────────────────── IMPLEMENTACE ─────────────────────────

    // ICatRegister::RegisterClassImplCategories hází UnauthorizedAccessException (0x80070005)
    // i při elevaci - CLSID\{…}\Implemented Categories proto píšeme do registru i ručně
    // (stejné klíče). Selhání ICatRegister registraci nezastaví.
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        ref Guid rclsid, IntPtr pUnkOuter, int dwClsContext, ref Guid riid, out IntPtr ppv);

    /// <summary>
    /// With an IUnknown-based interface the methods map to vtable slots in declaration order, so
    /// the order must not change.
    /// </summary>
    [ComImport, Guid("0002E012-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICatRegister
    {
        int RegisterCategories(int cCategories, IntPtr rgCategoryInfo);
        int UnRegisterCategories(int cCategories, IntPtr rgCategoryIDs);
        int RegisterClassImplCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
        int UnRegisterClassImplCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
        int RegisterClassReqCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
        int UnRegisterClassReqCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
    }

    /// <summary>
    /// Creates the standard component-category manager in process, calls it through the declared
    /// interface, and releases the pointer from CoCreateInstance in finally.
    /// </summary>
    private static void RegisterOpcCategoriesCom()
    {
        Guid clsidStdComCat = new Guid("0002E005-0000-0000-C000-000000000046");
        Guid iidICatRegister = new Guid("0002E012-0000-0000-C000-000000000046");
        int hr = CoCreateInstance(ref clsidStdComCat, IntPtr.Zero, 1 /*CLSCTX_INPROC_SERVER*/,
            ref iidICatRegister, out IntPtr pUnk);
        // A negative HRESULT is a failure and is thrown as the matching exception, which
        // RegisterCore catches and prints.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        try
        {
            ICatRegister catReg = (ICatRegister)Marshal.GetObjectForIUnknown(pUnk);
            Guid cls = ServerClsid;
            Guid[] cats = { CATID_OPCDAServer20, CATID_OPCDAServer10 };
            catReg.RegisterClassImplCategories(ref cls, cats.Length, cats);
            Console.WriteLine("ICatRegister: OPC DA kategorie zaregistrovany.");
        }
        finally { Marshal.Release(pUnk); }
    }

    private static void UnregisterOpcCategoriesCom()
    {
        Guid clsidStdComCat = new Guid("0002E005-0000-0000-C000-000000000046");
        Guid iidICatRegister = new Guid("0002E012-0000-0000-C000-000000000046");
        // Same call sequence as registration, but a failed creation is skipped silently.
        if (CoCreateInstance(ref clsidStdComCat, IntPtr.Zero, 1, ref iidICatRegister, out IntPtr pUnk) >= 0)
        {
            try
            {
                ICatRegister catReg = (ICatRegister)Marshal.GetObjectForIUnknown(pUnk);
                Guid cls = ServerClsid;
                Guid[] cats = { CATID_OPCDAServer20, CATID_OPCDAServer10 };
                catReg.UnRegisterClassImplCategories(ref cls, cats.Length, cats);
            }
            finally { Marshal.Release(pUnk); }
        }
    }

    private static void RegisterCore()
    {
        string clsidStr = "{" + ServerClsid.ToString().ToUpper() + "}";
        string exePath = Assembly.GetExecutingAssembly().Location;
        // The executable's file name becomes an AppID subkey that points back to the CLSID.
        string exeNameOnly = Path.GetFileName(exePath);

        string catId = "{" + CATID_OPCDAServer20.ToString().ToUpper() + "}";
        string catId1 = "{" + CATID_OPCDAServer10.ToString().ToUpper() + "}";

        foreach (RegistryView view in RegViews)
        {
        using (RegistryKey r = OpenClasses(view))
        {
            using (RegistryKey k = r.CreateSubKey("CLSID\\" + clsidStr))
            {
                k.SetValue("", ServerName);
                // Links the CLSID to the AppID key written below, which uses the same GUID.
                k.SetValue("AppID", clsidStr);
            }
            using (RegistryKey k = r.CreateSubKey("CLSID\\" + clsidStr + "\\LocalServer32"))
                k.SetValue("", "\"" + exePath + "\"");
            using (RegistryKey k = r.CreateSubKey("CLSID\\" + clsidStr + "\\ProgID"))
                k.SetValue("", ServerProgId);
            using (RegistryKey k = r.CreateSubKey("CLSID\\" + clsidStr + "\\VersionIndependentProgID"))
                k.SetValue("", ServerProgIdVer);

            // Implemented Categories zapisujeme ručně (stejné klíče, jaké by zapsal ICatRegister).
            using (var k = r.CreateSubKey("CLSID\\" + clsidStr + "\\Implemented Categories\\" + catId)) { }
            using (var k = r.CreateSubKey("CLSID\\" + clsidStr + "\\Implemented Categories\\" + catId1)) { }

            // Both ProgIDs map back to the CLSID through their CLSID subkey.
            using (RegistryKey k = r.CreateSubKey(ServerProgId))
                k.SetValue("", ServerName);
            using (RegistryKey k = r.CreateSubKey(ServerProgId + "\\CLSID"))
                k.SetValue("", clsidStr);
            using (RegistryKey k = r.CreateSubKey(ServerProgIdVer))
                k.SetValue("", ServerName);
            using (RegistryKey k = r.CreateSubKey(ServerProgIdVer + "\\CLSID"))
                k.SetValue("", clsidStr);

            // AppID se stejným GUID jako CLSID; případný LocalService se odstraní.
            using (RegistryKey k = r.CreateSubKey("AppID\\" + clsidStr))
            {
                k.SetValue("", ServerName);
                k.SetValue("Description", ServerDescription);
                // Removing LocalService puts the AppID back in local-server mode;
                // EnableServiceMode sets it again. A missing value is not an error.
                try { k.DeleteValue("LocalService", false); } catch { }
            }
            using (RegistryKey k = r.CreateSubKey("AppID\\" + exeNameOnly))
                k.SetValue("AppID", clsidStr);

            foreach (var legacy in LegacyProgIds)
            {
                // Legacy ProgIDs are removed in each view; missing ones are ignored.
                try { r.DeleteSubKeyTree(legacy, false); } catch { }
            }
        }
        }

        // Navíc registrace kategorií přes ICatRegister; selhání registraci nezastaví.
        try { RegisterOpcCategoriesCom(); }
        catch (Exception ex) { Console.WriteLine("Varovani: ICatRegister selhalo (" + ex.Message + ")."); }

        Console.WriteLine("Registrace OK (64-bit i 32-bit view): " + ServerProgId);
        Console.WriteLine("  CLSID: " + clsidStr);
        Console.WriteLine("  EXE:   " + exePath);
        Console.WriteLine("  MODE:  režim (služba/konzole) se přepíná AppID\\LocalService");
    }

    public static void Unregister()
    {
        string clsidStr = "{" + ServerClsid.ToString().ToUpper() + "}";
        string exeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

        // Category unregistration runs first, and its errors are ignored.
        try { UnregisterOpcCategoriesCom(); } catch { }

        foreach (RegistryView view in RegViews)
        {
            using (RegistryKey parent = RegistryKey
                .OpenBaseKey(RegistryHive.LocalMachine, view)
                .OpenSubKey(@"SOFTWARE\Classes", true))
            {
                // A view without SOFTWARE\Classes has nothing to remove.
                if (parent == null) continue;
                foreach (string path in new[]
                {
                    "CLSID\\" + clsidStr,
                    ServerProgId,
                    ServerProgIdVer,
                    "AppID\\" + clsidStr,
                    "AppID\\" + exeName,
                    LegacyProgIds[0], LegacyProgIds[1],
                })
                {
                    // Missing subkeys are skipped through the false flag. Access denied is
                    // rethrown so the caller learns the removal failed, and other errors are
                    // ignored.
                    try { parent.DeleteSubKeyTree(path, false); }
                    catch (UnauthorizedAccessException) { throw; }
                    catch { }                       // subklíč někde chybí, nevadí
                }
            }
        }
        Console.WriteLine("Odregistrovano (64-bit i 32-bit view).");
    }

    // ───────────────────────── RUNTIME REŽIM ─────────────────────────

    /// <summary>
    /// Nastaví AppID\{CLSID} → LocalService = jméno služby (v obou registry views).
    /// </summary>
    public static void EnableServiceMode(string serviceName = ServiceName)
    {
        // Errors in one view are swallowed, so the other view is still written.
        string clsidStr = "{" + ServerClsid.ToString().ToUpper() + "}";
        foreach (RegistryView view in RegViews)
        {
            try
            {
                using RegistryKey k = RegistryKey
                    .OpenBaseKey(RegistryHive.LocalMachine, view)
                    .CreateSubKey(@"SOFTWARE\Classes\AppID\" + clsidStr);
                // The service name goes into LocalService of the AppID key; DisableServiceMode and
                // RegisterCore remove it.
                k.SetValue("LocalService", serviceName);
            }
            catch { }
        }
    }

    public static void DisableServiceMode()
    {
        string clsidStr = "{" + ServerClsid.ToString().ToUpper() + "}";
        foreach (RegistryView view in RegViews)
        {
            try
            {
                using RegistryKey k = RegistryKey
                    .OpenBaseKey(RegistryHive.LocalMachine, view)
                    .OpenSubKey(@"SOFTWARE\Classes\AppID\" + clsidStr, true);
                // When the AppID key does not exist, k is null and nothing happens.
                k?.DeleteValue("LocalService", false);
            }
            catch { }
        }
    }
}
