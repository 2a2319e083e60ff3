namespace DormeLor.Api.Models
{
    /// <summary>
    /// Configuration for a Siemens S7 tag, as the editor posts it to /api/tags/siemens/create and
    /// /update. The raw keys match the ones GetSiemensTags returns (area, db, offset, pollIntervalMs).
    /// </summary>
    public class SiemensTagConfig
    {
        public int? ConnectionId { get; set; }
        public string OpcItemId { get; set; }
        public string ItemId { get; set; }
        public string OriginalOpcItemId { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int Rack { get; set; }
        public int Slot { get; set; }
        /// "DB14"
        public string DataBlock { get; set; }
        /// TIA address text, e.g. "DB14.DBW38".
        public string Address { get; set; }
        public string Area { get; set; }
        public int Db { get; set; }
        public int Offset { get; set; }
        public int BitNumber { get; set; } = -1;
        public string DataType { get; set; }
        public int PollIntervalMs { get; set; }
        // 1 = OPC_READABLE, 3 = read/write
        public int AccessRights { get; set; } = 1;
        public double Scale { get; set; }
        public double ScaleOffset { get; set; }
        public int StringLength { get; set; }
        public string Note { get; set; }
        public bool IsSimulated { get; set; }
        public string InitialValue { get; set; }

        /// OpcItemId when given, else ItemId.
        public string EffectiveItemId => !string.IsNullOrWhiteSpace(OpcItemId) ? OpcItemId : ItemId;
        public string EffectiveHost => (Host ?? "").Trim();
        /// The area ("DB", "M", "I", "Q" or a TIA text); null when not given.
        public string EffectiveArea => string.IsNullOrWhiteSpace(Area) ? null : Area.Trim();
        public int EffectiveOffset => Offset;
        public int EffectivePollIntervalMs => PollIntervalMs > 0 ? PollIntervalMs : 1000;

        /// Db when given, else the number in DataBlock ("DB14" gives 14), else 0.
        public int EffectiveDbNumber
        {
            get
            {
                if (Db > 0) return Db;
                string s = (DataBlock ?? "").Trim();
                if (s.StartsWith("DB", System.StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
                return int.TryParse(s, out int n) && n > 0 ? n : 0;
            }
        }
    }
}
