using System;

namespace DormeLor.Config.TimeSync
{
    /// <summary>
    /// Serverové hodiny: systémový čas plus korekce naměřená proti NTP (TimeSyncDriver).
    /// A correction and a verification each last for the span the driver gives, so both lapse by
    /// themselves when NTP stops answering. The spans are measured on the monotonic tick count,
    /// so a step of the system clock does not extend or cut them.
    /// The clock counts as unverified only while the NTP check is enabled and no verification is
    /// in force; then alarm rows and archive samples carry the flag 256.
    /// </summary>
    public static class ServerClock
    {
        private static readonly object Lock = new object();
        private static double _correctionMs;
        private static long _correctionUntil;   // Environment.TickCount64
        private static long _verifiedUntil;
        private static volatile bool _checkEnabled;

        /// The active NTP correction in ms; 0 when none is set or it has lapsed.
        public static double ActiveCorrectionMs
        {
            get { lock (Lock) return Environment.TickCount64 < _correctionUntil ? _correctionMs : 0; }
        }

        public static DateTime UtcNow => DateTime.UtcNow.AddMilliseconds(ActiveCorrectionMs);

        public static void SetCorrection(double offsetMs, TimeSpan validFor)
        {
            lock (Lock) { _correctionMs = offsetMs; _correctionUntil = Environment.TickCount64 + (long)validFor.TotalMilliseconds; }
        }

        public static void ClearCorrection()
        {
            lock (Lock) { _correctionMs = 0; _correctionUntil = 0; }
        }

        /// Whether the NTP check is in force; with it off the time is never flagged.
        public static void SetCheckEnabled(bool enabled) => _checkEnabled = enabled;

        public static void MarkVerified(TimeSpan validFor)
        {
            lock (Lock) _verifiedUntil = Environment.TickCount64 + (long)validFor.TotalMilliseconds;
        }

        public static void MarkUnverified()
        {
            lock (Lock) _verifiedUntil = 0;
        }

        public static bool TimeUnverified
        {
            get
            {
                if (!_checkEnabled) return false;
                lock (Lock) return Environment.TickCount64 >= _verifiedUntil;
            }
        }

        /// The OPC quality to store with an archive sample, plus the flag 256 while the time is unverified (as in AlarmHistory).
        public static int ArchiveQuality(short quality) => TimeUnverified ? quality | 256 : quality;
    }
}
