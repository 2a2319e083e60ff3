/*
 * Keeps one process-wide update checker. It downloads a manifest and its detached signature,
 * accepts the manifest only if the signature verifies against the licensing public key, and
 * compares the manifest version with the running one to set State and Message. Start arms a timer
 * that runs CheckAsync after one minute and then daily, unless Mode is off.
 * CheckDownloadInstallAsync repeats the check, then fetches the package, checks its size and
 * SHA-256, saves it under the data folder and launches it on Windows. Both public entry points
 * take the same one-slot semaphore, so checks and installs never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DormeLor.Config.Licensing;
using DormeLor.Platform;

namespace DormeLor.Config.Update;

/// <summary>
/// Unknown applies until the first check. Checking holds while a fetch runs, which then ends in
/// UpToDate, Available or Error. Installing is set before the package download and again once the
/// installer is started.
/// </summary>
public enum UpdateState
{
    Unknown,
    Checking,
    UpToDate,
    Available,
    Installing,
    Error
}

/// <summary>
/// Online aktualizace: stáhne podepsaný manifest (<see cref="UpdateManifest"/>), ověří jeho podpis
/// veřejným klíčem výrobce (stejný klíč a ověření jako u licence), porovná verze a na vyžádání
/// stáhne, ověří a spustí instalátor. Nastavení v app config: <c>Update.Mode</c> (off | check)
/// a <c>Update.ManifestUrl</c> (adresa manifest.json).
/// </summary>
public sealed class UpdateService
{
    public const string ModeConfigKey = "Update.Mode";
    public const string UrlConfigKey = "Update.ManifestUrl";
    /// <summary>
    /// This address is used when Update.ManifestUrl is empty. The signature and package names are
    /// resolved relative to whichever manifest address is in effect.
    /// </summary>
    public const string DefaultManifestUrl = Branding.ProductUrl + "/update/" + UpdateManifest.ManifestFile;

    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// One client serves the manifest, the signature and the package. A request that exceeds the
    /// 60-second timeout throws TaskCanceledException, which CheckCoreAsync reports as an
    /// unreachable server.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The instance is created on the first read of Current. Mode and ManifestUrl are read from app
    /// settings at that moment and never change afterwards.
    /// </summary>
    static readonly Lazy<UpdateService> _current = new Lazy<UpdateService>(() => new UpdateService());

    public static UpdateService Current => _current.Value;

    /// <summary>
    /// CheckDownloadInstallAsync calls CheckCoreAsync directly rather than CheckAsync because it
    /// already holds this gate, and SemaphoreSlim is not reentrant.
    /// </summary>
    readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Non-null while automatic checks are scheduled, so a second Start does not arm another timer.
    /// </summary>
    Timer _timer;
    /// <summary>
    /// Holds the last manifest whose signature verified, or null after a failed check. Readers copy
    /// it to a local first so a later check cannot null it between the test and the use.
    /// </summary>
    UpdateManifest _manifest;

    /// <summary>"off" = žádné automatické kontroly, "check" = pravidelná kontrola (výchozí).</summary>
    public string Mode { get; }
    public string ManifestUrl { get; }
    public UpdateState State { get; private set; } = UpdateState.Unknown;
    public string Message { get; private set; } = "Aktualizace zatím nebyly zkontrolovány.";
    public DateTime? LastCheckUtc { get; private set; }

    UpdateService()
    {
        string mode = Setting(ModeConfigKey).ToLowerInvariant();
        // Only off, disabled or 0 (trimmed and case-insensitive) disable checks. An empty or
        // misspelled value gives check.
        Mode = mode == "off" || mode == "disabled" || mode == "0" ? "off" : "check";
        string url = Setting(UrlConfigKey);
        // A malformed URL is accepted here. It then fails in new Uri on every check, which ends in
        // State Error.
        ManifestUrl = url.Length > 0 ? url : DefaultManifestUrl;
    }

    static string Setting(string key)
    {
        // A configuration failure is treated like an unset key, and null becomes an empty string,
        // so callers only need to test Length.
        try { return (System.Configuration.ConfigurationManager.AppSettings[key] ?? "").Trim(); }
        catch { return ""; }
    }

    public void Start()
    {
        if (Mode == "off" || _timer != null) return;
        // The callback discards the task, and CheckCoreAsync catches its own failures. A tick that
        // overlaps a manual check waits on the gate instead of running in parallel.
        _timer = new Timer(_ => { _ = CheckAsync(true); }, null, FirstCheckDelay, CheckInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Stáhne a ověří manifest a nastaví <see cref="State"/>/<see cref="Message"/>.</summary>
    public async Task CheckAsync(bool automatic)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await CheckCoreAsync(automatic).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    async Task CheckCoreAsync(bool automatic)
    {
        // Set before the try so status readers see Checking during the download. Every path below
        // overwrites it.
        State = UpdateState.Checking;
        try
        {
            var manifestUri = new Uri(ManifestUrl);
            byte[] text = await Http.GetByteArrayAsync(manifestUri).ConfigureAwait(false);
            // new Uri(base, relative) replaces the last segment of the manifest path, so the
            // signature file is fetched from the same folder as the manifest.
            byte[] sig = DecodeSignature(await Http.GetByteArrayAsync(new Uri(manifestUri, UpdateManifest.SignatureFile)).ConfigureAwait(false));
            // The signature covers the exact bytes received; nothing is parsed before it holds.
            bool valid;
            // If verification throws CryptographicException, for example on a malformed signature,
            // the case is treated like a failed verification.
            try { valid = LicenseData.VerifySignature(text, sig, LicenseService.PublicKey); }
            catch (CryptographicException) { valid = false; }
            if (!valid) throw new CryptographicException("Neplatný podpis manifestu – aktualizace nepochází od výrobce nebo byla změněna.");
            var m = UpdateManifest.FromJson(Encoding.UTF8.GetString(text));
            // The manifest is kept even when the server is up to date, so ToStatus can still show
            // the latest version and notes.
            _manifest = m;
            var current = UpdateManifest.ParseVersion(Branding.Version);
            var min = UpdateManifest.ParseVersion(m.MinVersion);
            // A manifest version equal to or below the running one means up to date. The
            // MinVersion rule is consulted only for a newer version, and a null min means there is
            // no lower bound.
            if (m.ParsedVersion <= current)
                Set(UpdateState.UpToDate, "Server je aktuální (verze " + Branding.Version + ").");
            else if (min != null && current < min)
                Set(UpdateState.Available, "Je dostupná verze " + m.Version + ", ale vyžaduje nejprve instalaci verze " + m.MinVersion + " – online aktualizace není možná.");
            else
                Set(UpdateState.Available, "Je dostupná verze " + m.Version + (m.Critical ? " (kritická aktualizace)." : "."));
            // Only automatic checks log, and only when an update exists. Manual checks report
            // through State and Message alone.
            if (automatic && State == UpdateState.Available) ConsoleLogger.Info("[Update] " + Message);
        }
        catch (Exception ex)
        {
            // Clears the manifest so neither ToStatus nor the install path acts on data from an
            // earlier check.
            _manifest = null;
            // An HttpRequestException with a status code means the server answered with an error.
            // One without a status code, or a timeout, means the server was unreachable. Any other
            // exception, such as a signature or JSON failure, keeps its own message.
            string why = ex is HttpRequestException h && h.StatusCode != null
                ? "Aktualizační server odpověděl chybou: " + ex.Message
                : ex is HttpRequestException || ex is TaskCanceledException
                    ? "Aktualizační server není dostupný: " + ex.Message
                    : ex.Message;
            Set(UpdateState.Error, "Kontrola aktualizací selhala: " + why);
            if (automatic) ConsoleLogger.Warn("[Update] " + Message);
        }
        // Recorded after both success and failure.
        LastCheckUtc = DateTime.UtcNow;
    }

    /// <summary>The .sig file holds the 64-byte r||s signature, as base64 text or raw.</summary>
    static byte[] DecodeSignature(byte[] raw)
    {
        // The bytes are first treated as trimmed base64 text. If decoding fails, the untouched
        // bytes are used as the raw signature.
        string s = Encoding.ASCII.GetString(raw).Trim();
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return raw; }
    }

    /// <summary>Kontrola, stažení balíčku, ověření velikosti a SHA-256 a spuštění instalátoru.</summary>
    public async Task<KeyValuePair<bool, string>> CheckDownloadInstallAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checks again inside the gate, so the package installed is the one described by the
            // currently signed manifest.
            await CheckCoreAsync(false).ConfigureAwait(false);
            var m = _manifest;
            // When there is nothing to install, the result is success for UpToDate and failure for
            // Error, carrying the check's message either way.
            if (State != UpdateState.Available || m == null) return Result(State != UpdateState.Error, Message);
            var min = UpdateManifest.ParseVersion(m.MinVersion);
            // The check reports Available even when the running version is below MinVersion. This
            // line refuses that case, and the Message from the check already explains why.
            if (min != null && UpdateManifest.ParseVersion(Branding.Version) < min) return Result(false, Message);

            State = UpdateState.Installing;
            byte[] pkg;
            try { pkg = await Http.GetByteArrayAsync(new Uri(new Uri(ManifestUrl), m.File)).ConfigureAwait(false); }
            catch (Exception ex) { return Fail("Stažení balíčku selhalo: " + ex.Message); }
            // Size and hash both come from the signed manifest. The computed hex is lowercased
            // before the plain string comparison, so m.Sha256 only matches if it is written in
            // lowercase.
            if (pkg.LongLength != m.Size)
                return Fail("Balíček má nesprávnou velikost (" + pkg.LongLength + " B místo " + m.Size + " B).");
            string hash = Convert.ToHexString(SHA256.HashData(pkg)).ToLowerInvariant();
            if (hash != m.Sha256)
                return Fail("Kontrolní součet SHA-256 balíčku nesouhlasí – balíček byl odmítnut.");

            string dir = Path.Combine(AppPaths.DataDir, "updates");
            Directory.CreateDirectory(dir);
            // GetFileName keeps only the last segment of File, so the package lands directly in
            // the updates folder and overwrites any earlier file with that name.
            string path = Path.Combine(dir, Path.GetFileName(m.File));
            File.WriteAllBytes(path, pkg);
            // On other systems the verified package stays on disk, and the state returns to
            // Available with the package path in the message.
            if (!OperatingSystem.IsWindows())
            {
                Set(UpdateState.Available, "Balíček " + m.Version + " stažen a ověřen (" + path + "), instalátor lze spustit jen ve Windows.");
                return Result(false, Message);
            }
            // UseShellExecute lets the OS open the file by its type. m.Args is passed on unchanged
            // as the argument string.
            Process.Start(new ProcessStartInfo(path, m.Args) { UseShellExecute = true, WorkingDirectory = dir });
            ConsoleLogger.Info("[Update] Spuštěn instalátor verze " + m.Version);
            Set(UpdateState.Installing, "Instalátor verze " + m.Version + " spuštěn.");
            return Result(true, Message);
        }
        catch (Exception ex)
        {
            // Catches failures outside the download, such as the disk write or Process.Start. The
            // finally block still releases the gate.
            return Fail("Instalace aktualizace selhala: " + ex.Message);
        }
        finally { _gate.Release(); }
    }

    KeyValuePair<bool, string> Fail(string msg)
    {
        Set(UpdateState.Error, msg);
        return Result(false, msg);
    }

    /// <summary>
    /// Key tells whether the call succeeded, and Value carries the message for the user.
    /// </summary>
    static KeyValuePair<bool, string> Result(bool ok, string msg) => new KeyValuePair<bool, string>(ok, msg);

    void Set(UpdateState state, string msg)
    {
        State = state;
        Message = msg;
    }

    /// <summary>
    /// lastCheck is ISO 8601 round-trip text, or null before the first check. Manifest fields are
    /// added only while a verified manifest is held.
    /// </summary>
    public Dictionary<string, object> ToStatus()
    {
        var d = new Dictionary<string, object>
        {
            { "state", State.ToString() },
            { "message", Message },
            { "mode", Mode },
            { "currentVersion", Branding.Version },
            { "lastCheck", LastCheckUtc?.ToString("o", CultureInfo.InvariantCulture) },
        };
        var m = _manifest;
        if (m != null)
        {
            d["latestVersion"] = m.Version;
            d["released"] = m.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            d["critical"] = m.Critical;
            d["notesCs"] = m.NotesCs;
            d["notesEn"] = m.NotesEn;
            d["downloadPage"] = m.DownloadPage;
        }
        return d;
    }
}
