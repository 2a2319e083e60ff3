/*
 * Plain data holder for one HTTP-polled tag: request URL and method, JSON path, polling interval,
 * scale, offset and data type.
 */
namespace DormeLor.Api.Models
{
    /// <summary>
    /// Configuration for an HTTP tag
    /// </summary>
    public class HttpTagConfig
    {
        public string OpcItemId { get; set; }
        public string Url { get; set; }
        public string Method { get; set; }
        public string JsonPath { get; set; }
        public int PollIntervalMs { get; set; }
        public double Scale { get; set; }
        public double Offset { get; set; }
        public string DataType { get; set; }
    }
}
