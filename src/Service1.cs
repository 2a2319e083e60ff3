using S7.Net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using DormeLor.Drivers;
using DormeLor.Platform;

namespace DormeLor
{
    public class Service1 : ServiceBase
    {
        private readonly ServerHost _host = new ServerHost();

        public Service1()
        {
            InitializeComponent();
            this.ServiceName = "BrirevanIndustry";
        }

        protected override void OnStart(string[] args)
        {
            _host.EventLog = EventLog;
            _host.Start(this.ServiceName);
        }

        protected override void OnStop() => _host.Stop();

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "BrirevanIndustry";
        }

        #endregion

        private System.ComponentModel.IContainer components;
    }

    /// <summary>
    /// The start sequence, shared by the Windows service (Service1) and Main on Linux or in a console.
    /// </summary>
    public class ServerHost
    {
        private MyOpcDaServer _server;
        private DriverManager _driverManager;
        private Api.RestApiServer _apiServer;
        private Config.ConfigDatabase _database;
        private Thread _staThread;
        private Exception _startException;
        private readonly ManualResetEventSlim _startedEvent = new ManualResetEventSlim(false);
        private System.Threading.Timer _statusTimer;
        private volatile bool _running;
        private volatile bool _shouldStop;
        private EventWaitHandle _instanceEvent;
        private const string GlobalEventName = "Global\\DormeLor_SingleInstance";

        // Sdílený logovací soubor - diagnostika i v režimu služby (session 0)
        private static readonly string LogPath = DormeLor.Platform.AppPaths.ServiceLog;
        private static readonly object _logLock = new object();

        // Limit velikosti logu – po překročení se přejmenuje do .bak (jednoúrovňová rotace)
        private const long MaxLogBytes = 5L * 1024 * 1024;

        /// <summary>
        /// Every failure, including a full disk or a locked file, is swallowed, so logging can
        /// never break start or stop. The lock serialises writers in this process only.
        /// </summary>
        internal static void FileLog(string level, string msg)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                lock (_logLock)
                {
                    // Rotace: přetečení přes limit -> .bak, nový log začíná od nuly
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                    {
                        // Rotation is single-level: once the log exceeds 5 MiB (5,242,880 bytes)
                        // before a write, it replaces any older .bak. Disk use stays near 10 MiB
                        // plus one line.
                        var bak = LogPath + ".bak";
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(LogPath, bak);
                    }
                    var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {msg}{Environment.NewLine}";
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
            }
            catch { }
        }

        internal EventLog EventLog;   // the service's event log; none outside the service manager
        public Api.RestApiServer ApiServer => _apiServer;
        public MyOpcDaServer OpcDaServer => _server;

        public void Start(string serviceName)
        {
            // --- LOG: začátek spuštění služby ---
            FileLog("INFO", "=== SERVICE START ===");
            FileLog("INFO", "========================================");
            FileLog("INFO", $"Log soubor:        {LogPath}");
            FileLog("INFO", $"Pracovní adresář:  {Directory.GetCurrentDirectory()}");
            FileLog("INFO", $"EXE:               {System.Reflection.Assembly.GetExecutingAssembly().Location}");
            FileLog("INFO", $"Účet:              {Environment.UserDomainName}\\{Environment.UserName}");
            FileLog("INFO", $"OS:                {Environment.OSVersion}");
            FileLog("INFO", $"CLR:               {Environment.Version}");
            FileLog("INFO", $"CLSID:             {ServerRegistration.ServerClsid}");
            FileLog("INFO", $"ProgID:            {"Brirevan.Industry.DA.1"}");
            // --- Named Event: jedna instance na celém systému ---
            FileLog("INFO", "Kontroluji single-instance pomocí Named Event...");
            bool createdNew;
            try
            {
                // The Global\ prefix puts the event in the namespace shared by all sessions, so a
                // copy running in session 0 and one in a user session see the same object. Manual
                // reset keeps it signalled until ReleaseInstanceLock resets it.
                // Named events exist only on Windows; elsewhere the program runs without the lock.
                if (!OperatingSystem.IsWindows()) { createdNew = true; _instanceEvent = new EventWaitHandle(false, EventResetMode.ManualReset); }
                else
                _instanceEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GlobalEventName, out createdNew);
            }
            catch (Exception ex)
            {
                FileLog("ERROR", "Nelze vytvořit Named Event: " + ex.Message);
                throw new InvalidOperationException("Nelze vytvořit Named Event: " + ex.Message);
            }

            if (!createdNew)
            {
                // Event už existuje - zkontrolujeme, jestli je signalizovaný (jiná instance běží)
                if (_instanceEvent.WaitOne(0))
                {
                    FileLog("ERROR", "Jiná instance již běží (Event je signalizovaný)!");
                    _instanceEvent.Dispose();
                    _instanceEvent = null;
                    throw new InvalidOperationException("Jiná instance serveru již běží.");
                }
                // Event existuje ale není signalizovaný - minulá instance zhavarovala
                // Převezmeme kontrolu (ignoreme starý event)
                FileLog("INFO", "Event existuje, ale není signalizovaný (minulá instance havarovala) - přebírám kontrolu.");
            }

            // Nastavíme Event jako signalizovaný = instance běží
            _instanceEvent.Set();
            FileLog("INFO", "Named Event nastaven - žádná jiná instance neběží.");

            // DCOM do režimu služby: identifikační údaje + AppID\LocalService.
            try
            {
                // A registration failure is only logged; start continues without the service-mode
                // DCOM setup.
                ServerRegistration.EnsureRegistered();
                // The service name is written as AppID\LocalService, so it must match the name the
                // service is installed under.
                ServerRegistration.EnableServiceMode(serviceName);
                FileLog("INFO", "DCOM přepnut do režimu SLUŽBA (AppID\\LocalService=" + serviceName + ").");
            }
            catch (Exception regEx)
            {
                FileLog("ERROR", "DCOM registrace (služba) selhala: " + regEx.Message);
            }

            // _shouldStop is cleared before the STA thread starts, or its pump loop would exit at
            // once.
            _running = true;
            _shouldStop = false;

            // --- DULEŽITÉ: Inicializace musí proběhnout na PRAVÉM STA thread ---
            // Service běží na MTA thread, ale OPC DA server potřebuje STA threading model
            _staThread = new Thread(StaThreadMain)
            {
                IsBackground = true,
                Name = "OpcStaThread"
            };
            // The apartment state can only be set before Start. The COM server is created on this
            // thread, not on the service thread.
            _staThread.TrySetApartmentState(ApartmentState.STA);   // STA exists only on Windows
            _staThread.Start();

            // Počkáme až se STA thread inicializuje (max 10s)
            FileLog("INFO", "STA vlákno spuštěno, čekám na inicializaci (max 10s)...");
            // On timeout the STA thread keeps running its initialisation. Setting _shouldStop only
            // makes its pump loop exit if it ever reaches it; drivers or the API started late are
            // not stopped here.
            if (!_startedEvent.Wait(TimeSpan.FromSeconds(10)))
            {
                var msg = "Timeout při startu OPC DA serveru (10s).";
                FileLog("ERROR", msg);
                try { EventLog.WriteEntry(msg, EventLogEntryType.Error); } catch { }
                _running = false;
                _shouldStop = true;
                ReleaseInstanceLock();
                throw new System.TimeoutException(msg);
            }

            if (_startException != null)
            {
                FileLog("ERROR", "Výjimka při startu: " + _startException.ToString());
                try { EventLog.WriteEntry("Chyba: " + _startException.Message, EventLogEntryType.Error); } catch { }
                _running = false;
                _shouldStop = true;
                ReleaseInstanceLock();
                throw _startException; // Propagujeme chybu do OnStart
            }

            // The first status line is written 60 s after start, then every 60 s.
            _statusTimer = new System.Threading.Timer(OnStatusTick, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
            FileLog("INFO", "=== OPC DA Server úspěšně spuštěn – STATUS LOG každých 60s ===");
            try { EventLog.WriteEntry("Brirevan INDUSTRY spuštěn. REST API: " + (_apiServer != null ? _apiServer.ListeningSummary : "-"), EventLogEntryType.Information); } catch { }
        }

        private void OnStatusTick(object state)
        {
            // A tick already queued when OnStop clears _running writes nothing.
            if (!_running) return;
            try
            {
                // -1 means the server object was never created.
                var tagCount = _server != null ? _server.AddressSpace.GetAllTags().Count : -1;
                var staAlive = _staThread != null && _staThread.IsAlive;
                // GetTotalMemory(false) counts only the managed heap, without forcing a
                // collection. It is shown in KB.
                FileLog("STATUS", $"RUNNING | STA vlákno={(staAlive ? "ALIVE" : "DEAD")} | tagy={tagCount} | RAM={GC.GetTotalMemory(false) / 1024:N0} KB");
            }
            catch (Exception ex) { FileLog("STATUS", "Chyba při status logu: " + ex.Message); }
        }

        private void StaThreadMain()
        {
            FileLog("INFO", $"STA vlákno start: ApartmentState={Thread.CurrentThread.GetApartmentState()}, ThreadId={Thread.CurrentThread.ManagedThreadId}");
            try
            {
                // The callback is set before the server is created, so messages from the COM layer
                // during construction already reach the file log.
                ComServer.LogCallback = msg => FileLog("INFO", msg);

                FileLog("INFO", "Vytvářím MyOpcDaServer...");
                _server = new MyOpcDaServer();

                FileLog("INFO", "Otevírám databázi config.db...");
                string dbPath = DormeLor.Platform.AppPaths.ConfigDb;
                _database = new DormeLor.Config.ConfigDatabase(dbPath);
                _database.Open();
                FileLog("INFO", "Databáze otevřena: " + dbPath);

                var license = Config.Licensing.LicenseService.Current;
                FileLog("INFO", "Licence: " + license.ShortStatus + " | Machine ID: " + Config.Licensing.MachineFingerprint.Current);
                foreach (var msgLine in license.Messages)
                    FileLog("WARN", "Licence: " + msgLine);

                // Klasické OPC DA je 32-bit záležitost (COM/registry/COM+) – v x64 procesu se nikdy nespouští.
                if (!Environment.Is64BitProcess && _database.IsDriverActive("OpcDaWrapper") && license.IsFeatureAllowed("OPCDA"))
                {
                    FileLog("INFO", "Volám server.Start() – registrace COM Class Factory...");
                    // COM is registered only when all three hold: a 32-bit process, OpcDaWrapper
                    // active in the database, and the OPCDA feature licensed. The server object
                    // and its address space are created either way, so the drivers and REST API
                    // always have them.
                    _server.Start(); // Registrace COM Class Factory (Brirevan.Industry.DA.1)
                    FileLog("INFO", "server.Start() OK");
                }
                else
                {
                    FileLog("INFO", Environment.Is64BitProcess
                        ? "OPC DA wrapper přeskočen (64-bit build – klasické OPC DA vyžaduje 32-bit)."
                        : "OPC DA wrapper vypnutý (Drivers.active=0) – COM se neregistruje.");
                }

                FileLog("INFO", "Spouštím DriverManager...");
                _driverManager = new DriverManager(_server.AddressSpace, _server);
                _driverManager.SetDatabase(_database);
                // Efektivní drivery v licencovaném pořadí.
                _driverManager.StartWithConfigs(_database.LoadLicensedDrivers());
                FileLog("INFO", "DriverManager spuštěn");

                // Globální health-data pro stav připojení a čítač chyb
                _server.AddressSpace.SetConnectionStatusProvider(() => _driverManager.GetConnectionRuntimeStatuses());
                // Both providers are lambdas, so they read the driver manager at the moment of
                // each query and not at registration time.
                _server.AddressSpace.SetErrorCountProvider(() => _driverManager.GetTotalErrorCount());

                FileLog("INFO", "Spouštím REST API...");
                _apiServer = new DormeLor.Api.RestApiServer(_server.AddressSpace, _database, _driverManager);
                _apiServer.Start();
                FileLog("INFO", "REST API spuštěno: " + _apiServer.ListeningSummary);

                var update = Config.Update.UpdateService.Current;
                update.Start();
                FileLog("INFO", "Aktualizace: režim " + update.Mode + ", " + update.ManifestUrl);

                // This is set only after the drivers, REST API and update service have all
                // started, so their combined start time counts against the 10 s limit in OnStart.
                _startedEvent.Set();
                FileLog("INFO", "Inicializace dokončena, spouštím STA message pump...");

                // --- STA Message Pump: udržuje COM proxy objekty v toku zpráv ---
                while (!_shouldStop)
                {
                    // The 10 ms sleep bounds how often _shouldStop is polled. After OnStop sets
                    // it, the loop exits within about one DoEvents call plus 10 ms.
                    WinMessagePump.DoEvents();
                    Thread.Sleep(10);
                }

                FileLog("INFO", "STA message pump ukončena.");
            }
            catch (Exception ex)
            {
                FileLog("ERROR", "VÝJIMKA v StaThreadMain: " + ex.ToString());
                // The exception must be stored before the event is set, because OnStart reads
                // _startException as soon as its wait returns. A failure after the pump has
                // started is only logged, since OnStart has already returned.
                _startException = ex;
                _startedEvent.Set(); // Uvolníme čekající OnStart thread
            }
        }

        public void Stop()
        {
            FileLog("INFO", "=== SERVICE STOP zahájen ===");
            FileLog("INFO", "========================================");
            // The flags are cleared first, so the status tick stops logging and the pump starts
            // winding down while the remaining parts are stopped.
            _running = false;
            _shouldStop = true;
            try
            {
                if (_statusTimer != null) { _statusTimer.Dispose(); _statusTimer = null; FileLog("INFO", "Status timer zastaven."); }

                Config.Update.UpdateService.Current.Stop();

                if (_apiServer != null)
                {
                    _apiServer.Stop();
                    FileLog("INFO", "RestApiServerExtended zastaven.");
                }

                if (_driverManager != null)
                {
                    _driverManager.Stop();
                    FileLog("INFO", "DriverManager zastaven.");
                }

                if (_database != null)
                {
                    _database.Dispose();
                    _database = null;
                    FileLog("INFO", "Databáze zavřena.");
                }

                // Signalizujeme STA thread aby skončil
                if (_staThread != null && _staThread.IsAlive)
                {
                    FileLog("INFO", "Čekám na ukončení STA message pump (max 10s)...");
                    // The thread is a background thread, so if it does not end within 10 s it does
                    // not keep the process alive.
                    if (!_staThread.Join(TimeSpan.FromSeconds(10)))
                    {
                        FileLog("WARN", "STA vlákno se neukončilo do 10s – ukončí se s procesem služby.");
                        // NEVOLAT _staThread.Abort() – na .NET 10 hází PlatformNotSupportedException
                        // a ubíjí proces služby uprostřed I/O (TCP). Vlákno je background,
                        // takže se s hostitelským procesem ukončí samo.
                    }
                    else
                    {
                        FileLog("INFO", "STA vlákno se ukončilo čistě.");
                    }
                }

                if (_server != null)
                {
                    _server.Stop();
                    FileLog("INFO", "MyOpcDaServer zastaven.");
                }

                // The lock is released last, so a new instance cannot pass the check while this
                // one is still tearing down.
                ReleaseInstanceLock();

                FileLog("INFO", "=== SERVICE STOP dokončen ===");
                try { EventLog.WriteEntry("OPC DA Server zastaven.", EventLogEntryType.Information); } catch { }
            }
            catch (Exception ex)
            {
                // An exception from any step above skips all remaining steps.
                FileLog("ERROR", "Chyba při OnStop: " + ex.ToString());
                try { EventLog.WriteEntry("Chyba při zastavení: " + ex.Message, EventLogEntryType.Error); } catch { }
            }
        }

        // Uvolní Named Event (single-instance lock)
        private void ReleaseInstanceLock()
        {
            // This can run from both start failure paths and from OnStop. Nulling the field makes
            // a second call do nothing.
            if (_instanceEvent != null)
            {
                try
                {
                    // Reset comes before Dispose because the named event can outlive this handle
                    // while other processes hold it open. A later starter must find it
                    // non-signalled to proceed.
                    _instanceEvent.Reset(); // Signalizace = 0, ostatní instance mohou startovat
                    _instanceEvent.Dispose();
                    _instanceEvent = null;
                    FileLog("INFO", "Named Event uvolněn.");
                }
                catch (Exception ex)
                {
                    FileLog("WARN", "Chyba při uvolnění Named Event: " + ex.Message);
                }
            }
        }
    }
}
