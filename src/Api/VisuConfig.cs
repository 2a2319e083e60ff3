using System;
using System.Collections.Generic;
using DormeLor.Data;

namespace DormeLor.Api;

/// <summary>
/// Cached Visu page configuration: visible tags, alarm settings per tag, derived signals, blocks
/// and refresh interval (see RestApiServer.VisuCfg).
/// </summary>
public sealed class VisuConfig
{
    public DateTime LoadedAt;
    public List<string> Tags = new List<string>();
    /// <summary>Alarm settings row per opcItemId.</summary>
    public Dictionary<string, Dictionary<string, object>> Alarm =
        new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SignalStore.Row> Signals =
        new Dictionary<string, SignalStore.Row>(StringComparer.OrdinalIgnoreCase);
    public List<VisuStore.Block> Blocks = new List<VisuStore.Block>();
    public int IntervalMs = VisuStore.DefaultIntervalMs;
}
