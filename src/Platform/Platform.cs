using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DormeLor.Platform;

/// <summary>
/// Umístění dat aplikace. Do složky aplikace se často nedá zapisovat
/// (Program Files, služba), proto se data ukládají jinam,
/// zvlášť pro Windows a pro Linux.
/// </summary>
public static class AppPaths
{
    private static string _dataDir;

    /// <summary>
    /// Složka pro konfiguraci, logy a hlášení. Bere se z proměnné INDUSTRY_DATA_DIR,
    /// jinak se použije výchozí umístění podle OS. Při prvním přístupu se vytvoří.
    /// </summary>
    public static string DataDir
    {
        get
        {
            // Once set, the folder never changes for the life of the process.
            if (_dataDir != null) return _dataDir;
            // A blank or whitespace-only value counts as unset.
            string dir = Environment.GetEnvironmentVariable("INDUSTRY_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DormeLor")
                    : "/var/lib/brirevan-industry";
            // A failure to create the folder is ignored and the path is still cached, so errors
            // show up at the first write.
            try { Directory.CreateDirectory(dir); } catch { }
            return _dataDir = dir;
        }
    }

    public static string ConfigDb => Path.Combine(DataDir, "config.db");
    public static string ServiceLog => Path.Combine(DataDir, "service.log");
    public static string AppDir => AppContext.BaseDirectory;
}

/// <summary>
/// Informace o tom, kde aplikace běží a jestli má práva (bez oprávnění se nedá zapisovat do /var nebo registru).
/// </summary>
public static class PlatformInfo
{
    [DllImport("libc")] private static extern uint geteuid();

    public static bool IsAdmin()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // An effective user id of 0 means root.
            return geteuid() == 0;
        }
        catch { return false; }
    }

    /// <summary>Jak to uživateli sdělit – pod Linuxem je nejčastější zapomenuté sudo.</summary>
    public static string AdminHint => OperatingSystem.IsWindows() ? "spusťte příkazový řádek „jako správce“" : "spusťte přes sudo";
    public static string ExeName => OperatingSystem.IsWindows() ? "DormeLor.exe" : "sudo ./DormeLor";

    public static bool HasInteractiveConsole
    {
        get
        {
            // Redirected input, a non-interactive session, or a failing console all count as no
            // console, so WaitKey never blocks a service.
            try { return Environment.UserInteractive && !Console.IsInputRedirected; }
            catch { return false; }
        }
    }

    public static void WaitKey(string prompt = "Press any key...")
    {
        if (!HasInteractiveConsole) return;
        Console.WriteLine(prompt);
        // ReadKey can still throw without a real console; the prompt is then simply skipped.
        try { Console.ReadKey(true); } catch { }
    }

    /// <summary>Popis OS a architektury, na kterých aplikace běží.</summary>
    public static string OsDescription
        => System.Runtime.InteropServices.RuntimeInformation.OSDescription + " (" +
           System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() + ")";
}

/// <summary>
/// Čerpání zpráv oken pod Windows přes <c>user32.dll</c>, bez Windows.Forms.
/// </summary>
internal static class WinMessagePump
{
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG lpMsg);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        /// <summary>
        /// Fields must stay in native MSG order, because the layout is sequential.
        /// </summary>
        public nint hwnd; public uint message; public nint wParam; public nint lParam; public uint time;
        public int ptX; public int ptY; public uint lPrivate;
    }

    private const uint PM_REMOVE = 1;

    /// <summary>Vyčerpá čekající zprávy oken tohoto vlákna. Mimo Windows nedělá nic.</summary>
    public static void DoEvents()
    {
        if (!OperatingSystem.IsWindows()) return;
        // hWnd zero takes messages for every window of this thread. PM_REMOVE dequeues each one,
        // so the loop ends when the queue is empty and never waits.
        while (PeekMessage(out MSG m, nint.Zero, 0, 0, PM_REMOVE)) { TranslateMessage(ref m); DispatchMessage(ref m); }
    }
}
