/*
 * Catalog of license feature codes, kept as upper-case constants, with helpers that assign a code
 * to a group, test whether it is core, planned or known, give its display text, map a driver type
 * name to the feature it needs, and list dependencies between features. Each helper normalizes its
 * input: GroupOf, IsCore, IsPlanned and IsKnown upper-case the code before an exact ordinal
 * search, ForDriverType trims and lower-cases it, and Names and Requires use case-insensitive
 * keys. LicenseData.HasFeature relies on IsCore and on the ALARMS, SMS and EMAIL codes.
 */
using System;
using System.Collections.Generic;

namespace DormeLor.Config.Licensing
{
    /// <summary>
    /// Kódy volitelných funkcí v licenci, jejich skupiny a závislosti.
    /// </summary>
    public static class LicenseFeatures
    {
        /// <summary>
        /// The values must stay upper case, because lookups upper-case their input and then compare
        /// exactly.
        /// </summary>
        public const string OpcUa = "OPCUA";
        public const string OpcDa = "OPCDA";
        public const string Modbus = "MODBUS";
        public const string Siemens = "S7";
        public const string Http = "HTTP";
        public const string Mqtt = "MQTT";
        public const string HttpServer = "HTTPSRV";
        public const string Bacnet = "BACNET";
        public const string EthernetIp = "ETHIP";
        public const string Historian = "HISTORIAN";
        public const string Alarms = "ALARMS";
        public const string Sms = "SMS";
        public const string Email = "EMAIL";
        public const string Visu = "VISU";
        public const string Gmp = "GMP";

        /// <summary>
        /// These three group names are the only values GroupOf returns.
        /// </summary>
        public const string GroupInterfaces = "interfaces";
        public const string GroupDrivers = "drivers";
        public const string GroupModules = "modules";

        /// Funkce, které jsou vždy dostupné bez ohledu na licenci.
        public static readonly string[] Core = { OpcUa };

        /// Všechny známé funkce v pevném pořadí.
        public static readonly string[] All =
        {
            OpcUa, OpcDa, Modbus, Siemens, Http, Mqtt, HttpServer, Bacnet, EthernetIp,
            Historian, Alarms, Sms, Email, Visu, Gmp
        };

        /// <summary>
        /// A null or unlisted code is returned unchanged, so null stays null and an unknown code is
        /// shown as its raw text.
        /// </summary>
        public static string DisplayName(string code)
        {
            string s;
            return code != null && Names.TryGetValue(code, out s) ? s : code;
        }

        /// Zařazení funkce do skupiny (rozhraní, drivery, moduly).
        public static string GroupOf(string code)
        {
            // Null becomes "" and falls to the default branch, as does any unlisted code. For
            // example, "s7" gives drivers and "historian" gives modules.
            switch ((code ?? "").ToUpperInvariant())
            {
                case OpcUa: case OpcDa: return GroupInterfaces;
                case EthernetIp: case Modbus: case Bacnet:
                case Siemens: case Http: case Mqtt: case HttpServer: return GroupDrivers;
                default: return GroupModules;
            }
        }

        public static bool IsCore(string code)
        {
            // Null is treated as "". Because input is upper-cased, "opcua" matches the core entry.
            return Array.IndexOf(Core, (code ?? "").ToUpperInvariant()) >= 0;
        }

        /// <summary>
        /// IsPlanned and IsKnown use the same normalization as IsCore, searching Planned and All
        /// instead of Core.
        /// </summary>
        public static bool IsPlanned(string code)
        {
            return Array.IndexOf(Planned, (code ?? "").ToUpperInvariant()) >= 0;
        }

        public static bool IsKnown(string code)
        {
            return Array.IndexOf(All, (code ?? "").ToUpperInvariant()) >= 0;
        }

        /// <summary>Funkce licence potřebná pro daný typ driveru (null = žádná).</summary>
        public static string ForDriverType(string typeCode)
        {
            // The argument is a driver type name, not a feature code. For example, " ModbusTCP "
            // is trimmed and lower-cased to "modbustcp" and returns MODBUS; any unlisted type
            // returns null.
            switch ((typeCode ?? "").Trim().ToLowerInvariant())
            {
                case "modbustcp": return Modbus;
                case "siemens": return Siemens;
                case "http": return Http;
                case "mqtt": return Mqtt;
                case "httpserver": return HttpServer;
                case "bacnet": return Bacnet;
                case "ethernetip": return EthernetIp;
                case "opcua": return OpcUa;
                case "opcdawrapper": return OpcDa;
                default: return null;
            }
        }

        /// Závislosti: funkce → funkce, které vyžaduje (SMS a EMAIL vyžadují ALARMS).
        public static readonly Dictionary<string, string[]> Requires = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Sms, new[] { Alarms } },
            { Email, new[] { Alarms } },
        };

        /// Připravované funkce.
        public static readonly string[] Planned = { Bacnet, EthernetIp };

        /// <summary>
        /// Has a display entry for each of the 15 codes in All; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { OpcUa, "OPC UA server" }, { OpcDa, "OPC DA server (klasické COM)" },
            { Modbus, "Driver Modbus (TCP / RTU / ASCII)" }, { Siemens, "Driver Siemens S7" },
            { Http, "Driver HTTP / JSON (klient)" }, { Mqtt, "Driver MQTT" },
            { HttpServer, "Driver HTTP server (příjem dat)" },
            { Bacnet, "Driver BACnet/IP" }, { EthernetIp, "Driver EtherNet/IP" },
            { Historian, "Archivace (Historian)" }, { Alarms, "Alarmy" },
            { Sms, "Notifikace SMS" }, { Email, "Notifikace e-mail" },
            { Visu, "Vizualizace dat" }, { Gmp, "Režim GMP (e-podpisy, přezkum)" }
        };
    }
}
