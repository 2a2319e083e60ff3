/*
 * Holds a mutable snapshot of one archive target's state for the Drivers tab and web UI; it is a
 * plain bag of settable properties with no logic, defaults or validation of its own.
 */
namespace DormeLor.Drivers.Output
{
    /// <summary>
    /// Stav jednoho cíle archivace pro Drivers tab / web UI.
    /// </summary>
    public sealed class ArchiveTargetStatus
    {
        public string? Kind { get; set; }
        public string? Description { get; set; }
        public bool Enabled { get; set; }
        public bool Online { get; set; }
        public int QueueDepth { get; set; }
        public long Written { get; set; }
        public long Dropped { get; set; }
        public long FailedBatches { get; set; }
        public DateTime? LastWriteUtc { get; set; }
        public string? LastError { get; set; }
        public string? Tunnel { get; set; }
    }
}
