/*
 * Holds the state of one alarm on an OPC item: its value, limit and operator acknowledgement.
 * WithAck returns an acknowledged copy and leaves the instance it is called on as it was.
 */
namespace DormeLor.Drivers.Processing
{
    public sealed class AlarmStatusInfo
    {
        public string OpcItemId { get; set; }
        public int Level { get; set; }
        public string Type { get; set; }
        public double Value { get; set; }
        public string ValueText { get; set; }
        public System.DateTime? Since { get; set; }
        public double? Limit { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Potvrzeno operátorem.</summary>
        public bool Acked { get; set; }
        public string AckedBy { get; set; }
        public System.DateTime? AckedAt { get; set; }

        public AlarmStatusInfo WithAck(string by, System.DateTime at)
        {
            // MemberwiseClone makes a shallow copy, so only the copy gets the acknowledgement
            // fields set below.
            var a = (AlarmStatusInfo)MemberwiseClone();
            a.Acked = true;
            a.AckedBy = by;
            a.AckedAt = at;
            return a;
        }
    }
}
