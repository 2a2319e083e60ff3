using System;

namespace DormeLor.Config.TimeSync
{
    /// <summary>
    /// Výsledek jednoho SNTP dotazu (SntpClient.Query). Při chybě Success = false a Error.
    /// </summary>
    public sealed class SntpResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// Server as entered ("host" or "host:port").
        public string Server { get; set; }
        /// IP address that answered.
        public string Address { get; set; }
        public int Stratum { get; set; }
        /// Positive when the server is ahead of this device.
        public double OffsetMs { get; set; }
        public double DelayMs { get; set; }
        public DateTime ServerTimeUtc { get; set; }
        public DateTime CheckedUtc { get; set; }
        public string ReferenceId { get; set; }
    }
}
