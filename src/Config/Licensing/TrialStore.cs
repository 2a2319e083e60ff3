/*
 * Keeps the trial start and last-seen times in two copies: a file in the data directory, plus the
 * registry on Windows or a file under /var/lib elsewhere. Each copy is a versioned text record
 * signed with HMAC-SHA256. Load merges the valid copies, flags Tampered when a present copy fails
 * verification, and writes both back, while Touch only moves last-seen forward. LicenseService
 * reads the three properties to decide trial eligibility and clock-back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DormeLor.Config.Licensing
{
    sealed class TrialStore
    {
        private const string RegPath = @"SOFTWARE\brirevan\INDUSTRY";
        private const string RegValue = "TrialState";
        private const string LinuxSecondStore = "/var/lib/.brirevan-industry-trial";

        private readonly string _filePath;

        public DateTime StartUtc { get; private set; }
        public DateTime LastSeenUtc { get; private set; }
        public bool Tampered { get; private set; }
        public TrialStore(string dataDir) { _filePath = Path.Combine(dataDir, "license.state"); }

        /// <summary>
        /// Takes the earliest start and the latest last-seen across the valid copies. If the file
        /// holds start S1 and the second store holds an earlier S2, the start is S2, so deleting
        /// one copy does not restart the trial.
        /// </summary>
        public void Load(DateTime nowUtc)
        {
            DateTime? bestStart = null, bestSeen = null;
            bool anyValid = false;
            foreach (string raw in new[] { ReadFile(), ReadRegistry() })
            {
                if (string.IsNullOrEmpty(raw)) continue;        // unreadable object -> abstain
                if (TryDecode(raw, out DateTime s, out DateTime l))
                {
                    anyValid = true;
                    if (!bestStart.HasValue || s < bestStart.Value) bestStart = s;
                    if (!bestSeen.HasValue || l > bestSeen.Value) bestSeen = l;
                }
                else
                {
                    Tampered = true;                            // record(s) present but forged
                }
            }
            // Only when neither copy exists at all does a fresh trial start now.
            if (!anyValid && !Tampered)
            {
                bestStart = nowUtc;
                bestSeen = nowUtc;
            }
            // A forged record with no valid copy backdates the start by a year, so the trial has
            // already ended. Save then rewrites both copies with valid signatures, so the next
            // start reads that backdated start.
            StartUtc = bestStart ?? nowUtc.AddYears(-1);
            LastSeenUtc = bestSeen ?? nowUtc;
            Save();
        }

        /// <summary>
        /// Never moves backward, so setting the clock back cannot lower LastSeenUtc, and it writes
        /// only when the value advances.
        /// </summary>
        public void Touch(DateTime nowUtc)
        {
            if (nowUtc > LastSeenUtc) { LastSeenUtc = nowUtc; Save(); }
        }

        /// <summary>
        /// Both writes are best effort and their errors are ignored.
        /// </summary>
        private void Save()
        {
            string s = Encode(StartUtc, LastSeenUtc);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllText(_filePath, s, Encoding.ASCII);
            }
            catch { }
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    File.WriteAllText(LinuxSecondStore, s, Encoding.ASCII);
                    return;
                }
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                using (var sub = key.CreateSubKey(RegPath))
                    sub?.SetValue(RegValue, s, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }

        private string ReadFile()
        {
            try { return File.Exists(_filePath) ? File.ReadAllText(_filePath, Encoding.ASCII).Trim() : null; }
            catch { return null; }
        }

        private static string ReadRegistry()
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                    return File.Exists(LinuxSecondStore) ? File.ReadAllText(LinuxSecondStore, Encoding.ASCII).Trim() : null;
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                using (var sub = key.OpenSubKey(RegPath))
                    return sub?.GetValue(RegValue) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// The record is "v1|startTicks|seenTicks|MAC", where MAC is the upper-case hex HMAC of the
        /// body.
        /// </summary>
        private static string Encode(DateTime start, DateTime seen)
        {
            string body = string.Format(CultureInfo.InvariantCulture, "v1|{0}|{1}", start.Ticks, seen.Ticks);
            return body + "|" + Mac(body);
        }

        /// <summary>
        /// Splits at the last '|' and compares the MAC ordinally, so even a case change fails. The
        /// body then needs exactly three fields starting with "v1". Out-of-range ticks make the
        /// DateTime constructor throw, which yields false.
        /// </summary>
        private static bool TryDecode(string raw, out DateTime start, out DateTime seen)
        {
            start = seen = DateTime.MinValue;
            int cut = raw.LastIndexOf('|');
            if (cut < 0) return false;
            string body = raw.Substring(0, cut);
            if (!string.Equals(Mac(body), raw.Substring(cut + 1), StringComparison.Ordinal)) return false;

            var p = body.Split('|');
            if (p.Length != 3 || p[0] != "v1"
                || !long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long s)
                || !long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                return false;
            try
            {
                start = new DateTime(s, DateTimeKind.Utc);
                seen = new DateTime(l, DateTimeKind.Utc);
                return true;
            }
            catch { return false; }
        }

        private static string Mac(string body)
        {
            using (var hmac = new HMACSHA256(HmacKey))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(body))).Replace("-", "");
        }

        private static readonly byte[] HmacKey = Encoding.ASCII.GetBytes("<TRIAL_STATE_HMAC_KEY>");
    }
}
