/*
 * Decides at run time whether the product runs Licensed, in Trial or in Demo mode, and reports
 * that state. LicenseService is a lazily created singleton: its constructor loads the trial
 * record, evaluates once and starts a fifteen-minute timer that advances the record's last-seen
 * time and evaluates again. Evaluate verifies the licence file, runs Check on it (product, machine
 * code, expiry with grace, maintenance date), picks a mode, publishes the result under _lock, and
 * raises Changed when the mode or licence id moves. Install and Remove rewrite the licence file
 * and then re-evaluate. MachineFingerprint derives a four-part hashed machine code from OS and
 * firmware identifiers, and Check compares licences against it.
 */
namespace DormeLor.Config.Licensing;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class LicenseService
{
    /// <summary>
    /// Evaluate sets the trial end to the trial record's StartUtc plus this many days.
    /// </summary>
    public const int TrialDays = 30;
    /// <summary>
    /// TagLimit returns this while in Trial mode.
    /// </summary>
    public const int TrialTagLimit = 0;
    public const int DemoTagLimit = 50;
    /// <summary>
    /// A dated licence still loads, with a warning, for this many days after its expiry day has
    /// passed.
    /// </summary>
    public const int GraceDays = 14;
    /// <summary>
    /// ReadPolicy looks up this application setting.
    /// </summary>
    public const string PolicyConfigKey = "Licensing.TrialPolicy";

    /// <summary>
    /// Both Install and Evaluate pass this key to VerifyAndParse.
    /// </summary>
    public const string PublicKey = "IUupDOiV23S9HjE+BzdUN2Z03KUnHctf6muJy5UukozqibmvfNbD+802qVEUXdra+RALuzOL7weEVcLaw+3KVw==";
    private static LicenseService _current;

    /// <summary>
    /// Uses double-checked locking on InitLock, so the constructor, with its first evaluation and
    /// timer, runs once per process.
    /// </summary>
    public static LicenseService Current
    {
        get
        {
            if (_current == null)
            {
                lock (InitLock)
                {
                    if (_current == null) _current = new LicenseService(DefaultDataDir, ReadPolicy());
                }
            }
            return _current;
        }
    }

    public static string DefaultDataDir => DormeLor.Platform.AppPaths.DataDir;

    /// <summary>
    /// Configuration errors are swallowed. The trimmed, lower-cased values "demo", "demoonly" and
    /// "runtime" select DemoOnly. Anything else, including a missing setting, yields Days.
    /// </summary>
    private static TrialPolicy ReadPolicy()
    {
        string raw = null;
        try
        {
            raw = System.Configuration.ConfigurationManager.AppSettings[PolicyConfigKey];
        }
        catch
        {
        }
        string v = (raw ?? "").Trim().ToLowerInvariant();
        if (v == "demo" || v == "demoonly" || v == "runtime") return TrialPolicy.DemoOnly;
        return TrialPolicy.Days;
    }

    private readonly string _licPath;
    private readonly TrialStore _trial;
    private readonly Timer _timer;
    /// <summary>
    /// Stays false until the first Evaluate finishes. While false, Changed is not raised and the
    /// first Demo deadline counts from process start.
    /// </summary>
    private bool _evaluated;

    public TrialPolicy Policy { get; private set; }
    public LicenseMode Mode { get; private set; }
    public LicenseData License { get; private set; }
    public DateTime TrialEndsUtc { get; private set; }
    /// <summary>
    /// Has a value only while in Demo mode. Re-evaluations keep an existing value, so the deadline
    /// does not slide forward on each timer tick.
    /// </summary>
    public DateTime? DemoDeadlineUtc { get; private set; }

    /// <summary>
    /// Raised after a re-evaluation changes the mode or the licence id. Exceptions from handlers
    /// are swallowed.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Each Evaluate replaces this with a new list.
    /// </summary>
    public List<string> Messages { get; private set; } = new List<string>();

    private readonly object _lock = new object();
    /// <summary>
    /// The first Demo deadline is counted from this moment, not from the moment of the first
    /// evaluation.
    /// </summary>
    private readonly DateTime _processStartUtc = DateTime.UtcNow;

    /// <summary>
    /// Policy is set before Evaluate because Evaluate reads it, and the trial record is loaded
    /// first so StartUtc, LastSeenUtc and Tampered are ready. The timer first fires fifteen minutes
    /// after construction.
    /// </summary>
    private LicenseService(string dataDir, TrialPolicy policy)
    {
        Policy = policy;
        _licPath = Path.Combine(dataDir, "license.lic");
        _trial = new TrialStore(dataDir);
        _trial.Load(DateTime.UtcNow);
        Evaluate(true);
        _timer = new Timer((_) => Tick(), null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
    }

    public bool IsFeatureAllowed(string feature)
    {
        lock (_lock) return IsFeatureAllowedNoLock(feature);
    }

    /// <summary>
    /// The caller must hold _lock. A null or empty feature is always allowed, Trial and Demo allow
    /// every feature, and only Licensed mode limits features to those the licence lists.
    /// </summary>
    private bool IsFeatureAllowedNoLock(string feature)
    {
        if (string.IsNullOrEmpty(feature)) return true;
        if (Mode != LicenseMode.Licensed) return true;
        return License != null && License.HasFeature(feature);
    }

    /// <summary>
    /// Trial returns TrialTagLimit and Demo returns DemoTagLimit. Licensed returns the licence's
    /// limit clamped at zero, so a limit of -5 yields 0.
    /// </summary>
    public int TagLimit
    {
        get
        {
            lock (_lock)
            {
                switch (Mode)
                {
                    case LicenseMode.Trial:
                        return TrialTagLimit;
                    case LicenseMode.Licensed:
                        return License != null ? Math.Max(0, License.TagLimit) : DemoTagLimit;
                }
                return DemoTagLimit;
            }
        }
    }

    /// <summary>
    /// True only in Demo mode, once the current time reaches the deadline.
    /// </summary>
    public bool IsRuntimeExpired
    {
        get
        {
            lock (_lock) return Mode == LicenseMode.Demo && DemoDeadlineUtc.HasValue && DateTime.UtcNow >= DemoDeadlineUtc.Value;
        }
    }

    /// <summary>
    /// Partial days round up: 2.1 days left gives 3, and any time past the end gives 0. The value
    /// is computed in every mode.
    /// </summary>
    public int TrialDaysLeft
    {
        get
        {
            double days = (TrialEndsUtc - DateTime.UtcNow).TotalDays;
            return days <= 0 ? 0 : (int)Math.Ceiling(days);
        }
    }

    /// <summary>
    /// Returns 0 unless in Demo mode with a deadline. Otherwise remaining minutes round up and
    /// clamp at zero, so 90.2 minutes left gives 91.
    /// </summary>
    public int DemoMinutesLeft
    {
        get { lock (_lock) { if (Mode != LicenseMode.Demo || !DemoDeadlineUtc.HasValue) return 0; double remaining = 0; TimeSpan r = DemoDeadlineUtc.Value - DateTime.UtcNow; return (int)Math.Max(remaining, Math.Ceiling(r.TotalMinutes)); } }
    }

    /// <summary>
    /// The Licensed branch reads License.TagLimit and relies on Evaluate choosing Licensed only
    /// when it has a non-null licence. A licence limit of 0 is shown as unlimited.
    /// </summary>
    public string ShortStatus
    {
        get
        {
            lock (_lock)
            {
                switch (Mode)
                {
                    case LicenseMode.Trial:
                        return $"Trial – zbývá {TrialDaysLeft} dní";
                    case LicenseMode.Licensed:
                        return License.TagLimit > 0 ? $"Licence ({License.TagLimit} tagů)" : "Licence (neomezeně tagů)";
                }
                return IsRuntimeExpired ? "Demo – čas běhu vypršel, restartujte službu" : $"Demo – zbývá {DemoMinutesLeft} min (max {DemoTagLimit} tagů)";
            }
        }
    }

    /// <summary>
    /// Verifies the signature and parses the text, then checks it with install rules. If it passes,
    /// any existing file is backed up, the trimmed text is written as ASCII and the service
    /// re-evaluates. Each failure returns false with a message instead of throwing.
    /// </summary>
    public bool Install(string licenseText, out string message)
    {
        LicenseData lic;
        try
        {
            lic = LicenseData.VerifyAndParse(licenseText, PublicKey);
        }
        catch (Exception e)
        {
            message = e.Message;
            return false;
        }

        var problems = new List<string>();
        // With forInstall true, a licence already past its expiry day is rejected outright instead
        // of getting the grace period.
        if (!Check(lic, DateTime.UtcNow, problems, true))
        {
            message = string.Join(" ", problems);
            return false;
        }
        try
        {
            // Overwrites any earlier .bak copy, so only the previous licence file is kept.
            if (File.Exists(_licPath)) File.Copy(_licPath, _licPath + ".bak", true);
            File.WriteAllText(_licPath, licenseText.Trim() + Environment.NewLine, Encoding.ASCII);
        }
        catch (Exception e)
        {
            message = "Licenci nelze uložit: " + e.Message;
            return false;
        }

        Evaluate(true);
        message = $"Licence {lic.LicenseId} pro „{lic.Customer}“ nainstalována. Změny funkcí a počtu tagů se projeví po restartu služby.";
        return true;
    }

    /// <summary>
    /// Keeps a .removed copy before deleting the file and ignores file errors. The re-evaluation
    /// always runs, so the mode falls back to Trial or Demo.
    /// </summary>
    public void Remove()
    {
        try
        {
            if (File.Exists(_licPath)) { File.Copy(_licPath, _licPath + ".removed", true); File.Delete(_licPath); }
        }
        catch
        {
        }
        Evaluate(true);
    }

    /// <summary>
    /// Produces a plain-text block holding the product, version, host name, UTC creation time, the
    /// current licence id if any, and the same machine code that Check compares with a licence's
    /// machine field.
    /// </summary>
    public string BuildActivationRequest()
    {
        var sb = new StringBuilder();
        sb.AppendLine("-----BEGIN INDUSTRY ACTIVATION REQUEST-----");
        sb.AppendLine("product=INDUSTRY");
        sb.AppendLine("version=" + Branding.Version);
        sb.AppendLine("machine=" + MachineFingerprint.Current);
        sb.AppendLine("hostname=" + Environment.MachineName);
        lock (_lock) { if (License != null) sb.AppendLine("license=" + License.LicenseId); }
        sb.AppendLine("created=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
        sb.AppendLine("-----END INDUSTRY ACTIVATION REQUEST-----");
        return sb.ToString();
    }

    /// <summary>
    /// Runs on a timer thread. Advancing LastSeenUtc gives clock-back detection a recent reference,
    /// and the catch keeps any exception from escaping the timer callback.
    /// </summary>
    private void Tick()
    {
        try
        {
            _trial.Touch(DateTime.UtcNow);
            Evaluate(false);
        }
        catch
        {
        }
    }

    public static readonly TimeSpan DemoRuntime = TimeSpan.FromHours(2);
    /// <summary>
    /// The clock may sit up to two hours behind the last-seen time before Evaluate treats it as set
    /// back.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);
    private static readonly object InitLock = new object();

    /// <summary>
    /// Does the file and verification work outside the lock, then publishes mode, licence,
    /// deadlines and messages together under _lock so readers never see a half-updated state.
    /// </summary>
    private void Evaluate(bool log)
    {
        var now = DateTime.UtcNow;
        var problems = new List<string>();
        LicenseData lic = null;
        // With LastSeenUtc at 12:00, a current time of 9:59 counts as clock-back, while 10:00 does
        // not.
        bool clockBack = now < _trial.LastSeenUtc - ClockTolerance;
        if (clockBack) problems.Add("Systémový čas je posunutý zpět oproti poslednímu běhu – opravte čas.");

        if (File.Exists(_licPath))
        {
            try
            {
                var parsed = LicenseData.VerifyAndParse(File.ReadAllText(_licPath), PublicKey);
                if (Check(parsed, now, problems, false))
                {
                    // When the clock is set back, only licences without an expiry date are still
                    // accepted.
                    if (clockBack && parsed.Expires.HasValue)
                    {
                        problems.Add("Časově omezenou licenci nelze ověřit při posunutém čase.");
                    }
                    else
                    {
                        lic = parsed;
                    }
                }
            }
            catch (Exception e)
            {
                problems.Add("Licenční soubor je neplatný: " + e.Message);
            }
        }

        // The trial end is computed in every mode, so TrialEndsUtc is always set.
        DateTime trialEnd = _trial.StartUtc.AddDays(TrialDays);
        LicenseMode mode;
        if (lic != null)
        {
            mode = LicenseMode.Licensed;
        }
        else if (Policy == TrialPolicy.Days && !_trial.Tampered && !clockBack && now < trialEnd)
        {
            mode = LicenseMode.Trial;
        }
        else
        {
            mode = LicenseMode.Demo;
            // Reasons why the trial is unavailable are added only under the Days policy; DemoOnly
            // goes straight to Demo.
            if (Policy == TrialPolicy.Days)
            {
                if (_trial.Tampered) problems.Add("Záznam zkušební doby byl změněn.");
                else if (now >= trialEnd) problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Zkušební doba skončila {0:yyyy-MM-dd}.", trialEnd));
            }
            problems.Add($"Demo režim: všechny funkce, max. {DemoTagLimit} tagů, každý běh max. {DemoRuntime.TotalHours} h (restart služby = další běh). Licence: https://brirevan.example/licence");
        }

        bool changed;
        lock (_lock)
        {
            string oldId = License != null ? License.LicenseId : null;
            string newId = lic != null ? lic.LicenseId : null;
            // Always false on the first evaluation, so construction never raises Changed.
            changed = _evaluated && (mode != Mode || oldId != newId);
            // The first evaluation sets the deadline to process start plus two hours. Entering
            // Demo later, for example after Remove, sets it to now plus two hours. Staying in Demo
            // keeps the existing deadline, and leaving Demo clears it, so a later return starts a
            // fresh two hours.
            if (mode == LicenseMode.Demo)
            {
                if (!DemoDeadlineUtc.HasValue)
                    DemoDeadlineUtc = _evaluated ? now + DemoRuntime : _processStartUtc + DemoRuntime;
            }
            else
            {
                DemoDeadlineUtc = null;
            }
            Mode = mode;
            License = lic;
            TrialEndsUtc = trialEnd;
            Messages = problems;
            _evaluated = true;
        }

        // Construction, Install and Remove always log. Timer runs log only when the mode or
        // licence changed.
        if (log | changed)
        {
            MyOpcDaServer.Log("[License] " + ShortStatus + " (politika bez licence: " + Policy + ")" + (lic != null ? $" | {lic.LicenseId} | {lic.Customer} | funkce: {string.Join(",", lic.Features)}" : ""));
            foreach (var m in problems) MyOpcDaServer.Log("[License]   ! " + m);
        }

        if (changed)
        {
            // Copies the delegate to a local first, so a handler unsubscribing concurrently cannot
            // make the call hit null.
            var ev = Changed;
            if (ev != null) try { ev(); } catch { }
        }
    }

    /// <summary>
    /// Adds messages to problems. Returns false for a wrong product, a machine mismatch, an expiry
    /// past grace (or past the expiry day when installing), or a maintenance end earlier than this
    /// release. A licence within grace or expiring within 30 days only adds a warning.
    /// </summary>
    private static bool Check(LicenseData lic, DateTime now, List<string> problems, bool forInstall)
    {
        bool ok = true;
        if (!string.Equals(lic.Product, "INDUSTRY", StringComparison.OrdinalIgnoreCase)) { problems.Add($"Licence je pro produkt „{lic.Product}“."); ok = false; }
        if (!MachineFingerprint.Matches(lic.Machine, MachineFingerprint.Current, out var why)) { problems.Add(why + " Kód tohoto stroje: " + MachineFingerprint.Current); ok = false; }
        if (lic.Expires.HasValue)
        {
            // For an expiry day D, the licence is valid through D because hardUntil is D+1.
            // Warnings start at D+1, runtime rejection starts at D+15, and the message names D+14
            // as the last tolerated day.
            var hardUntil = lic.Expires.Value.AddDays(1);
            if (now >= hardUntil.AddDays(GraceDays) || (forInstall && now >= hardUntil)) { problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Licence vypršela {0:yyyy-MM-dd}.", lic.Expires.Value)); ok = false; }
            else if (now >= hardUntil) problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Licence vypršela {0:yyyy-MM-dd} – běží tolerance do {1:yyyy-MM-dd}. Prodlužte ji.", lic.Expires.Value, hardUntil.AddDays(GraceDays - 1)));
            else if ((hardUntil - now).TotalDays <= 30) problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Licence vyprší {0:yyyy-MM-dd}.", lic.Expires.Value));
        }
        // A release dated after MaintenanceUntil rejects the licence even when it has not expired.
        if (lic.MaintenanceUntil.HasValue && Branding.ReleaseDate > lic.MaintenanceUntil.Value)
        {
            problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Údržba licence skončila {0:yyyy-MM-dd}, ale verze {1} vyšla {2:yyyy-MM-dd}. Prodlužte údržbu, nebo použijte verzi vydanou před koncem údržby.", lic.MaintenanceUntil.Value, Branding.Version, Branding.ReleaseDate));
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// Builds the whole status snapshot under one lock; the nested ShortStatus and TagLimit calls
    /// re-enter the same lock. Each feature code gets an entry with its licensed and allowed flags,
    /// and missing dates become empty strings.
    /// </summary>
    public Dictionary<string, object> ToStatus(int tagsUsed, int tagsUnlicensed)
    {
        string D(DateTime? d) => d.HasValue ? d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
        lock (_lock)
        {
            var feats = new List<object>();
            foreach (string f in LicenseFeatures.All) feats.Add(new Dictionary<string, object> { { "code", f }, { "name", LicenseFeatures.DisplayName(f) }, { "core", LicenseFeatures.IsCore(f) }, { "group", LicenseFeatures.GroupOf(f) }, { "planned", LicenseFeatures.IsPlanned(f) }, { "licensed", License != null && License.HasFeature(f) }, { "allowed", IsFeatureAllowedNoLock(f) } });
            return new Dictionary<string, object>
            {
                { "mode", Mode.ToString() }, { "policy", (Policy == TrialPolicy.Days ? "days" : "demo") }, { "status", ShortStatus }, { "machineId", MachineFingerprint.Current }, { "licenseId", License != null ? License.LicenseId : "" }, { "customer", License != null ? License.Customer : "" }, { "type", License != null ? License.Type : "" }, { "issued", License != null ? D(License.Issued) : "" }, { "expires", License != null ? D(License.Expires) : "" }, { "maintenanceUntil", License != null ? D(License.MaintenanceUntil) : "" }, { "tagLimit", TagLimit }, { "tagsUsed", tagsUsed }, { "tagsUnlicensed", tagsUnlicensed }, { "trialDaysLeft", Mode == LicenseMode.Trial ? TrialDaysLeft : 0 }, { "trialEnds", Policy == TrialPolicy.Days ? D(TrialEndsUtc) : "" }, { "demoMinutesLeft", DemoMinutesLeft }, { "demoDeadline", DemoDeadlineUtc.HasValue ? DemoDeadlineUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) : "" }, { "demoRuntimeHours", DemoRuntime.TotalHours }, { "demoTagLimit", DemoTagLimit }, { "runtimeExpired", IsRuntimeExpired }, { "features", feats }, { "messages", new List<object>(Messages) }
            };
        }
    }
}

/// <summary>
/// A machine code is the prefix followed by four dash-separated parts (machine id, system UUID,
/// board serial, CPU id). Each part is a hash of one identifier, or Empty when that identifier is
/// unavailable.
/// </summary>
public static class MachineFingerprint
{
    public const string Prefix = "IND1";
    private const string Empty = "00000000";

    public static string Current
    {
        get
        {
            if (_cached == null)
                _cached = string.Join("-", new[] { Prefix, Part("guid", ReadMachineGuid()), Part("uuid", ReadSystemUuid()), Part("board", ReadBoardSerial()), Part("cpu", ReadCpuId()) });
            return _cached;
        }
    }

    /// <summary>
    /// A licence machine value of "ANY" matches every machine. Otherwise both codes must parse,
    /// licence parts equal to Empty are ignored, and min(2, present) parts must match. For example,
    /// with three parts present, 1 match fails (1/3) and 2 matches pass.
    /// </summary>
    public static bool Matches(string licensed, string current, out string reason)
    {
        reason = null;
        if (string.Equals((licensed ?? "").Trim(), "ANY", StringComparison.OrdinalIgnoreCase)) return true;

        string[] lic = Split(licensed);
        string[] cur = Split(current);
        if (lic == null) { reason = "Licence obsahuje neplatný kód stroje."; return false; }
        if (cur == null) { reason = "Nelze určit kód tohoto stroje."; return false; }

        int present = 0, matched = 0;
        for (int i = 0; i < 4; i++)
        {
            if (lic[i] == Empty) continue;
            present++;
            if (string.Equals(lic[i], cur[i], StringComparison.OrdinalIgnoreCase)) matched++;
        }
        if (present == 0) { reason = "Licence neobsahuje žádný identifikátor stroje."; return false; }

        int needed = Math.Min(2, present);
        if (matched >= needed) return true;
        reason = $"Licence patří jinému stroji (shoda {matched}/{present} identifikátorů).";
        return false;
    }

    /// <summary>
    /// Returns the four parts upper-cased, or null unless the code splits on dashes into exactly
    /// five segments with the expected prefix.
    /// </summary>
    private static string[] Split(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string[] p = code.Trim().Split('-');
        if (p.Length != 5 || !string.Equals(p[0], Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return new[] { p[1].ToUpperInvariant(), p[2].ToUpperInvariant(), p[3].ToUpperInvariant(), p[4].ToUpperInvariant() };
    }

    /// <summary>
    /// Hashing the kind label with the value means the same raw value in two slots gives different
    /// parts. The first four bytes of the SHA-256 hash become eight upper-case hex characters.
    /// </summary>
    private static string Part(string kind, string raw)
    {
        raw = Normalize(raw);
        if (raw == null) return Empty;
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("brirevan|" + kind + "|" + raw)), 0, 4).Replace("-", "").ToUpperInvariant();
    }

    /// <summary>
    /// Rejects values under three characters, common firmware placeholder texts, and values made
    /// only of zeros or only of F's once dashes are removed. Upper-casing the result keeps letter
    /// case from changing the hash.
    /// </summary>
    private static string Normalize(string v)
    {
        if (v == null) return null;
        v = v.Trim();
        if (v.Length < 3) return null;
        string u = v.ToUpperInvariant();
        if (u == "NONE" || u == "DEFAULT STRING" || u == "NOT APPLICABLE" || u == "N/A" || u.Contains("TO BE FILLED") || u.Contains("SYSTEM SERIAL") || u == "0123456789") return null;
        string bare = u.Replace("-", "");
        if (bare.Trim('0').Length == 0 || bare.Trim('F').Length == 0) return null;
        return u;
    }

    /// <summary>
    /// Outside Windows it reads the systemd machine-id file, then the D-Bus one. On Windows it
    /// reads MachineGuid from the 64-bit registry view, so a 32-bit process sees the same value.
    /// </summary>
    private static string ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
            return ReadFile("/etc/machine-id") ?? ReadFile("/var/lib/dbus/machine-id");
        try
        {
            using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return sub?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    private static string ReadSystemUuid()
    {
        if (!OperatingSystem.IsWindows()) return ReadFile("/sys/class/dmi/id/product_uuid");
        return Smbios.SystemUuid();
    }

    /// <summary>
    /// Outside Windows it tries the DMI board serial, then the device-tree serial number, then the
    /// Serial line of /proc/cpuinfo.
    /// </summary>
    private static string ReadBoardSerial()
    {
        if (!OperatingSystem.IsWindows())
            return ReadFile("/sys/class/dmi/id/board_serial") ?? ReadFile("/sys/firmware/devicetree/base/serial-number") ?? CpuInfoSerial();
        return Smbios.BaseBoardSerial();
    }

    /// <summary>
    /// On Windows the SMBIOS processor id is preferred. Otherwise it falls back to CPUID leaf 1,
    /// formatted as EDX then EAX in sixteen hex digits, and returns null on non-x86 hardware.
    /// </summary>
    private static string ReadCpuId()
    {
        if (OperatingSystem.IsWindows())
        {
            string id = Smbios.ProcessorId();
            if (id != null) return id;
        }
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
            var r = System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0);
            return ((uint)r.Edx).ToString("X8") + ((uint)r.Eax).ToString("X8");
        }
        catch { return null; }
    }

    /// <summary>
    /// Strips NUL characters and whitespace, since sysfs values often end with a newline. Missing,
    /// unreadable or empty files give null.
    /// </summary>
    private static string ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            string s = File.ReadAllText(path).Trim('\0', ' ', '\r', '\n', '\t');
            return s.Length > 0 ? s : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the text after the colon on the first /proc/cpuinfo line that starts with "Serial".
    /// </summary>
    private static string CpuInfoSerial()
    {
        try
        {
            foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                if (line.StartsWith("Serial", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf(':') + 1).Trim();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads the raw SMBIOS table through the Windows firmware-table API and pulls single
    /// identifiers out of its structures.
    /// </summary>
    private static class Smbios
    {
        private const uint RSMB = 0x52534D42;
        private static byte[] _raw;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

        /// <summary>
        /// The first call passes a null buffer to learn the size, and the second fills the buffer.
        /// Only a successful read is cached, so a failure is retried on the next call.
        /// </summary>
        private static byte[] Raw()
        {
            if (_raw != null) return _raw;
            try
            {
                uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (size == 0) return null;
                var buf = new byte[size];
                if (GetSystemFirmwareTable(RSMB, 0, buf, size) == 0) return null;
                return _raw = buf;
            }
            catch { return null; }
        }

        /// <summary>
        /// Skips the 8-byte header, whose offset 4 holds the table length. Each structure has a
        /// formatted area of length len followed by a string set ending in an empty string. It
        /// passes every structure to pick and returns the first non-null answer, stopping at type
        /// 127 or at a malformed length.
        /// </summary>
        private static string Find(Func<byte, byte[], int, int, string[], string> pick)
        {
            byte[] b = Raw();
            if (b == null || b.Length < 8) return null;
            int total = BitConverter.ToInt32(b, 4);
            int i = 8, end = Math.Min(b.Length, 8 + total);
            while (i + 4 <= end)
            {
                byte type = b[i];
                byte len = b[i + 1];           // formatted area length
                if (len < 4 || i + len > end) break;

                var strings = new List<string>();
                int j = i + len;               // strings follow the formatted area
                while (j < end)
                {
                    int z = j;
                    while (z < end && b[z] != 0) z++;
                    if (z == j) { j++; break; }    // empty string = end of the set
                    strings.Add(Encoding.ASCII.GetString(b, j, z - j));
                    j = z + 1;
                }
                if (j < end && b[j] == 0 && strings.Count > 0) j++;    // 2nd terminator
                // A structure without strings ends in two zero bytes directly after its formatted
                // area.
                if (strings.Count == 0) j = i + len + 2;

                string got = pick(type, b, i, len, strings.ToArray());
                if (got != null) return got;
                if (type == 127) break;                                  // end-of-table

                i = j;
            }
            return null;
        }

        /// <summary>
        /// Builds a Guid from the 16 bytes at offset 8 of the type 1 structure, so the byte order
        /// follows the Guid byte-array constructor, and upper-cases the text.
        /// </summary>
        public static string SystemUuid()
            => Find((type, b, p, flen, _) =>
            {
                if (type != 1 || flen < 24) return null;                 // Type 1.UUID at 0x08
                byte[] u = new byte[16];
                Array.Copy(b, p + 8, u, 0, 16);
                return new Guid(u).ToString().ToUpperInvariant();
            });

        /// <summary>
        /// Writes the high dword and then the low dword of the type 4 structure. An all-zero id
        /// counts as absent.
        /// </summary>
        public static string ProcessorId()
            => Find((type, b, p, flen, _) =>
            {
                if (type != 4 || flen < 16) return null;                 // 0x08..0x0F is Processor ID
                uint lo = BitConverter.ToUInt32(b, p + 8), hi = BitConverter.ToUInt32(b, p + 12);
                if (lo == 0 && hi == 0) return null;
                return hi.ToString("X8") + lo.ToString("X8");
            });

        /// <summary>
        /// The byte at offset 7 of the type 2 structure is a 1-based index into its strings. An
        /// index of 0, or one past the end, gives null.
        /// </summary>
        public static string BaseBoardSerial()
            => Find((type, b, p, flen, str) =>
            {
                if (type != 2 || flen < 8) return null;                  // Manufacturer 0x04, Product 0x05, Serial 0x07
                int ix = b[p + 7];
                return ix <= 0 || ix > str.Length ? null : str[ix - 1].Trim();
            });
    }

    /// <summary>
    /// Computed once per process, so changed hardware is seen only after a restart.
    /// </summary>
    private static string _cached;
}
