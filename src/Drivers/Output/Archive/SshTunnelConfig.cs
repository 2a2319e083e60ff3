/*
 * Plain settings for the SSH tunnel to the database server. It holds the endpoint, the user, the
 * authentication mode and credentials given either as a key file or as inline key text. A test can
 * work on a clone instead of the saved settings. The equality check compares every field
 * ordinally, so any edit, including a change in the letter case of Auth, counts as a change.
 */
using System;

namespace DormeLor.Drivers.Output.Archive
{
    /// <summary>
    /// Nastavení SSH tunelu k serveru, na kterém leží archivační databáze.
    /// <para>Přihlášení se provádí heslem nebo soukromým klíčem – ten lze zadat jako <em>soubor</em>
    /// (<see cref="KeyFile"/>) nebo přímo jako text (<see cref="KeyData"/>).</para>
    /// </summary>
    public sealed class SshTunnelConfig
    {
        /// <summary>
        /// Used as the initial Port of a new configuration.
        /// </summary>
        public const int DefaultPort = 22;

        public const string AuthPassword = "password";
        public const string AuthKey      = "key";

        public bool   Enabled            { get; set; }
        public string Host               { get; set; } = "";
        public int    Port               { get; set; } = DefaultPort;
        public string User               { get; set; } = "";
        /// <summary>
        /// UsesKey trims and ignores case, so only "key" in some form selects key authentication;
        /// any other value, including null, means password authentication.
        /// </summary>
        public string Auth               { get; set; } = AuthPassword;

        /// <summary>Heslo SSH účtu – jen při <c>Auth = password</c>.</summary>
        public string Password           { get; set; } = "";

        /// <summary>Cesta k PEM souboru soukromého SSH klíče.</summary>
        public string KeyFile            { get; set; } = "";

        /// <summary>
        /// Soukromý klíč přímo jako obsah PEM souboru.
        /// </summary>
        public string KeyData            { get; set; } = "";

        /// <summary>
        /// Heslo k šifrovanému soukromému klíči.
        /// </summary>
        public string KeyPassphrase      { get; set; } = "";

        /// <summary>
        /// Očekávaný otisk hostitelského klíče SSH serveru.
        /// </summary>
        public string HostKeyFingerprint { get; set; } = "";

        /// <summary>Používá se soukromý klíč místo hesla?</summary>
        public bool UsesKey => string.Equals((Auth ?? "").Trim(), AuthKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>Kopie – tlačítko Test pracuje s ní místo s uloženým nastavením.</summary>
        public SshTunnelConfig Clone() => (SshTunnelConfig)MemberwiseClone();

        /// <summary>Rovnost pro poznání, zda se nastavení SSH změnilo.</summary>
        public bool SameAs(SshTunnelConfig? o) =>
            o is not null && Enabled == o.Enabled && Host == o.Host && Port == o.Port && User == o.User
            && Auth == o.Auth && Password == o.Password && KeyFile == o.KeyFile && KeyData == o.KeyData
            && KeyPassphrase == o.KeyPassphrase && HostKeyFingerprint == o.HostKeyFingerprint;
    }
}
