using System;
using System.Globalization;
using System.Text;

namespace DormeLor.Api;

/// <summary>
/// Where the REST API listens. Read from the application configuration (appSettings keys
/// <c>Rest.&lt;Name&gt;</c> in DormeLor.dll.config); an environment variable
/// <c>INDUSTRY_&lt;NAME&gt;</c> (for example INDUSTRY_WEB_UI, INDUSTRY_HTTP_PORT) overrides the key.
/// Without either, a fresh install answers plain HTTP on port 8099 from this computer only and
/// HTTPS on 8443 with its own certificate.
/// </summary>
public sealed class RestEndpointSettings
{
    public const int DefaultHttpPort = 8099;
    public const int DefaultHttpsPort = 8443;

    /// <summary>"off", "local" (only loopback clients are served over HTTP) or "network".</summary>
    public string HttpMode { get; set; } = "local";
    public int HttpPort { get; set; } = DefaultHttpPort;
    public bool HttpsEnabled { get; set; } = true;
    public int HttpsPort { get; set; } = DefaultHttpsPort;
    public bool WebUi { get; set; } = true;
    /// <summary>PFX file; a relative path is taken from the data directory.</summary>
    public string CertFile { get; set; } = "";
    public string CertPassword { get; set; } = "";
    /// <summary>Windows certificate store (LocalMachine\My) thumbprint.</summary>
    public string CertThumbprint { get; set; } = "";

    public bool HttpEnabled => HttpMode != "off";
    public bool HttpNetwork => HttpMode == "network";

    public static RestEndpointSettings Load()
    {
        var s = new RestEndpointSettings();
        string mode = Read("HttpMode")?.ToLowerInvariant();
        if (mode == "off" || mode == "local" || mode == "network") s.HttpMode = mode;
        s.HttpPort = Port(Read("HttpPort"), s.HttpPort);
        s.HttpsEnabled = Flag(Read("HttpsEnabled"), s.HttpsEnabled);
        s.HttpsPort = Port(Read("HttpsPort"), s.HttpsPort);
        s.WebUi = Flag(Read("WebUi"), s.WebUi);
        s.CertFile = Read("CertFile") ?? "";
        s.CertPassword = Read("CertPassword") ?? "";
        s.CertThumbprint = Read("CertThumbprint") ?? "";
        return s;
    }

    /// <summary>Environment first, then the config key; blank counts as unset.</summary>
    private static string Read(string name)
    {
        string v = Environment.GetEnvironmentVariable(EnvName(name));
        if (string.IsNullOrWhiteSpace(v))
        {
            try { v = System.Configuration.ConfigurationManager.AppSettings["Rest." + name]; }
            catch { v = null; }
        }
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>"WebUi" → "INDUSTRY_WEB_UI", "HttpsPort" → "INDUSTRY_HTTPS_PORT".</summary>
    private static string EnvName(string name)
    {
        var sb = new StringBuilder("INDUSTRY_");
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) sb.Append('_');
            sb.Append(char.ToUpperInvariant(name[i]));
        }
        return sb.ToString();
    }

    private static int Port(string v, int def)
        => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) && p > 0 && p <= 65535 ? p : def;

    private static bool Flag(string v, bool def)
    {
        switch (v?.ToLowerInvariant())
        {
            case "true": case "1": case "yes": case "on": return true;
            case "false": case "0": case "no": case "off": return false;
            default: return def;
        }
    }
}
