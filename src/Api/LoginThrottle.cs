using System;
using System.Collections.Generic;

namespace DormeLor.Api;

/// <summary>
/// Lock after repeated failed logins, per key ("ip|user"): the fifth failure within 15 minutes
/// locks the key for 5 minutes. A successful login clears the key.
/// </summary>
public sealed class LoginThrottle
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    private sealed class Entry
    {
        public int Failures;
        public DateTime FirstFailure;
        public DateTime LockedUntil;
    }

    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

    /// <summary>Remaining lock in whole seconds (rounded up); 0 when the key may try.</summary>
    public int SecondsBlocked(string key)
    {
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out var e)) return 0;
            double s = (e.LockedUntil - DateTime.UtcNow).TotalSeconds;
            return s > 0 ? (int)Math.Ceiling(s) : 0;
        }
    }

    public void Success(string key)
    {
        lock (_entries) _entries.Remove(key);
    }

    /// <summary>Records a failure; true only for the failure that engages the lock.</summary>
    public bool Failure(string key)
    {
        DateTime now = DateTime.UtcNow;
        lock (_entries)
        {
            Prune(now);
            if (!_entries.TryGetValue(key, out var e)) _entries[key] = e = new Entry();
            if (e.LockedUntil > now) return false;
            if (e.Failures == 0 || now - e.FirstFailure > Window)
            {
                e.Failures = 0;
                e.FirstFailure = now;
            }
            if (++e.Failures < MaxFailures) return false;
            e.Failures = 0;
            e.LockedUntil = now + LockTime;
            return true;
        }
    }

    /// <summary>Drops keys whose lock and failure window are both over.</summary>
    private void Prune(DateTime now)
    {
        if (_entries.Count < 1000) return;
        var old = new List<string>();
        foreach (var kv in _entries)
            if (kv.Value.LockedUntil <= now && now - kv.Value.FirstFailure > Window) old.Add(kv.Key);
        foreach (var k in old) _entries.Remove(k);
    }
}
