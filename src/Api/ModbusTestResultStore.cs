using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DormeLor.Api.Models;

namespace DormeLor.Api;

/// <summary>
/// Last Modbus test result per device (host, port, slave), for GET
/// /api/drivers/modbus/test/results[/{key}]. Kept in memory for the life of the service.
/// </summary>
public sealed class ModbusTestResultStore
{
    private readonly Dictionary<string, ModbusTestResult> _results =
        new Dictionary<string, ModbusTestResult>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lower-case "host_port_slave", usable as a path segment (the route lower-cases it).</summary>
    public static string MakeConnectionKey(string host, int port, int slaveId)
    {
        string h = (host ?? "").Trim().ToLowerInvariant();
        var safe = new System.Text.StringBuilder(h.Length);
        foreach (char ch in h) safe.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' ? ch : '-');
        return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}", safe, port, slaveId);
    }

    public void StoreResult(ModbusTestResult result)
    {
        if (result == null) return;
        if (string.IsNullOrEmpty(result.ConnectionKey))
            result.ConnectionKey = MakeConnectionKey(result.Host, result.Port, result.SlaveId);
        lock (_results) _results[result.ConnectionKey] = result;
    }

    /// <summary>All stored results, newest first.</summary>
    public List<ModbusTestResult> GetAll()
    {
        lock (_results) return _results.Values.OrderByDescending(r => r.TestTime).ToList();
    }

    /// <summary>The result stored under the key (a trailing ".json" is ignored); null when none.</summary>
    public ModbusTestResult Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) key = key.Substring(0, key.Length - 5);
        lock (_results) return _results.TryGetValue(key, out var r) ? r : null;
    }
}
