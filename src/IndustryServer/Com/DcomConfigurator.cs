/*
 * Reads the registration state of the COM/DCOM server from the registry, the service control
 * manager and the file system, and collects it into a Status snapshot without changing anything.
 * GetStatus fills the environment facts first and returns early off Windows. It then probes
 * LocalServer32 under both registry views, reads the AppID key for service mode, launch permission
 * and authentication level, reads the machine-wide Ole level, and finally queries the Windows
 * service. Each probe is wrapped in its own try, so one failure leaves only its own fields at
 * their defaults.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.ServiceProcess;
using Microsoft.Win32;

namespace IndustryServer.Com;

/// <summary>
/// Reads the COM/DCOM registration status of the OPC DA server.
/// </summary>
public static class DcomConfigurator
{
    /// <summary>
    /// Plain snapshot filled by GetStatus. Strings default to "" so callers can test Length without
    /// null checks, and a 0 auth level means the registry value was absent or unreadable.
    /// </summary>
    public sealed class Status
    {
        public bool Registered;
        /// <summary>
        /// True only when LocalServer32 has a non-empty default value under every view in RegViews.
        /// </summary>
        public bool RegisteredBothViews;
        public bool ServiceMode;
        public bool ServiceInstalled;
        public bool Is64BitProcess;
        /// <summary>
        /// Derived from Environment.UserInteractive being false, so any non-interactive process
        /// counts as a service here.
        /// </summary>
        public bool RunningAsService;
        public bool PermissionsSet;
        public int AppIdAuthLevel;
        public int MachineAuthLevel;
        public bool OpcEnumPresent;
        public bool IsWindows;
        public bool InContainer;
        public bool Supported;
        public string RegisteredExePath = "";
        public string ExePath = "";
        public string Clsid = "";
        public string ProgId = "";
        public string ServiceName = "";
        public string ServiceState = "";
        /// <summary>
        /// Holds AccessScopeRemote, AccessScopeLocal, or "" when there is no launch permission or
        /// it could not be parsed.
        /// </summary>
        public string PermissionsScope = "";
        public string OpcEnumPath = "";
        public string OsPlatform = "";
        public string OsVersion = "";
    }

    // COM access rights (MS-DCOM ACCESS_MASK)
    private const int ComRightsExecuteRemote = 0x0004;
    /// <summary>
    /// DescribeScope tests only these two bits; an ACE carrying either one makes the scope remote.
    /// </summary>
    private const int ComRightsActivateRemote = 0x0010;

    /// <summary>
    /// RPC authentication levels 1 to 6, compared against the AppID AuthenticationLevel and Ole
    /// LegacyAuthenticationLevel values read by GetStatus.
    /// </summary>
    public const int AuthNone = 1;
    public const int AuthConnect = 2;
    public const int AuthCall = 3;
    public const int AuthPkt = 4;
    public const int AuthPktIntegrity = 5;
    public const int AuthPktPrivacy = 6;

    /// <summary>
    /// The two non-empty results DescribeScope can return.
    /// </summary>
    public const string AccessScopeLocal = "local";
    public const string AccessScopeRemote = "remote";

    /// <summary>Runtime helper script file name.</summary>
    public const string ScriptFileName = "dcom-setup.ps1";

    // The COM/DCOM layer is Windows-only; inside a container the OPC DA server is
    // not supported.
    public static bool IsWindows =>
        Environment.OSVersion.Platform is PlatformID.Win32NT or PlatformID.Win32S or PlatformID.Win32Windows or PlatformID.WinCE;

    /// <summary>
    /// Any one of the three environment variables holding a true value is enough to mark the
    /// process as containerised.
    /// </summary>
    public static bool InContainer =>
        IsTrue(Environment.GetEnvironmentVariable("INDUSTRY_IN_CONTAINER")) ||
        IsTrue(Environment.GetEnvironmentVariable("BRIBENIA_IN_CONTAINER")) ||
        IsTrue(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"));

    /// <summary>True only where the COM/DCOM layer can actually be activated.</summary>
    public static bool Supported => IsWindows && !InContainer;

    /// <summary>
    /// "1" must match exactly with no trimming, while "true" is matched case-insensitively after
    /// trimming, so " TRUE " counts and " 1" does not.
    /// </summary>
    private static bool IsTrue(string? v) =>
        v != null && (v == "1" || string.Equals(v.Trim(), "true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The 64-bit view comes first, so when both views are registered, RegisteredExePath takes the
    /// 64-bit view's path.
    /// </summary>
    private static readonly RegistryView[] RegViews =
    [
        RegistryView.Registry64,
        RegistryView.Registry32,
    ];

    /// <summary>
    /// 0 gets its own label because ToInt returns 0 for missing values, and any level outside 0 to
    /// 6 shows its number.
    /// </summary>
    public static string AuthLevelName(int level) => level switch
    {
        0 => "nenastaveno",
        AuthNone => "Žádné (1) – shazuje Explorer, nepoužívat",
        AuthConnect => "Připojit (2)",
        AuthCall => "Volání (3)",
        AuthPkt => "Paket (4)",
        AuthPktIntegrity => "Integrita paketu (5)",
        AuthPktPrivacy => "Soukromí paketu (6)",
        _ => "neznámá (" + level + ")",
    };

    /// <summary>Full path of the installed runtime helper script.</summary>
    public static string ScriptPath() =>
        Path.Combine(Path.GetDirectoryName(ExePath()) ?? "", "Scripts", ScriptFileName);

    /// <summary>Reads the installed helper script, or null if it is missing.</summary>
    public static string? ReadScript()
    {
        // Any IO or permission failure yields null, the same result as a missing file.
        try
        {
            // Resolves to the executable's directory, then Scripts, then the script file name.
            string p = ScriptPath();
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch { return null; }
    }

    public static Status GetStatus()
    {
        // The environment-derived fields are set before the Windows check, so callers on other
        // platforms still receive them.
        var status = new Status
        {
            ExePath = ExePath(),
            Clsid = ClsidString(),
            ProgId = "Brirevan.Industry.DA.1",
            ServiceName = "BrirevanIndustry",
            Is64BitProcess = Environment.Is64BitProcess,
            RunningAsService = !Environment.UserInteractive,
            OpcEnumPath = OpcEnumPath() ?? "",
            IsWindows = IsWindows,
            InContainer = InContainer,
            Supported = Supported,
            OsPlatform = Environment.OSVersion.Platform.ToString(),
            OsVersion = Environment.OSVersion.VersionString,
        };
        // OpcEnumPath() gives null when the file is absent, and the initializer stores that as "",
        // which this line turns into the presence flag.
        status.OpcEnumPresent = status.OpcEnumPath.Length > 0;

        // The registry keys below only exist on Windows.
        if (!status.IsWindows)
            return status;

        // Counts how many registry views hold a non-empty LocalServer32 default value.
        int keysPresent = 0;
        foreach (RegistryView view in RegViews)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? localServer = baseKey.OpenSubKey(
                        @"SOFTWARE\Classes\CLSID\" + status.Clsid + @"\LocalServer32");
                // Reading the value named "" returns the key's default value, and only a non-empty
                // string counts as registered.
                if (localServer?.GetValue("") is string target && target.Length > 0)
                {
                    keysPresent++;
                    // The first view that has a value wins, and surrounding quotes are trimmed, so
                    // "\"C:\\a.exe\"" becomes C:\a.exe.
                    if (status.RegisteredExePath.Length == 0)
                        status.RegisteredExePath = target.Trim('"');
                }
            }
            catch { }
        }
        status.Registered = keysPresent > 0;
        // For example, a server registered only in the 32-bit view gives Registered true and
        // RegisteredBothViews false.
        status.RegisteredBothViews = keysPresent == RegViews.Length;

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? appId = baseKey.OpenSubKey(@"SOFTWARE\Classes\AppID\" + status.Clsid);
            if (appId != null)
            {
                // The mere presence of a LocalService value, of any type, is taken as service
                // mode.
                status.ServiceMode = appId.GetValue("LocalService") != null;

                // Only a non-empty byte array counts, and a value of any other type leaves
                // PermissionsSet false.
                if (appId.GetValue("LaunchPermission") is byte[] binarySd && binarySd.Length > 0)
                {
                    status.PermissionsSet = true;
                    status.PermissionsScope = DescribeScope(binarySd);
                }

                // An absent or non-numeric value becomes 0.
                status.AppIdAuthLevel = ToInt(appId.GetValue("AuthenticationLevel"));
            }
        }
        catch { }

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? ole = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Ole");
            if (ole != null)
                status.MachineAuthLevel = ToInt(ole.GetValue("LegacyAuthenticationLevel"));
        }
        catch { }

        try
        {
            // Constructing the controller does not touch the service. Reading Status throws when
            // no such service exists, so reaching the next lines means it is installed.
            using var sc = new ServiceController("BrirevanIndustry");
            status.ServiceState = sc.Status.ToString();
            status.ServiceInstalled = true;
        }
        catch
        {
            status.ServiceInstalled = false;
        }

        return status;
    }

    /// <summary>
    /// Returns 0 for null, for values that do not convert, and on overflow. A registry DWORD
    /// arrives as an int, and a numeric string such as "5" also converts.
    /// </summary>
    private static int ToInt(object? v)
    {
        if (v == null)
            return 0;
        try
        {
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private static string DescribeScope(byte[] binarySd)
    {
        try
        {
            // Parses a self-relative descriptor starting at offset 0, and a malformed blob falls
            // through to the catch and returns "".
            var raw = new RawSecurityDescriptor(binarySd, 0);
            // A missing DACL gives "", the same result as a parse failure.
            if (raw.DiscretionaryAcl == null)
                return "";

            foreach (GenericAce ace in raw.DiscretionaryAcl)
            {
                // Only CommonAce entries are examined, so object and compound ACEs are skipped.
                if (ace is not CommonAce common)
                    continue;

                // For example, mask 0x1F gives 0x1F & 0x14 = 0x14, which is remote, while mask
                // 0x0B gives 0, so the loop continues.
                if ((common.AccessMask & (ComRightsActivateRemote | ComRightsExecuteRemote)) != 0)
                    return AccessScopeRemote;
            }

            // An empty DACL, or one in which no ACE has either remote bit, counts as local.
            return AccessScopeLocal;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Braced upper-case form, matching how the registry key paths are built in GetStatus.
    /// </summary>
    private static string ClsidString() =>
        "{" + ServerRegistration.ServerClsid.ToString().ToUpperInvariant() + "}";

    /// <summary>
    /// File location of the running assembly, which is also the base directory that ScriptPath
    /// uses.
    /// </summary>
    private static string ExePath() =>
        Assembly.GetExecutingAssembly().Location;

    /// <summary>
    /// Looks only in the system directory and returns null when the file is absent.
    /// </summary>
    private static string? OpcEnumPath()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpcEnum.exe");
        return File.Exists(path) ? path : null;
    }
}
