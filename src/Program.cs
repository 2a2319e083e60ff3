using System.Runtime.InteropServices;
using System.ServiceProcess;
using DormeLor.Platform;

namespace DormeLor;

/// <summary>
/// Program start: under the Windows service manager the service runs Service1; otherwise (Linux,
/// or a Windows console) the same start sequence runs until Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new Service1());
            return 0;
        }

        var host = new ServerHost();
        try
        {
            host.Start("BrirevanIndustry");
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("Start selhal", ex);
            ConsoleLogger.Info("Log: " + AppPaths.ServiceLog);
            if (!PlatformInfo.IsAdmin()) ConsoleLogger.Warn("Bez oprávnění správce: " + PlatformInfo.AdminHint + " (" + PlatformInfo.ExeName + ").");
            PlatformInfo.WaitKey();
            return 1;
        }
        ConsoleLogger.Ok("Server běží. REST API: " + host.ApiServer.ListeningSummary + " | data: " + AppPaths.DataDir);

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();

        ConsoleLogger.Info("Zastavuji...");
        host.Stop();
        return 0;
    }
}
