namespace DormeLor.Api.Models
{
    /// <summary>
    /// One network interface of the server, with derived address range – for checking
    /// where the server is bound and which network it sits in.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Mask, PrefixLength, Network and the host range stay unset when the interface reports no
        /// usable mask.
        /// </summary>
        public string Mask { get; set; }
        public int PrefixLength { get; set; }
        public string Network { get; set; }
        public string FirstHost { get; set; }
        public string LastHost { get; set; }
        public string Gateway { get; set; }
    }
}
