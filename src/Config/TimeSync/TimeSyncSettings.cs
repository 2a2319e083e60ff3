/*
 * Holds the settings for periodic NTP time synchronization. Load reads them from the ntp.* system
 * settings of a ConfigDatabase, parsing booleans and integers leniently and clamping the
 * intervals, and Save writes them back as normalized text. Servers keeps the raw text as entered,
 * while ServerList splits it into a list of distinct names; Save stores that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DormeLor.Config.TimeSync
{
    /// <summary>
    /// Nastavení periodické synchronizace času. Perzistence v konfigurační
    /// databázi přes systémová nastavení (klíče ntp.*).
    /// </summary>
    public sealed class TimeSyncSettings
    {
        public bool Enabled { get; set; }
        /// Více serverů oddělených čárkou/středníkem/mezerou.
        public string Servers { get; set; } = "pool.ntp.org";
        /// Perioda dotazu v sekundách (při načtení omezena na 16–86400 s).
        public int IntervalSec { get; set; } = 64;
        /// Maximální odchylka v ms (při načtení omezena na 1–3600000).
        public int MaxOffsetMs { get; set; } = 1000;
        /// Korekce časových značek hodnot.
        public bool CorrectTimestamps { get; set; }

        /// <summary>
        /// Splits on commas, semicolons and whitespace, drops empty entries and removes
        /// case-insensitive duplicates. For example, "srv1; srv2,SRV1" gives srv1 and srv2.
        /// </summary>
        public IList<string> ServerList
        {
            get
            {
                return (Servers ?? "").Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public const string DefaultServers = "pool.ntp.org";
        public const int MinIntervalSec = 16;

        public static TimeSyncSettings Load(ConfigDatabase db)
        {
            TimeSyncSettings s = new TimeSyncSettings();
            // Without a database, the defaults are returned: disabled, 64 s interval and 1000 ms
            // maximum offset.
            if (db == null) return s;
            s.Enabled = Bool(db.GetSystemSetting("ntp.enabled", "false"));
            // A null setting falls back to the default server text.
            s.Servers = db.GetSystemSetting("ntp.servers", DefaultServers) ?? DefaultServers;
            // Text is parsed first and then clamped. For example, "5" becomes 16, "100000" becomes
            // 86400, and "abc" falls back to 64.
            s.IntervalSec = Clamp(Int(db.GetSystemSetting("ntp.intervalSec", "64"), 64), MinIntervalSec, 86400);
            s.MaxOffsetMs = Clamp(Int(db.GetSystemSetting("ntp.maxOffsetMs", "1000"), 1000), 1, 3600000);
            s.CorrectTimestamps = Bool(db.GetSystemSetting("ntp.correctTimestamps", "false"));
            return s;
        }

        public void Save(ConfigDatabase db)
        {
            // Values are written without clamping; Load clamps them when they are read back. The
            // server text is rewritten from ServerList joined with ", ", so duplicates and mixed
            // separators are not stored.
            db.SetSystemSetting("ntp.enabled", Enabled ? "true" : "false", "Cas");
            db.SetSystemSetting("ntp.servers", string.Join(", ", ServerList), "Cas");
            db.SetSystemSetting("ntp.intervalSec", IntervalSec.ToString(CultureInfo.InvariantCulture), "Cas");
            db.SetSystemSetting("ntp.maxOffsetMs", MaxOffsetMs.ToString(CultureInfo.InvariantCulture), "Cas");
            db.SetSystemSetting("ntp.correctTimestamps", CorrectTimestamps ? "true" : "false", "Cas");
        }

        /// <summary>
        /// After trimming, only "true", "1" or "yes" in any letter case count as true; anything
        /// else, including null, is false.
        /// </summary>
        private static bool Bool(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "yes";
        }
        /// <summary>
        /// Parses with the invariant culture and allows a leading sign; null, blank or non-numeric
        /// text returns def.
        /// </summary>
        private static int Int(string v, int def)
        {
            int x;
            return int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : def;
        }
        /// <summary>
        /// Expects min ≤ max; a value outside the range is moved to the nearest bound.
        /// </summary>
        public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
    }
}
