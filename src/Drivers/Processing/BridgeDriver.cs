/*
 * Copies values from source tags to target tags in the address space, one rule at a time, on a
 * background thread that runs a cycle roughly every 100 ms. Reload pulls rules from the load
 * delegate and swaps the list under _sync, and Cycle takes its snapshot of active rules under the
 * same lock. Each value is converted to the target tag's data type with the rule's scale and
 * offset. It is then written through deviceWrite when ownsTag claims the target, or straight into
 * the address space together with its quality. RuleState keeps what was last sent and the last
 * error per rule, and Status reports from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DormeLor.Drivers.Core;
using DormeLor.Drivers.Gateway;

namespace DormeLor.Drivers.Processing
{
    /// <summary>Jedno pravidlo převodu uzlu na uzel: zdroj (<c>Zone.Tag</c>) → cíl (<c>Zone.Tag</c>)
    /// s volitelným škálováním (y = x·Scale + Offset).</summary>
    public sealed class BridgeRule
    {
        /// <summary>
        /// Id keys the driver's per-rule state, so rules loaded with the same Id share one
        /// RuleState.
        /// </summary>
        public int Id;
        /// <summary>
        /// Source and Target are tag names looked up in the address space each cycle; names equal
        /// ignoring case are rejected as an error.
        /// </summary>
        public string Name, Source, Target;
        /// <summary>
        /// Deadband is used only in change mode and only for numeric values; zero or less means any
        /// difference counts as a change.
        /// </summary>
        public double Scale = 1, Offset, Deadband;
        /// <summary>"change" — jen při změně (s pásmem necitlivosti) · "interval" — pevně po N ms.</summary>
        public string Mode = "change";
        /// <summary>
        /// Values below 100 are raised to 100 when the due time is checked, e.g. 50 still waits 100
        /// ms between writes.
        /// </summary>
        public int IntervalMs = 1000;
        public bool Active = true;
        public string Description;
    }

    /// <summary>Most uzel → uzel.</summary>
    public sealed class BridgeDriver : IDriver
    {
        private readonly AddressSpace _as;
        private readonly Func<List<BridgeRule>> _load;
        private readonly Func<string, bool> _ownsTag;
        private readonly Func<string, object, string> _deviceWrite;
        private List<BridgeRule> _rules = new List<BridgeRule>();
        /// <summary>
        /// Entries are created on first use in Cycle and removed by Reload once their rule Id is no
        /// longer loaded.
        /// </summary>
        private readonly Dictionary<int, RuleState> _state = new Dictionary<int, RuleState>();
        private Thread _thread;
        /// <summary>
        /// _running ends the loop, while _paused only skips cycles and leaves the loop sleeping.
        /// </summary>
        private volatile bool _running, _paused;
        private readonly object _sync = new object();
        private DriverState _driverState;
        private long _success, _errors;
        private DateTime? _lastSuccess;

        private sealed class RuleState
        {
            public bool HasLast;
            public object LastSent;
            public DateTime LastSentUtc;
            public DateTime? LastWriteUtc;
            public string LastError;
            public long Count;
            /// <summary>
            /// -1 matches no real quality, so the first quality seen for a target not owned by a
            /// device is always propagated.
            /// </summary>
            public short LastQuality = -1;
        }

        /// <param name="deviceWrite">Zápis hodnoty do tagu, který patří PLC driveru.
        /// Vrací null při úspěchu, jinak popis chyby.</param>
        public BridgeDriver(AddressSpace addressSpace, Func<List<BridgeRule>> load, Func<string, bool> ownsTag, Func<string, object, string> deviceWrite)
        { _as = addressSpace; _load = load; _ownsTag = ownsTag; _deviceWrite = deviceWrite; }

        public string Name { get { return "Bridge"; } }
        public DriverCategory Category { get { return DriverCategory.Processing; } }
        public DriverState State { get { return _driverState; } }
        public bool IsHealthy { get { return _running && _thread != null && _thread.IsAlive; } }
        public long SuccessCount { get { return Interlocked.Read(ref _success); } }
        public long ErrorCount { get { return Interlocked.Read(ref _errors); } }
        public DateTime? LastSuccessTime { get { return _lastSuccess; } }
        /// <summary>
        /// Counts active rules only, while Status lists every loaded rule.
        /// </summary>
        public int RuleCount { get { lock (_sync) return _rules.Count(r => r.Active); } }

        public void Start()
        {
            // Loading rules before the thread starts lets the first cycle see them; if loading
            // throws, the current list is kept and the thread still starts.
            Reload();
            _running = true;
            _driverState = DriverState.Running;
            _thread = new Thread(Loop) { IsBackground = true, Name = "Bridge" };
            _thread.Start();
            Console.WriteLine("[{0:HH:mm:ss.fff}] ▶ PROCESSING DRIVER:  {1}  (pravidel={2})", DateTime.Now, Name, RuleCount);
        }

        public void Reload()
        {
            List<BridgeRule> fresh;
            // A null result counts as an empty rule set; an exception is logged and leaves both
            // rules and state untouched.
            try { fresh = _load() ?? new List<BridgeRule>(); }
            catch (Exception ex) { MyOpcDaServer.Log("[Bridge] Načtení pravidel: " + ex.Message); return; }
            lock (_sync)
            {
                _rules = fresh;
                var ids = new HashSet<int>(fresh.Select(r => r.Id));
                // The keys are copied with ToList first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (var k in _state.Keys.Where(k => !ids.Contains(k)).ToList()) _state.Remove(k);
                // regenerování zápisů (změna poměru při nezměněné hodnotě)
                foreach (var s in _state.Values) s.HasLast = false;
            }
        }

        private void Loop()
        {
            while (_running)
            {
                if (!_paused)
                    try { Cycle(); }
                    catch (Exception ex) { Interlocked.Increment(ref _errors); MyOpcDaServer.Log("[Bridge] " + ex.Message); }
                // The sleep also runs when paused or after an exception, so cycles are spaced
                // about 100 ms apart.
                Thread.Sleep(100);
            }
        }

        private void Cycle()
        {
            List<BridgeRule> rules;
            // A copy is taken so that Reload can replace _rules while this cycle iterates.
            lock (_sync) rules = _rules.Where(r => r.Active).ToList();
            var now = DateTime.UtcNow;
            foreach (var r in rules)
            {
                RuleState st;
                lock (_sync) { if (!_state.TryGetValue(r.Id, out st)) _state[r.Id] = st = new RuleState(); }
                var src = _as.GetTag(r.Source);
                var dst = _as.GetTag(r.Target);
                // Missing tags only record LastError, and the rule is tried again on the next
                // cycle.
                if (src == null) { st.LastError = "Zdrojový tag neexistuje."; continue; }
                if (dst == null) { st.LastError = "Cílový tag neexistuje."; continue; }
                if (string.Equals(r.Source, r.Target, StringComparison.OrdinalIgnoreCase)) { st.LastError = "Zdroj a cíl jsou stejný tag."; continue; }
                var owned = _ownsTag(r.Target);
                // Below 192 no value is sent. For a target not owned by a device, the source
                // quality is copied once per change, e.g. a source dropping to 0 sets the target
                // to 0 and later cycles at 0 do nothing.
                if (src.Quality < 192)
                { if (!owned && st.LastQuality != src.Quality) { _as.SetQuality(r.Target, src.Quality); st.LastQuality = src.Quality; } continue; }
                object v; string cerr;
                // A failed conversion records its message but does not raise the error counter.
                if (!Convert(src.Value, dst.DataType, r, out v, out cerr)) { st.LastError = cerr; continue; }
                // LastSentUtc starts at DateTime.MinValue, so an interval rule is due on its first
                // cycle. Change mode is due when nothing was sent since the last Reload, when the
                // value moved past the deadband, or when a target not owned by a device is not yet
                // back at quality 192.
                var due = r.Mode == "interval" ? (now - st.LastSentUtc).TotalMilliseconds >= Math.Max(100, r.IntervalMs)
                                               : (!st.HasLast || Changed(st.LastSent, v, r.Deadband) || (!owned && st.LastQuality != 192));
                if (!due) continue;
                // Sent state is recorded before the write, so after a failed device write a
                // change-mode rule waits for a new value or a Reload before trying again.
                st.HasLast = true; st.LastSent = v; st.LastSentUtc = now;
                if (owned)
                {
                    var err = _deviceWrite(r.Target, v);
                    // Only null and that exact marker count as success; any other text is stored
                    // as the rule error and counted.
                    if (err != null && err != "__not_owned__") { st.LastError = err; Interlocked.Increment(ref _errors); continue; }
                }
                else
                {
                    _as.WriteValue(r.Target, v, null);
                    _as.SetQuality(r.Target, 192);
                }
                st.LastQuality = 192; st.LastWriteUtc = now; st.LastError = null; st.Count++;
                Interlocked.Increment(ref _success);
                _lastSuccess = now;
            }
        }

        /// <summary>
        /// With deadband 0.5 and last value 10: 10.4 gives |0.4| ≤ 0.5 and is unchanged, while 10.6
        /// is changed. Bools and non-numeric values are compared as text.
        /// </summary>
        private static bool Changed(object last, object now, double deadband)
        {
            if (last == null || now == null) return !Equals(last, now);
            double a, b;
            if (Num(last, out a) && Num(now, out b) && !(last is bool) && !(now is bool))
                return Math.Abs(a - b) > Math.Max(0, deadband) || (deadband <= 0 && a != b);
            return !string.Equals(Payload.ToText(last), Payload.ToText(now), StringComparison.Ordinal);
        }
        private static bool Num(object v, out double d)
        {
            d = 0; if (v == null || v is string) return false;
            try { d = System.Convert.ToDouble(v, CultureInfo.InvariantCulture); return true; } catch { return false; }
        }

        private static bool Convert(object v, VarEnum target, BridgeRule r, out object result, out string err)
        {
            // Reuses ValueConverter by building a GatewayTag from the target type and the rule's
            // Scale and Offset.
            var g = new GatewayTag { Type = target, Scale = r.Scale, Offset = r.Offset };
            // A bool becomes 1.0 or 0.0 unless the target is a bool or a string, so it can be
            // scaled like a number.
            if (v is bool && target != VarEnum.VT_BOOL && target != VarEnum.VT_BSTR) v = ((bool)v) ? 1.0 : 0.0;
            if (v is float f) v = (double)f;
            return ValueConverter.TryConvert(v, g, out result, out err);
        }

        /// <summary>
        /// One entry per loaded rule, inactive ones included. A rule with no state yet gets count
        /// 0, empty texts and a null lastWrite; write times use the round-trip "o" format.
        /// </summary>
        public List<Dictionary<string, object>> Status()
        {
            var list = new List<Dictionary<string, object>>();
            lock (_sync)
                foreach (var r in _rules)
                {
                    RuleState s; _state.TryGetValue(r.Id, out s);
                    list.Add(new Dictionary<string, object> {
                        { "id", r.Id }, { "count", s == null ? 0L : s.Count },
                        { "lastValue", s == null || s.LastSent == null ? "" : Payload.ToText(s.LastSent) },
                        { "lastWrite", s == null || s.LastWriteUtc == null ? (string)null : s.LastWriteUtc.Value.ToString("o") },
                        { "error", s == null ? "" : (s.LastError ?? "") } });
                }
            return list;
        }

        public void Pause() { _paused = true; _driverState = DriverState.Paused; }
        public void Resume() { _paused = false; _driverState = DriverState.Running; }
        /// <summary>
        /// Waits at most one second for the loop to notice _running and exit.
        /// </summary>
        public void Stop() { _running = false; _driverState = DriverState.Stopped; _thread?.Join(1000); }
        public void Dispose() { Stop(); }
    }
}
