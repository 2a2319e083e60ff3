/*
 * Holds the product, vendor, service and OPC identity texts as compile-time constants, with a
 * version read at run time from the containing assembly. Some constants are built from others, so
 * changing a base name also changes the combined texts.
 */
using System;
using System.Reflection;

/// <summary>
/// Centralizovaný branding produktu INDUSTRY.
/// Verze se bere z verze sestavení.
/// </summary>
public static class Branding
{
    public const string ProductName    = "INDUSTRY";
    public const string ProductTagline = "Industrial Connectivity Server";
    /// <summary>
    /// An interpolated constant is allowed here only because both parts are constants; the result
    /// is the name, an em dash, then the tagline.
    /// </summary>
    public const string ProductFull    = $"{ProductName} — {ProductTagline}";

    public const string VendorName     = "brirevan";
    public const string VendorUrl      = "https://brirevan.example";
    public const string ProductUrl     = "https://brirevan.example/industry";
    public const string LicensePortalUrl = "https://brirevan.example/licence";
    public const string SupportEmail   = "support@brirevan.example";
    public const string Copyright      = "© 2026 brirevan. Všechna práva vyhrazena.";

    public const string ServiceDisplayName = "Brirevan INDUSTRY OPC Server";
    /// <summary>
    /// The vendor link is joined at compile time, so it ends the description after a space.
    /// </summary>
    public const string ServiceDescription = "Brirevan INDUSTRY – průmyslový komunikační server (OPC UA, OPC DA, Modbus TCP, Siemens S7, HTTP) s archivací a alarmy. Pokud je služba zastavena, OPC klienti nedostávají data. " + VendorUrl;

    public const string OpcDaServerDescription = "Brirevan INDUSTRY OPC DA Server";
    public const string OpcUaServerName        = "INDUSTRY OPC UA Server";
    public const string OpcUaApplicationUri    = "urn:INDUSTRY:OpcUaServer";
    public const string OpcUaProductUri        = "urn:INDUSTRY:ProductUri";

    public static string Version
    {
        get
        {
            Assembly asm = typeof(Branding).Assembly;
            return asm.GetName().Version!.ToString(3);
        }
    }

    /// <summary>
    /// The date is static readonly because a DateTime cannot be a constant.
    /// </summary>
    public static readonly DateTime ReleaseDate = new(2026, 11, 29);
}
