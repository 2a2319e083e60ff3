/*
 * Holds the settings for one archive target as mutable properties: common connection fields,
 * InfluxDB fields and an optional SSH tunnel. Clone copies every property and gives the copy its
 * own tunnel object.
 */
namespace DormeLor.Drivers.Output.Archive
{
    // Konfigurace jednoho archivačního cíle.
    public sealed class ArchiveTargetConfig
    {
        public string Kind { get; set; }

        public bool Enabled { get; set; }
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string Database { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string Table { get; set; } = "ArchiveData";
        public string ConnectionString { get; set; } = "";
        public string FilePath { get; set; } = "";

        public string Url { get; set; } = "";               // InfluxDB URL
        public string Org { get; set; } = "";               // InfluxDB
        public string Bucket { get; set; } = "";            // InfluxDB
        public string Token { get; set; } = "";             // InfluxDB
        public string Measurement { get; set; } = "industry"; // InfluxDB

        // Volitelný SSH tunel k cíli.
        public SshTunnelConfig Ssh { get; set; } = new SshTunnelConfig();

        /// <summary>
        /// True only when a tunnel object exists, is switched on and names a host; a blank or
        /// whitespace host leaves the tunnel unused even if Enabled is set.
        /// </summary>
        public bool UsesSsh => Ssh != null && Ssh.Enabled && !string.IsNullOrWhiteSpace(Ssh.Host);

        public ArchiveTargetConfig Clone()
        {
            var c = (ArchiveTargetConfig)MemberwiseClone();
            // MemberwiseClone would share the Ssh reference, so the copy gets the result of
            // Ssh.Clone() instead; a null Ssh becomes a fresh default tunnel.
            c.Ssh = Ssh != null ? Ssh.Clone() : new SshTunnelConfig();
            return c;
        }
    }
}
