/*
 * Maps messages from gateway connections onto address-space tags for input drivers, with derived
 * classes opening and closing the actual connections. Derived classes call ApplyMessage with each
 * received body, which parses the body at most once per format, writes converted values and
 * qualities, records per-tag results and, if enabled, creates new tags through the learner
 * delegate. Start also runs a one-second timer that calls CheckStale, which lowers the quality of
 * tags whose last successful update is older than the connection's stale limit. Connection state,
 * the item lookup and per-tag state are dictionaries guarded by Sync, and the web-facing members
 * build copies of them under that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DormeLor.Drivers.Core;

namespace DormeLor.Drivers.Gateway;

public abstract class GatewayDriverBase : IDriver
{
    public const short QualityCommFailure = 24;
    /// <summary>
    /// CheckStale sets this quality on tags that still have quality 192 but whose last successful
    /// update is older than the stale limit.
    /// </summary>
    public const short QualityLastKnown = 20;

    /// <summary>
    /// Capture cuts bodies longer than MaxCapture characters and keeps at most CapturePerConnection
    /// messages per connection, newest first.
    /// </summary>
    private const int MaxCapture = 65536;
    private const int CapturePerConnection = 5;

    protected readonly AddressSpace AddressSpace;
    protected readonly GatewayTagLearner Learner;
    protected readonly object Sync = new();

    /// <summary>
    /// SetConnections replaces the whole list under Sync, and it is never null after construction
    /// because a null argument becomes an empty list.
    /// </summary>
    protected List<GatewayConnection> Connections;
    /// <summary>
    /// Keyed by connection Id. Entries survive SetConnections, so a connection keeps its counters
    /// and captured messages across a reload, and Reload removes only Ids that are no longer
    /// configured.
    /// </summary>
    private readonly Dictionary<int, ConnState> _state = new();
    /// <summary>
    /// Maps item id to tag, ignoring case. SetConnections rebuilds it from scratch, LearnTags adds
    /// to it, and HasTag, FindTag, RemoveTag and WriteTag read it.
    /// </summary>
    private readonly Dictionary<string, GatewayTag> _byItem = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last update time, error and raw text per item id. SetTagOk and SetTagError create
    /// entries on first use, and a reload does not clear them.
    /// </summary>
    private readonly Dictionary<string, TagState> _tagState = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _staleTimer;
    /// <summary>
    /// Volatile because Start, Stop, Pause and the stale-timer thread read and write these flags
    /// from different threads.
    /// </summary>
    private volatile DriverState _driverState = DriverState.Stopped;
    private volatile bool _paused;
    /// <summary>
    /// Changed with Interlocked and read with Interlocked.Read, so the 64-bit counters are never
    /// read half-written.
    /// </summary>
    private long _success;
    private long _errors;
    private DateTime? _lastSuccess;

    protected GatewayDriverBase(List<GatewayConnection> connections, AddressSpace addressSpace, GatewayTagLearner? learner)
    {
        AddressSpace = addressSpace;
        Learner = learner!;
        SetConnections(connections ?? new List<GatewayConnection>());
    }

    // ---------- konfigurace ----------------------------------------------

    private void SetConnections(List<GatewayConnection> conns)
    {
        lock (Sync)
        {
            Connections = conns;
            _byItem.Clear();
            foreach (var c in conns)
            {
                // An existing state is kept, so a connection reloaded with the same Id keeps its
                // counters, status and captured messages.
                if (!_state.ContainsKey(c.Id)) _state[c.Id] = new ConnState();
                // Two tags whose item ids differ only in case share one key, and the tag added
                // later wins.
                foreach (var t in c.Tags) _byItem[t.ItemId] = t;
            }
        }
        // Poll intervals are pushed to the address space after the lock is released, and this step
        // is skipped when there is no address space.
        if (AddressSpace != null)
        {
            foreach (var c in conns)
                foreach (var t in c.Tags) AddressSpace.SetPollInterval(t.ItemId, TagPollInterval(c));
        }
    }

    protected abstract void StartConnections();
    protected abstract void StopConnections();
    public abstract string Name { get; }

    /// <summary>Datový typ navrhovaný pro nový tag z hodnoty v brance.</summary>
    protected virtual string SuggestDataType(GatewayConnection c, string path, object? value)
        => Payload.SuggestDataType(value);

    /// <summary>
    /// Interval dotazování tagu: u HTTP připojení jeho interval, jinak 0.
    /// </summary>
    protected virtual int TagPollInterval(GatewayConnection c)
        => c.Type == "Http" ? c.PollIntervalMs : 0;

    /// <summary>
    /// Must return null on success or an error text; WriteTag returns that result unchanged and
    /// turns any exception into its message.
    /// </summary>
    protected abstract string WriteToDevice(GatewayConnection c, GatewayTag tag, string value);

    // =============================================================
    //  IDriver
    // =============================================================

    public DriverCategory Category => DriverCategory.Input;
    public DriverState State => _driverState;
    public bool IsHealthy => _driverState == DriverState.Running;
    public long SuccessCount => Interlocked.Read(ref _success);
    public long ErrorCount => Interlocked.Read(ref _errors);
    public DateTime? LastSuccessTime => _lastSuccess;
    protected bool Paused => _paused;

    public void Start()
    {
        // Start does nothing only while the driver is Running; a driver in the Paused or Error
        // state goes through the full start again.
        if (_driverState == DriverState.Running) return;
        int tags;
        lock (Sync) tags = Connections.Sum(c => c.Tags.Count);
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ▶ INPUT DRIVER:  {Name}  (connections={Connections.Count}, tags={tags})");
        _driverState = DriverState.Running;
        // The timer first fires after one second and then every second, and the catch logs any
        // exception so the callback itself never throws.
        _staleTimer = new Timer(_ =>
        {
            try { CheckStale(); }
            catch (Exception ex) { Log("Kontrola stáří dat: " + ex.Message); }
        }, null, 1000, 1000);
        // State becomes Running before StartConnections, so a failure there leaves the driver in
        // Error while the stale timer keeps running.
        try { StartConnections(); }
        catch (Exception ex) { _driverState = DriverState.Error; Log("Start: " + ex.Message); }
    }

    public void Stop()
    {
        if (_driverState == DriverState.Stopped) return;
        // State is set first, so a repeated Stop returns at the check above.
        _driverState = DriverState.Stopped;
        _staleTimer?.Dispose();
        _staleTimer = null;
        try { StopConnections(); } catch (Exception ex) { Log("Stop: " + ex.Message); }
        // Only status and detail are reset; counters and captured messages stay available to
        // StatusOf and CapturedMessages.
        lock (Sync) foreach (var st in _state.Values) { st.Status = "stopped"; st.Detail = ""; }
    }

    /// <summary>
    /// Pause does not stop any connection here. It sets the flag that derived classes can read
    /// through Paused and that makes CheckStale return early.
    /// </summary>
    public void Pause() { _paused = true; _driverState = DriverState.Paused; }
    public void Resume() { _paused = false; _driverState = DriverState.Running; }
    public void Dispose() => Stop();

    /// <summary>
    /// Načte novou konfiguraci. Běžící připojení se zastaví a po načtení
    /// znovu spustí.
    /// </summary>
    public void Reload(List<GatewayConnection> connections)
    {
        // Paused counts as running, so a paused driver gets its connections restarted but stays
        // paused, because _paused is left unchanged.
        bool wasRunning = _driverState == DriverState.Running || _driverState == DriverState.Paused;
        if (wasRunning)
        {
            try { StopConnections(); } catch (Exception ex) { Log("Reload stop: " + ex.Message); }
        }
        SetConnections(connections ?? new List<GatewayConnection>());
        // stavy připojení, která zmizela, pryč
        lock (Sync)
        {
            // SetConnections has already added states for new Ids, so this step only removes
            // states whose Id is no longer configured.
            var ids = new HashSet<int>(Connections.Select(c => c.Id));
            foreach (var k in _state.Keys.Where(k => !ids.Contains(k)).ToList()) _state.Remove(k);
        }
        if (wasRunning)
        {
            try { StartConnections(); } catch (Exception ex) { Log("Reload start: " + ex.Message); }
        }
        int tags;
        lock (Sync) tags = Connections.Sum(c => c.Tags.Count);
        Log($"Konfigurace načtena znovu: {Connections.Count} připojení, {tags} tagů");
    }

    protected void Log(string msg) => MyOpcDaServer.Log($"[{Name}] {msg}");

    // =============================================================
    //  stav připojení a tagů
    // =============================================================

    protected ConnState StateOf(GatewayConnection c)
    {
        lock (Sync)
        {
            // Creates the state on first use, so callers never get null, even for a connection
            // that is not in Connections.
            if (!_state.TryGetValue(c.Id, out var st)) _state[c.Id] = st = new ConnState();
            return st;
        }
    }

    protected void SetStatus(GatewayConnection c, string status, string detail = "")
    {
        var st = StateOf(c);
        bool changed;
        lock (Sync)
        {
            // A repeated error with a different detail counts as a change, so the new reason is
            // logged. For example, a second identical "running" logs nothing, but error "timeout"
            // followed by error "refused" logs again.
            changed = st.Status != status || (status == "error" && st.Detail != detail);
            st.Status = status;
            st.Detail = detail ?? "";
            // Every error increments both this connection's counter and the driver-wide _errors,
            // whether or not it is logged.
            if (status == "error") { st.LastErrorUtc = DateTime.UtcNow; st.Errors++; }
        }
        if (status == "error") Interlocked.Increment(ref _errors);
        // Only changes into error or running are logged; statuses such as waiting or stopped
        // change silently.
        if (changed && (status == "error" || status == "running"))
            Log($"{c.Name} → {(status == "running" ? "OK" : "CHYBA")}{(string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")}");
    }

    /// <summary>Uloží přijatou zprávu do zobrazovací paměti (max. 5).</summary>
    protected void Capture(GatewayConnection c, string topic, string source, string? contentType, string? body)
    {
        var st = StateOf(c);
        // For example, a 70000-character body is stored as its first 65536 characters with
        // Truncated set, and a null body stays null.
        var msg = new GatewayMessage
        {
            TimeUtc = DateTime.UtcNow,
            Topic = topic,
            Source = source,
            ContentType = contentType,
            Body = body != null && body.Length > MaxCapture ? body[..MaxCapture] : body,
            Truncated = body != null && body.Length > MaxCapture
        };
        lock (Sync)
        {
            // New messages go in at the head and are trimmed from the tail, so the list keeps the
            // newest five.
            st.Captured.AddFirst(msg);
            while (st.Captured.Count > CapturePerConnection) st.Captured.RemoveLast();
        }
    }

    /// <summary>Nastaví kvalitu tagů připojení (např. při výpadku komunikace).</summary>
    protected void MarkTags(GatewayConnection c, short quality, Func<GatewayTag, bool>? filter = null)
    {
        List<GatewayTag> tags;
        // The tag list is copied under Sync so the address-space calls run without holding the
        // lock.
        lock (Sync) tags = c.Tags.ToList();
        foreach (var t in tags)
            if (filter == null || filter(t))
                AddressSpace.SetQuality(t.ItemId, quality);
    }

    /// <summary>
    /// Dekóduje zprávu a uloží hodnoty do tagů. Neznámé pole vytvoří nový tag
    /// (je-li autoTags povoleno). Vrací počet zpracovaných tagů.
    /// </summary>
    protected int ApplyMessage(GatewayConnection c, string? body, string contentType, string topic,
        Func<GatewayTag, bool>? tagFilter, string autoPrefix)
    {
        // Times the whole apply, including tag learning, and the result is stored as the
        // connection's LastDurationMs.
        var sw = Stopwatch.StartNew();
        var st = StateOf(c);
        List<GatewayTag> tags;
        // Only tags that pass tagFilter are written; a null filter selects every tag of the
        // connection.
        lock (Sync) tags = c.Tags.Where(t => tagFilter == null || tagFilter(t)).ToList();

        // každý formát se deserializuje jen jednou a až když je potřeba
        var cache = new Dictionary<PayloadFormat, Payload?>();
        // Holds the message of the latest failed parse. It becomes the tag error for tags of that
        // format, and it is the only reason the connection is switched to error below.
        string? parseError = null;
        Payload? Get(PayloadFormat f)
        {
            // A failed parse is cached as null as well, so a body that does not parse in a given
            // format is not parsed again for each tag.
            if (cache.TryGetValue(f, out var v)) return v;
            v = Payload.Parse(body, f, contentType, out var err);
            if (v == null) parseError = err;
            return cache[f] = v;
        }

        int ok = 0, failed = 0;
        foreach (var tag in tags)
        {
            // A tag whose format is Auto (every learned tag) takes the connection's format. For
            // example, an Auto tag on a Text connection is read through the Text parse.
            var p = Get(tag.Format != PayloadFormat.Auto ? tag.Format : c.Format);
            if (p == null)
            {
                // When the body cannot be parsed, the tag gets quality 0 and the parse message,
                // and it counts as failed.
                AddressSpace.SetQuality(tag.ItemId, 0);
                SetTagError(tag, parseError, null);
                failed++;
                continue;
            }
            if (!p.TryGet(tag.Path, out var raw, out var getErr))
            {
                // A missing path sets quality 0 and counts as failed only without a filter. With a
                // filter, the tag keeps its previous value and quality and only records the error.
                if (tagFilter == null) { AddressSpace.SetQuality(tag.ItemId, 0); failed++; }
                SetTagError(tag, getErr, null);
                continue;
            }
            if (!ValueConverter.TryConvert(raw, tag, out var value, out var convErr))
            {
                AddressSpace.SetQuality(tag.ItemId, 0);
                // The raw text is stored with the error, so StatusOf can show what arrived when
                // conversion failed.
                SetTagError(tag, convErr, Payload.ToText(raw));
                failed++;
                continue;
            }
            // A WriteValue that throws is recorded for that tag and does not stop the remaining
            // tags.
            try
            {
                AddressSpace.WriteValue(tag.ItemId, value);
                AddressSpace.SetQuality(tag.ItemId, 192);
                SetTagOk(tag, Payload.ToText(raw));
                ok++;
            }
            catch (Exception ex) { SetTagError(tag, ex.Message, Payload.ToText(raw)); failed++; }
        }

        // Learning always parses with the connection's format, and the tags it creates add to ok
        // even though they were not in the selected list.
        if (c.B("autoTags", false) && Learner != null)
        {
            var p = Get(c.Format);
            if (p != null)
                ok += LearnTags(c, st, p, topic, autoPrefix);
        }

        // The message is counted and timed before the error check below, so a message that fails
        // still increments Messages.
        lock (Sync)
        {
            st.Messages++;
            st.LastMessageUtc = DateTime.UtcNow;
            st.LastDurationMs = sw.Elapsed.TotalMilliseconds;
        }
        // The connection switches to error only when every selected tag failed and a parse error
        // was recorded. For example, three tags that fail because the body does not parse give
        // error and return 0, while misses or conversion failures alone do not.
        if (tags.Count > 0 && failed == tags.Count && parseError != null)
        {
            SetStatus(c, "error", parseError);
            return 0;
        }
        // Every other outcome counts as a driver-wide success, including partial failure and a
        // connection with no tags.
        Interlocked.Increment(ref _success);
        _lastSuccess = DateTime.UtcNow;
        return ok;
    }

    /// <summary>Vytvoří tagy pro neznámé dvojice cesta+téma. Vrací počet nově
    /// vytvořených tagů (dostanou hodnotu z téhož cyklu, lze-li ji převést).</summary>
    private int LearnTags(GatewayConnection c, ConnState st, Payload p, string topic, string autoPrefix)
    {
        // maxAutoTags defaults to 200 and is raised to at least 1.
        int limit = Math.Max(1, c.I("maxAutoTags", 200));
        HashSet<string> known, used;
        lock (Sync)
        {
            // Keys join topic and path with a \x01 separator, so the same path under two topics is
            // learned as two tags.
            known = new HashSet<string>(c.Tags.Select(t => t.Topic + "\x01" + t.Path), StringComparer.OrdinalIgnoreCase);
            used = new HashSet<string>(c.Tags.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        }
        int ok = 0;
        foreach (var kv in p.Flatten())
        {
            if (known.Contains(topic + "\x01" + kv.Key)) continue;
            // Only leaf values become tags; nested objects and lists from Flatten are skipped.
            if (kv.Value is System.Collections.IDictionary || kv.Value is System.Collections.IList) continue;
            int auto;
            // Counted again for each candidate because c.Tags grows inside this loop.
            lock (Sync) auto = c.Tags.Count(t => t.AutoCreated);
            if (auto >= limit)
            {
                // The limit is logged once per connection state, because AutoLimitLogged is never
                // reset here.
                if (!st.AutoLimitLogged) { st.AutoLimitLogged = true; Log($"{c.Name}: dosažen limit automatických tagů ({limit})."); }
                break;
            }
            var name = UniqueName(TagNameFrom(autoPrefix, p.Format, kv.Key), used);
            var tag = Learner(c, name, kv.Key, topic, SuggestDataType(c, kv.Key, kv.Value));
            // A null tag from the learner stops learning for the rest of this message.
            if (tag == null) break;
            used.Add(tag.Name);
            known.Add(topic + "\x01" + kv.Key);
            // The tag joins the connection's list and the lookup under Sync, so ApplyMessage
            // matches it on the next message.
            lock (Sync) { c.Tags.Add(tag); _byItem[tag.ItemId] = tag; st.AutoCreated++; }

            // The tag is registered and gets its first value only when conversion succeeds, but it
            // still counts in ok and AutoCreated when conversion fails.
            if (ValueConverter.TryConvert(kv.Value, tag, out var v, out var err))
            {
                // Writable tags are registered with a different access flag than read-only ones.
                AddressSpace.RegisterTag(tag.ItemId, v, tag.Type, "", tag.Writable ? 0x03 : 0x01);
                AddressSpace.SetPollInterval(tag.ItemId, TagPollInterval(c));
                AddressSpace.WriteValue(tag.ItemId, v);
                AddressSpace.SetQuality(tag.ItemId, 192);
                SetTagOk(tag, Payload.ToText(kv.Value));
            }
            ok++;
            Log($"{c.Name}: nový tag {tag.ItemId} ← {(string.IsNullOrEmpty(topic) ? "" : topic + " ")}{kv.Key}");
        }
        return ok;
    }

    /// <summary>
    /// For example, prefix "mqtt" with the non-text path "sensors.temp-1" gives
    /// "mqtt_sensors_temp_1". An empty result becomes "value", a leading digit gets a "v" in front,
    /// and the name is cut to 80 characters.
    /// </summary>
    public static string TagNameFrom(string prefix, PayloadFormat f, string path)
    {
        var p = path ?? "";
        // u textového formátu je cesta regulární výraz '^\s*název\s*[:=]' —
        // tag dostane jen název z první skupiny, ne celý výraz
        if (f == PayloadFormat.Text)
        {
            // Matches paths that begin literally with ^\s* and captures up to \s*[:=], so
            // "^\s*Temp\s*[:=]" yields "Temp" after Unescape. A text path that does not match has
            // "line:" replaced, so "line:3" becomes "line3".
            var m = System.Text.RegularExpressions.Regex.Match(p, @"^\^\\s\*(.+?)\\s\*\[:=\]");
            p = m.Success ? System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value) : p.Replace("line:", "line");
        }
        var name = (string.IsNullOrEmpty(prefix) ? "" : prefix + "_") + p;
        // Runs of disallowed characters become one underscore and edge underscores are trimmed,
        // then underscores already doubled in the source are collapsed.
        name = System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9_]+", "_").Trim('_');
        name = System.Text.RegularExpressions.Regex.Replace(name, "_{2,}", "_");
        if (name.Length == 0) name = "value";
        if (char.IsDigit(name[0])) name = "v" + name;
        return name.Length > 80 ? name[..80] : name;
    }

    /// <summary>
    /// Appends _2, _3 and so on until a free name is found, so with "temp" and "temp_2" taken it
    /// returns "temp_3". Whether a name is taken follows the set's comparer, which LearnTags makes
    /// case-insensitive.
    /// </summary>
    private static string UniqueName(string name, HashSet<string> used)
    {
        if (!used.Contains(name)) return name;
        for (int i = 2; ; i++)
        {
            var candidate = name + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!used.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Only this method sets LastUpdateUtc, which CheckStale measures age from. Errors leave the
    /// old timestamp, so a tag that keeps failing still goes stale.
    /// </summary>
    private void SetTagOk(GatewayTag t, string raw)
    {
        lock (Sync)
        {
            if (!_tagState.TryGetValue(t.ItemId, out var s)) _tagState[t.ItemId] = s = new TagState();
            s.LastUpdateUtc = DateTime.UtcNow;
            s.LastError = null;
            s.LastRaw = raw;
        }
    }

    private void SetTagError(GatewayTag t, string? err, string? raw)
    {
        lock (Sync)
        {
            if (!_tagState.TryGetValue(t.ItemId, out var s)) _tagState[t.ItemId] = s = new TagState();
            s.LastError = err;
            // When no raw text is given, the raw text from the last success is kept.
            if (raw != null) s.LastRaw = raw;
        }
    }

    /// <summary>
    /// Runs on the timer thread. A staleSec of 0 or less turns the check off for that connection,
    /// and tags never successfully updated are skipped. For example, with staleSec 10, a tag at
    /// quality 192 last updated 12 s ago drops to QualityLastKnown.
    /// </summary>
    private void CheckStale()
    {
        if (_paused) return;
        var now = DateTime.UtcNow;
        // Quality changes are collected under the lock and applied after it is released.
        var stale = new List<Tuple<string, short>>();
        lock (Sync)
        {
            foreach (var c in Connections)
            {
                int sec = c.I("staleSec", DefaultStaleSec(c));
                if (sec <= 0) continue;
                foreach (var t in c.Tags)
                {
                    _tagState.TryGetValue(t.ItemId, out var s);
                    if (s?.LastUpdateUtc == null) continue;
                    if ((now - s.LastUpdateUtc.Value).TotalSeconds <= sec) continue;
                    var def = AddressSpace.GetTag(t.ItemId);
                    // Only tags at quality 192 are lowered, so tags already at 0 or already stale
                    // are left as they are.
                    if (def != null && def.Quality == 192) stale.Add(Tuple.Create(t.ItemId, QualityLastKnown));
                }
                var st = _state.ContainsKey(c.Id) ? _state[c.Id] : null;
                // A running connection that has been silent longer than the limit becomes waiting
                // directly, without SetStatus, so nothing is logged or counted. Its next SetStatus
                // to running is then a logged change.
                if (st != null && st.Status == "running" && UsesMessageTimeout && st.LastMessageUtc != null
                    && (now - st.LastMessageUtc.Value).TotalSeconds > sec)
                {
                    st.Status = "waiting";
                    st.Detail = "Žádná data déle než " + sec + " s";
                }
            }
        }
        foreach (var x in stale) AddressSpace.SetQuality(x.Item1, x.Item2);
    }

    protected virtual int DefaultStaleSec(GatewayConnection c) => 0;
    protected virtual bool UsesMessageTimeout => false;

    // =============================================================
    //  správa pro web (thread-safe kopie)
    // =============================================================

    public bool HasTag(string? itemId) { lock (Sync) return _byItem.ContainsKey(itemId ?? ""); }

    public GatewayTag? FindTag(string? itemId)
    { lock (Sync) return _byItem.TryGetValue(itemId ?? "", out var t) ? t : null; }

    public GatewayConnection? FindConnection(int id)
    { lock (Sync) return Connections.FirstOrDefault(c => c.Id == id); }

    /// <summary>
    /// Removes the tag from the lookup and from every connection's list, but leaves its
    /// address-space registration and tag state untouched.
    /// </summary>
    public void RemoveTag(string? itemId)
    {
        lock (Sync)
        {
            if (!_byItem.TryGetValue(itemId ?? "", out var t)) return;
            _byItem.Remove(itemId!);
            foreach (var c in Connections) c.Tags.Remove(t);
        }
    }

    /// <summary>Zápis hodnoty do zařízení. Vrací null při úspěchu, jinak chybu.</summary>
    public string? WriteTag(string? itemId, string? value)
    {
        GatewayTag? tag; GatewayConnection? conn;
        lock (Sync)
        {
            // Returns a fixed marker rather than a readable message, unlike the other failure
            // returns.
            if (!_byItem.TryGetValue(itemId ?? "", out tag)) return "__not_found__";
            // The connection is found through the tag's ConnectionId, and the device write runs
            // after the lock is released.
            conn = Connections.FirstOrDefault(c => c.Id == tag.ConnectionId);
        }
        if (conn == null) return "Připojení tagu neexistuje.";
        if (!tag.Writable) return "Tag je jen pro čtení.";
        try { return WriteToDevice(conn, tag, value!); }
        catch (Exception ex) { return ex.Message; }
    }

    public int ConnectionCount { get { lock (Sync) return Connections.Count; } }
    public int TagCount { get { lock (Sync) return Connections.Sum(c => c.Tags.Count); } }
    /// <summary>
    /// A connection with no state entry counts as neither OK nor failed.
    /// </summary>
    public int OkConnectionCount { get { lock (Sync) return Connections.Count(c => _state.ContainsKey(c.Id) && _state[c.Id].Status == "running"); } }
    public int FailedConnectionCount { get { lock (Sync) return Connections.Count(c => _state.ContainsKey(c.Id) && _state[c.Id].Status == "error"); } }
    public int GoodTagCount
    {
        get
        {
            List<string> ids;
            lock (Sync) ids = _byItem.Keys.ToList();
            // Ids are copied under Sync, then qualities are read outside the lock, and only 192
            // counts as good.
            return ids.Count(i => { var d = AddressSpace.GetTag(i); return d != null && d.Quality == 192; });
        }
    }

    /// <summary>Stav připojení podle technického označení (pro strom na webu).</summary>
    public Dictionary<string, string> GetConnectionStatuses()
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (Sync)
            foreach (var c in Connections)
            {
                _state.TryGetValue(c.Id, out var st);
                // Every status other than running, including error and waiting, is reported as
                // stopped.
                r[c.StatusKey] = st != null && st.Status == "running" ? "running" : "stopped";
            }
        return r;
    }

    public Dictionary<string, object?>? StatusOf(int connectionId)
    {
        lock (Sync)
        {
            var c = Connections.FirstOrDefault(x => x.Id == connectionId);
            // Returns null when the id is unknown or has no state yet.
            if (c == null || !_state.TryGetValue(c.Id, out var st)) return null;
            var tags = new List<object?>();
            foreach (var t in c.Tags)
            {
                _tagState.TryGetValue(t.ItemId, out var ts);
                var def = AddressSpace.GetTag(t.ItemId);
                tags.Add(new Dictionary<string, object?>
                {
                    { "id", t.Id },
                    { "itemId", t.ItemId },
                    { "value", def != null ? Payload.ToText(def.Value) : "" },
                    { "quality", def?.Quality ?? 0 },
                    { "raw", ts?.LastRaw ?? "" },
                    { "lastUpdate", ts?.LastUpdateUtc?.ToString("o") },
                    { "error", ts?.LastError ?? "" }
                });
            }
            // Timestamps use the round-trip "o" format and the duration is rounded to 0.1 ms.
            return new Dictionary<string, object?>
            {
                { "status", st.Status },
                { "detail", st.Detail },
                { "messages", st.Messages },
                { "errors", st.Errors },
                { "lastMessage", st.LastMessageUtc?.ToString("o") },
                { "lastError", st.LastErrorUtc?.ToString("o") },
                { "durationMs", Math.Round(st.LastDurationMs, 1) },
                { "autoCreated", st.AutoCreated },
                { "tags", tags }
            };
        }
    }

    /// <summary>
    /// Returns a copy, newest first; an unknown id gives an empty list.
    /// </summary>
    public List<GatewayMessage> CapturedMessages(int connectionId)
    {
        lock (Sync)
            return _state.TryGetValue(connectionId, out var st) ? st.Captured.ToList() : new List<GatewayMessage>();
    }

    /// <summary>
    /// Mutable per-connection state whose fields are read and written under Sync.
    /// </summary>
    protected sealed class ConnState
    {
        public string Status = "stopped";
        public string Detail = "";
        public DateTime? LastMessageUtc;
        public DateTime? LastErrorUtc;
        public long Messages;
        public long Errors;
        public double LastDurationMs;
        public int AutoCreated;
        public bool AutoLimitLogged;
        public readonly LinkedList<GatewayMessage> Captured = new();
    }

    /// <summary>
    /// Last outcome per tag, written by SetTagOk and SetTagError and read by CheckStale and
    /// StatusOf.
    /// </summary>
    private sealed class TagState
    {
        public DateTime? LastUpdateUtc;
        public string? LastError;
        public string? LastRaw;
    }
}
