/*
 * Plain data holder describing one driver: its type, name, enabled flag, tag count and status
 * text.
 */
namespace DormeLor.Api.Models
{
    /// <summary>
    /// Information about a driver
    /// </summary>
    public class DriverInfo
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int TagCount { get; set; }
        public string Status { get; set; }
    }
}
