/*
 * Holds the status snapshot as plain settable properties and has no logic of its own. TagsByDriver
 * holds per-key tag counts keyed by string, and Addresses holds a list of NetworkAdapterInfo
 * entries.
 */
using System.Collections.Generic;
using DormeLor.Api.Models;

namespace DormeLor.Api;

/// <summary>Body of GET /api/status. Host and path details are filled only for a signed-in caller.</summary>
public sealed class StatusResponse
{
    public string Status { get; set; }
    public int TotalTags { get; set; }
    public int ActiveDrivers { get; set; }
    /// <summary>
    /// Counted in whole seconds and held as a long.
    /// </summary>
    public long UptimeSeconds { get; set; }
    public Dictionary<string, int> TagsByDriver { get; set; }
    public string Product { get; set; }
    public string Version { get; set; }
    public string Vendor { get; set; }
    public string LicenseMode { get; set; }
    public string LicenseStatus { get; set; }
    public string ServerHost { get; set; }
    public bool InContainer { get; set; }
    public string RunMode { get; set; }
    public int ProcessId { get; set; }
    public string ExePath { get; set; }
    public string DatabasePath { get; set; }
    public List<NetworkAdapterInfo> Addresses { get; set; }
}
