using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// SSH tunel pro archivační DB – služba se ke vzdálené databázi připojí přes SSH.
    /// Při otevření založí SSH spojení na SSH server a na lokální adrese
    /// (127.0.0.1:port) přesměruje TCP port na cílovou databázi. DB driver pak
    /// nastaví Server/Host/Data Source na 127.0.0.1 a lokální port.
    /// </summary>
    public sealed class SshTunnel : IDisposable
    {
        public const string LocalHost = "127.0.0.1";
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
        // KeepAlive na SSH transportu – udržuje nečinné spojení a odhalí jeho výpadek.
        private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);

        private readonly SshTunnelConfig _cfg;
        private readonly string _remoteHost;
        private readonly int _remotePort;
        private SshClient? _client;
        private ForwardedPortLocal? _forward;

        // Stav ověření otisku klíče serveru (HostKeyReceived vyvolané při Connect).
        private string? _hostKeyError;
        // Chyba spojení vzniklá až po navázání tunelu (propojení tunelu na cíl spadlo –
        // typicky když SSH server na cíl nedosáhne); záchyt ForwardedPort.Exception.
        private volatile string _forwardError = "";

        public SshTunnel(SshTunnelConfig cfg, string? remoteHost, int remotePort)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // An empty remote host means the database runs on the SSH server itself.
            _remoteHost = string.IsNullOrWhiteSpace(remoteHost) ? LocalHost : remoteHost.Trim();
            _remotePort = remotePort;
        }

        /// <summary>Lokální TCP port, na kterém SSH tunel běží (0 = tunel není otevřený).</summary>
        public int LocalPort { get; private set; }
        /// <summary>SHA256 otisk serveru (po úspěšném spojení). Použije se k prvnímu zaznamenání důvěryhodného klíče.</summary>
        public string? ServerFingerprint { get; private set; }
        /// <summary>Identifikace SSH serveru (např. OpenSSH_9.6).</summary>
        public string? ServerVersion { get; private set; }
        public bool IsOpen => _client != null && _client.IsConnected && _forward != null && _forward.IsStarted;
        public string Description => string.Format(CultureInfo.InvariantCulture,
            "{0}@{1}:{2} -> {3}:{4}", (object)_cfg.User, _cfg.Host, _cfg.Port, (object)_remoteHost, (object)_remotePort);

        /// <summary>
        /// Otevře SSH tunel (pokud už není otevřený) a nastaví lokální port.
        /// Při chybě je vyvolána <see cref="InvalidOperationException"/> s popisem.
        /// </summary>
        public void Open()
        {
            if (IsOpen) return;
            // A tunnel that is not fully open (client dropped or forward stopped) is torn down
            // first, so its port and event handlers are released before a new client is built.
            Close();
            if (string.IsNullOrWhiteSpace(_cfg.Host))
                throw new InvalidOperationException("SSH tunel: není vyplněný SSH server.");
            if (string.IsNullOrWhiteSpace(_cfg.User))
                throw new InvalidOperationException("SSH tunel: není vyplněné uživatelské jméno.");
            if (_remotePort <= 0)
                throw new InvalidOperationException("SSH tunel: cílový port databáze není vyplněný.");

            // Errors from a previous attempt are cleared so they are not reported for this one.
            _hostKeyError = null;
            _forwardError = "";
            var client = new SshClient(BuildConnectionInfo());
            client.HostKeyReceived += OnHostKeyReceived;
            // Udržuje nečinné spojení naživu a odhalí jeho výpadek.
            client.KeepAliveInterval = KeepAlive;
            try
            {
                client.Connect(); // synchronní; HostKeyReceived se vyvolá při výměně klíčů
                // Poslouchá jen na lokální smyčce; volný port přidělí OS.
                var fwd = new ForwardedPortLocal(LocalHost, 0, _remoteHost, (uint)_remotePort);
                fwd.Exception += OnForwardException;
                client.AddForwardedPort(fwd);
                fwd.Start();

                // Fields are assigned only after Start succeeds, so IsOpen never sees a half-built
                // tunnel; on failure only the local client is disposed.
                _client = client;
                _forward = fwd;
                // Port 0 was requested, so the real port is known only after Start.
                LocalPort = (int)fwd.BoundPort;
                ServerVersion = client.ConnectionInfo?.ServerVersion;
            }
            catch (Exception ex)
            {
                try { client.Dispose(); } catch { }
                LocalPort = 0;
                // The host-key handler stores a specific message before Connect fails, so that
                // reason is reported instead of the generic exception text.
                if (_hostKeyError != null) throw new InvalidOperationException(_hostKeyError, ex);
                throw new InvalidOperationException("SSH tunel " + Description + ": " + Flatten(ex), ex);
            }
        }

        /// <summary>
        /// Krátký test dostupnosti tunelu: na lokálním portu musí přijmout spojení
        /// a SSH server na cíl skutečně dosáhnout. Po navázání spojení ještě chvíli
        /// čeká na chyby propojení (~0,4 s).
        /// </summary>
        public bool Probe(out string message)
        {
            try
            {
                Open();
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(LocalHost, LocalPort, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
                        throw new TimeoutException("spojení přes tunel se nepodařilo navázat do 10 s");
                    tcp.EndConnect(ar);
                    // Forwarding failures arrive asynchronously through the Exception event after
                    // the local connection is already accepted. Without this pause, the probe
                    // could report OK even when the SSH server cannot reach the target.
                    Thread.Sleep(400); // dej šanci asynchronní chybě propojení (forwardError)
                }
                if (!string.IsNullOrEmpty(_forwardError))
                {
                    message = string.Format("SSH server nedosáhl na {0}:{1} – {2}",
                        _remoteHost, _remotePort, _forwardError);
                    return false;
                }
                // A configured fingerprint that does not match makes Open throw, so reaching this
                // point with one set means it matched.
                message = string.Format(CultureInfo.InvariantCulture, "OK – {0}, lokální port {1}, otisk SHA256:{2} ({3})",
                    string.IsNullOrEmpty(ServerVersion) ? "SSH připojeno" : ServerVersion,
                    (object)LocalPort, (object)ServerFingerprint,
                    string.IsNullOrWhiteSpace(_cfg.HostKeyFingerprint) ? "neověřeno" : "ověřen");
                return true;
            }
            catch (Exception ex) { message = Flatten(ex); return false; }
        }

        private ConnectionInfo BuildConnectionInfo()
        {
            // A port of zero or less falls back to the standard SSH port 22.
            int port = _cfg.Port > 0 ? _cfg.Port : SshTunnelConfig.DefaultPort;
            string user = _cfg.User.Trim();
            if (_cfg.UsesKey)
            {
                var key = LoadKey();
                return new ConnectionInfo(_cfg.Host.Trim(), port, user, new PrivateKeyAuthenticationMethod(user, key))
                { Timeout = ConnectTimeout };
            }
            // Heslo: PasswordAuthenticationMethod + keyboard-interactive metoda kvůli
            // serverům bez password-auth.
            string pwd = _cfg.Password ?? "";
            var ki = new KeyboardInteractiveAuthenticationMethod(user);
            // Only prompts containing "password" (any case) get the password; any other prompt is
            // left unanswered.
            ki.AuthenticationPrompt += (s, e) =>
            {
                foreach (var p in e.Prompts)
                    if (p.Request.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) p.Response = pwd;
            };
            return new ConnectionInfo(_cfg.Host.Trim(), port, user,
                new PasswordAuthenticationMethod(user, pwd), ki)
            { Timeout = ConnectTimeout };
        }

        private PrivateKeyFile LoadKey()
        {
            // An empty passphrase is treated as no passphrase.
            string passphrase = string.IsNullOrEmpty(_cfg.KeyPassphrase) ? (string?)null : _cfg.KeyPassphrase;
            // Inline key data takes precedence over a key file.
            if (!string.IsNullOrWhiteSpace(_cfg.KeyData))
            {
                // Klíč vložený přímo do konfigurace (PEM).
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(NormalizeKey(_cfg.KeyData)));
                return passphrase == null ? new PrivateKeyFile(ms) : new PrivateKeyFile(ms, passphrase);
            }
            if (string.IsNullOrWhiteSpace(_cfg.KeyFile))
                throw new InvalidOperationException("SSH tunel: je zvolené přihlášení klíčem, ale klíč není vyplněný.");
            string path = _cfg.KeyFile.Trim();
            if (!Path.IsPathRooted(path))
            {
                // A relative path is tried against the data directory first, then the application
                // directory. If neither exists, the error names the application-directory path.
                string relToData = Path.Combine(Platform.AppPaths.DataDir, path);
                path = File.Exists(relToData) ? relToData : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            }
            if (!File.Exists(path))
                throw new FileNotFoundException("SSH tunel: privátní klíč nenalezen: " + path, path);
            return passphrase == null ? new PrivateKeyFile(path) : new PrivateKeyFile(path, passphrase);
        }

        /// <summary>
        /// Example: "A\r\nB\r\n" becomes "A\nB\n".
        /// </summary>
        private static string NormalizeKey(string key)
        {
            // Jednotné konce řádků a vždy zakončit novým řádkem.
            return key.Replace("\r\n", "\n").Replace('\r', '\n').Trim() + "\n";
        }

        /// <summary>
        /// Ověření otisku klíče serveru. Probíhá synchronně během Connect()
        /// uvnitř výměny klíčů; při nesouhlasu se spojení odmítne.
        /// </summary>
        private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
        {
            // Set before any check, so a rejected or first-time key can still be shown and copied
            // into the settings.
            ServerFingerprint = e.FingerPrintSHA256;
            string expected = (_cfg.HostKeyFingerprint ?? "").Trim();
            // With no configured fingerprint, any server key is accepted.
            if (expected.Length == 0)
            {
                // První spojení – důvěra se nedá ověřit, správce zkopíruje otisk do nastavení.
                e.CanTrust = true;
                return;
            }
            if (FingerprintMatches(expected, e))
            {
                e.CanTrust = true;
                return;
            }
            e.CanTrust = false;
            _hostKeyError = string.Format(
                "SSH tunel: otisk klíče serveru nesouhlasí. Očekáváno {0}, server hlásí SHA256:{1}.",
                expected, ServerFingerprint);
        }

        /// <summary>Přijímá SHA256 (base64 i bez '=' paddingu) i MD5 (mezery se ignorují, velikost písmen je libovolná).</summary>
        private static bool FingerprintMatches(string expected, HostKeyEventArgs e)
        {
            // The SHA256 comparison is case-sensitive because base64 is, and trailing '=' is
            // dropped on both sides, so "abc=" matches "abc". The MD5 comparison ignores spaces
            // and case.
            string sha = expected;
            if (sha.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
                sha = sha.Substring(7);
            else if (sha.StartsWith("MD5:", StringComparison.OrdinalIgnoreCase))
                sha = sha.Substring(4);
            if (string.Equals(sha.TrimEnd('='), (e.FingerPrintSHA256 ?? "").TrimEnd('='), StringComparison.Ordinal))
                return true;
            if (string.Equals(sha.Replace(" ", ""), (e.FingerPrintMD5 ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Runs on the forwarding thread; the field is volatile so Probe sees the latest value.
        /// </summary>
        private void OnForwardException(object? sender, ExceptionEventArgs e)
        {
            _forwardError = Flatten(e.Exception);
        }

        /// <summary>
        /// Each part has its own try, so a failure while stopping the forward still disposes the
        /// client. Handlers are detached so disposed objects cannot write into this instance.
        /// </summary>
        private void Close()
        {
            try
            {
                if (_forward != null)
                {
                    _forward.Exception -= OnForwardException;
                    if (_forward.IsStarted) _forward.Stop();
                    _forward.Dispose();
                }
            }
            catch { }
            _forward = null;
            try
            {
                if (_client != null)
                {
                    _client.HostKeyReceived -= OnHostKeyReceived;
                    _client.Dispose(); // uzavře i transport SSH spojení
                }
            }
            catch { }
            _client = null;
            LocalPort = 0;
        }

        public void Dispose() => Close();

        internal static string Flatten(Exception ex)
        {
            var sb = new StringBuilder();
            // Example: an outer "A" wrapping an inner "B" gives "A -> B".
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                if (sb.Length > 0) sb.Append(" -> ");
                sb.Append(cur.Message);
            }
            return sb.ToString();
        }
    }
}
