/*
 * Keeps one background MQTT session per configured broker connection and feeds every received
 * payload into the shared tag-mapping pipeline of the base class. Each Worker thread connects,
 * subscribes to the filters gathered from tags and settings, then blocks until the session drops
 * or a stop is requested, retrying with exponential backoff. Incoming messages go either straight
 * to ApplyMessage as text, or, when the connection format is sparkplug, through OnSparkplug, which
 * keeps per-node alias and type maps in SpNode. Writes use the connected Worker's client and
 * publish plain text, a filled body template or a Sparkplug command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Brirevan.Mqtt;

namespace DormeLor.Drivers.Gateway;

/// <summary>
/// MQTT Subscriber. One connection per broker, payloads are collected from every matching topic.
/// Tags can be bound either by exact Topic, by wildcard Topic filter ("+", "#")
/// or by a JSONPath into a JSON payload (Topic without wildcard + path starting with $.).
/// WriteTopic publishes the value back.
/// </summary>
public sealed class MqttDriver : GatewayDriverBase
{
    /// <summary>
    /// Workers keyed by connection Id, filled in StartConnections and emptied in StopConnections;
    /// writes and rebirth requests look up the live client here.
    /// </summary>
    private readonly Dictionary<int, Worker> _workers = [];
    /// <summary>
    /// Sparkplug node state keyed by connection Id plus node key, so the same edge seen through two
    /// connections keeps separate maps; the dictionary is guarded by locking itself and each SpNode
    /// by locking the node.
    /// </summary>
    private readonly Dictionary<string, SpNode> _sp = new(StringComparer.Ordinal);

    public MqttDriver(List<GatewayConnection> connections, AddressSpace addressSpace, GatewayTagLearner learner)
        : base(connections, addressSpace, learner) { }

    public override string Name => "Mqtt";

    protected override void StartConnections()
    {
        List<GatewayConnection> list;
        // Copies the connection list under Sync so threads are created and started outside the
        // lock.
        lock (Sync) list = [.. Connections];
        foreach (var c in list)
        {
            // A connection without a host only gets an error status and no worker thread.
            if (string.IsNullOrWhiteSpace(c.Host)) { SetStatus(c, "error", "Chybí adresa brokeru."); continue; }
            var w = new Worker { Running = true };
            w.Thread = new Thread(() => Loop(c, w)) { IsBackground = true, Name = "Mqtt_" + c.Name };
            _workers[c.Id] = w;
            w.Thread.Start();
        }
    }

    protected override void StopConnections()
    {
        // Setting Lost releases a loop blocked in a live session, and Stop cuts short any backoff
        // wait, so each thread reaches its Running check quickly.
        foreach (var w in _workers.Values)
        {
            w.Running = false;
            w.Lost.Set();
            w.Stop.Set();
        }
        foreach (var w in _workers.Values)
        {
            try { w.Client?.Dispose(); } catch { }
            // Waits at most three seconds per thread, then moves on.
            w.Thread?.Join(3000);
        }
        _workers.Clear();
    }

    public static int DefaultPort(GatewayConnection c)
        => c.S("tls", "off").ToLowerInvariant() switch { "off" or "" => 1883, _ => 8883 };

    private static string ClientId(GatewayConnection c)
    {
        // An explicit clientId wins; otherwise the machine name is stripped to letters and digits,
        // so machine "PC-01" and connection 7 give "industry-pc01-7".
        var id = c.S("clientId", "");
        if (!string.IsNullOrWhiteSpace(id)) return id.Trim();
        var host = new string((Environment.MachineName).Where(char.IsLetterOrDigit).ToArray());
        return ("industry-" + host + "-" + c.Id).ToLowerInvariant();
    }

    private List<KeyValuePair<string, int>> Filters(GatewayConnection c)
    {
        // QoS is clamped to 0 or 1 and used for every filter.
        var qos = Math.Max(0, Math.Min(1, c.I("qos", 0)));
        var topics = new List<string>();
        lock (Sync) topics.AddRange(c.Tags.Select(t => (t.Topic ?? "").Trim()));
        // Extra filters come from the topics setting, split on commas, semicolons or line breaks,
        // and are merged with every tag topic.
        topics.AddRange((c.S("topics", "") ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()));
        // A Sparkplug connection with no explicit topics subscribes to the whole spBv1.0
        // namespace.
        if (IsSparkplug(c) && string.IsNullOrWhiteSpace(c.S("topics", ""))) topics.Add("spBv1.0/#");
        // Invalid filters, including empty tag topics, are dropped and duplicates removed by
        // ordinal comparison.
        return topics
            .Where(MqttCodec.IsValidFilter)
            .Distinct(StringComparer.Ordinal)
            .Select(f => new KeyValuePair<string, int>(f, qos))
            .ToList();
    }

    private void Loop(GatewayConnection c, Worker w)
    {
        var failures = 0;
        var port = c.Port > 0 ? c.Port : DefaultPort(c);
        var statusTopic = c.S("statusTopic", "");
        while (w.Running)
        {
            // Lost must be cleared before each attempt, because the previous session's disconnect
            // left it set.
            w.Lost.Reset();
            var client = new MqttClient();
            client.MessageReceived += m => OnMessage(c, m);
            // A drop marks every tag of the connection as a communication failure and wakes the
            // loop blocked on Lost.
            client.Disconnected += reason =>
            {
                SetStatus(c, "error", reason);
                MarkTags(c, QualityCommFailure, null);
                w.Lost.Set();
            };

            SetStatus(c, "waiting", "Připojuji k " + c.Host + ":" + port);
            // A password is sent only with a user name; keepalive is clamped to 5–600 s, the
            // timeout is at least 2000 ms, and when statusTopic is set, "offline" is registered as
            // the will payload there.
            var err = client.Connect(c.Host, port, c.S("tls", "off"), c.S("pin", ""), ClientId(c),
                c.S("user", ""), string.IsNullOrEmpty(c.S("user", "")) ? null : c.S("password", ""),
                (ushort)Math.Max(5, Math.Min(600, c.I("keepAlive", 30))), c.B("cleanSession", true),
                string.IsNullOrWhiteSpace(statusTopic) ? null : statusTopic, Encoding.UTF8.GetBytes("offline"),
                Math.Max(2000, c.TimeoutMs));

            if (err == null)
            {
                var filters = Filters(c);
                err = client.Subscribe(filters, Math.Max(2000, c.TimeoutMs));
                if (err == null)
                {
                    // The client is published to writers only after subscribing succeeds, and
                    // withdrawn as soon as the session ends.
                    w.Client = client;
                    failures = 0;
                    if (!string.IsNullOrWhiteSpace(statusTopic))
                        client.Publish(statusTopic, Encoding.UTF8.GetBytes("online"), 1, true, 3000);
                    SetStatus(c, "running", $"{c.Host}:{port}, odběrů {filters.Count}");
                    // Blocks for the whole session until Disconnected or StopConnections sets
                    // Lost.
                    w.Lost.Wait();
                    w.Client = null;
                }
            }

            try { client.Dispose(); } catch { }
            if (!w.Running) break;

            if (err != null) { failures++; SetStatus(c, "error", err); MarkTags(c, QualityCommFailure, null); }
            // Backoff doubles per consecutive failure: 1 failure gives 2000 ms, 3 give 8000 ms, 6
            // or more reach 64000 ms, capped at 60000 ms.
            var backoff = Math.Min(60000, 1000 * (1 << Math.Min(6, Math.Max(1, failures))));
            // A session that ended without error keeps failures at 0 and reconnects after one
            // second; Stop lets shutdown end the wait at once.
            w.Stop.Wait(failures == 0 ? 1000 : backoff);
        }
    }

    public static bool IsSparkplug(GatewayConnection c)
        => string.Equals(c.S("format", ""), "sparkplug", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sparkplug B host application.
    /// Decodes NBIRTH/DBIRTH/NDATA/DDATA/NDEATH/DDEATH using the alias map delivered in the birth.
    /// A data message whose alias was not delivered yet triggers NCMD/Node Control/Rebirth.
    /// </summary>
    private SpNode Node(GatewayConnection c, Sparkplug.Topic t)
    {
        // The connection Id in the key keeps identical Sparkplug nodes on different brokers apart.
        var key = c.Id + "|" + t.NodeKey;
        lock (_sp)
        {
            if (!_sp.TryGetValue(key, out var n)) _sp[key] = n = new SpNode();
            return n;
        }
    }

    private void OnSparkplug(GatewayConnection c, MqttMessage m)
    {
        var t = Sparkplug.ParseTopic(m.Topic);
        if (t == null || t.Type == "NCMD" || t.Type == "DCMD") return;               // commands are not data

        // A payload that fails to decode is only captured with its error text and updates no tag.
        var metrics = Sparkplug.Decode(m.Payload ?? [], out var seq, out var decodeError);
        if (metrics == null) { Capture(c, m.Topic, c.Host, "sparkplug", decodeError); return; }

        var node = Node(c, t);
        var device = t.Device ?? "";
        if (t.Type == "NDEATH" || t.Type == "DDEATH")
        {
            if (t.Type == "NDEATH")
            {
                // NDEATH must carry the birth's bdSeq; an older NDEATH does not take the node down.
                var bd = metrics.Find(x => x.Name == "bdSeq");
                ulong? deathSeq = bd?.Value == null ? null : Convert.ToUInt64(bd.Value, CultureInfo.InvariantCulture);
                // A death is ignored only when both it and the stored birth carry a bdSeq and the
                // two differ; a missing bdSeq on either side takes the node down.
                lock (node) if (deathSeq != null && node.BdSeq != null && deathSeq != node.BdSeq) return;
            }
            // With group G and edge E the prefix is "spBv1.0/G/+/E", so a node death fails that
            // node's tags and every device tag beneath it, while a device death fails only tags
            // whose topic equals the device's filter.
            var prefix = "spBv1.0/" + t.Group + "/+/" + t.Edge;
            MarkTags(c, QualityCommFailure, g => g.Topic != null &&
                (t.IsNode ? g.Topic.Trim() == prefix || g.Topic.Trim().StartsWith(prefix + "/", StringComparison.Ordinal)
                          : g.Topic.Trim() == t.TagFilter));
            Capture(c, m.Topic, c.Host, "sparkplug", t.Type + " – " + (t.IsNode ? t.Edge : t.Edge + "/" + t.Device) + " offline");
            return;
        }

        var birth = t.Type == "NBIRTH" || t.Type == "DBIRTH";
        var values = new List<KeyValuePair<string, object>>();
        var needsRebirth = false;
        lock (node)
        {
            if (t.Type == "NBIRTH")
            {
                // A node birth rebuilds the alias and type maps from scratch; a device birth only
                // adds to them.
                node.Aliases.Clear();
                node.Types.Clear();
                var bd = metrics.Find(x => x.Name == "bdSeq");
                node.BdSeq = bd?.Value == null ? null : Convert.ToUInt64(bd.Value, CultureInfo.InvariantCulture);
            }

            foreach (var s in metrics)
            {
                var name = s.Name;
                if (birth && !string.IsNullOrEmpty(name))
                {
                    if (s.Alias != null) node.Aliases[s.Alias.Value] = name;
                    node.Types[device + "|" + name] = s.DataType;
                }
                // A metric sent by alias alone whose alias no birth has delivered is skipped and
                // triggers a rebirth request after the loop.
                if (string.IsNullOrEmpty(name) && s.Alias != null &&
                    !node.Aliases.TryGetValue(s.Alias.Value, out name)) { needsRebirth = true; continue; }
                if (string.IsNullOrEmpty(name) || s.IsHistorical || s.Value == null) continue;          // is_null → no value
                // Sequence and control metrics are bookkeeping, not process values.
                if (name == "bdSeq" || name.StartsWith("Node Control/", StringComparison.Ordinal) || name.StartsWith("Device Control/", StringComparison.Ordinal)) continue;
                if (s.DataType is < 1 or > 15) continue;
                values.Add(new KeyValuePair<string, object>(name, s.Value));
            }
        }
        if (needsRebirth) RequestRebirth(c, t, node);

        var json = Sparkplug.ToJson(values);
        Capture(c, m.Topic, c.Host, "sparkplug", json);
        if (values.Count == 0) return;
        // The types are copied under the node lock so ApplyMessage runs without holding it; the
        // thread-static fields let SuggestDataType on this same thread see them.
        lock (node) _spTypes = new Dictionary<string, uint>(node.Types);
        _spDevice = device;
        try
        {
            // Node tags get the edge name as auto prefix, device tags edge plus "_" plus device.
            ApplyMessage(c, json, "application/json", t.TagFilter,
                g => !string.IsNullOrEmpty(g.Topic) && MqttCodec.TopicMatches(g.Topic.Trim(), m.Topic),
                autoPrefix: t.IsNode ? t.Edge : t.Edge + "_" + t.Device);
        }
        finally { _spTypes = null; }
    }

    // Sparkplug data types of the message being applied (see ApplyMessage).
    [ThreadStatic] private static Dictionary<string, uint>? _spTypes;
    /// <summary>
    /// Device name of the message being applied, combined with the metric name to look up its type.
    /// </summary>
    [ThreadStatic] private static string? _spDevice;

    /// <summary>Path ["Motor/Speed"] becomes Motor/Speed, the metric name stored from the birth.</summary>
    private static string MetricName(string path) => path is ['[', '"', .., '"', ']'] ? path[2..^2] : path;

    protected override string SuggestDataType(GatewayConnection c, string path, object value)
    {
        var types = _spTypes;
        // Outside a Sparkplug apply the base suggestion is used.
        if (types == null) return base.SuggestDataType(c, path, value);
        var name = MetricName(path);
        // Birth types map to tag types here; a metric with no remembered type, or any type not
        // listed, falls back to the base suggestion or String respectively.
        return types.TryGetValue(_spDevice + "|" + name, out var t) ? t switch
        {
            1 or 2 or 3 or 5 or 6 => "Int32",
            4 or 7 or 8 or 10 => "Float64",
            9 => "Float32",
            11 => "Bool",
            _ => "String",
        } : base.SuggestDataType(c, path, value);
    }

    private void RequestRebirth(GatewayConnection c, Sparkplug.Topic t, SpNode node)
    {
        lock (node)
        {
            // At most one rebirth request per node every 30 s; the timestamp is taken before
            // publishing, so a request made while disconnected still starts the 30 s pause.
            if ((DateTime.UtcNow - node.LastRebirthUtc).TotalSeconds < 30) return;       // throttle
            node.LastRebirthUtc = DateTime.UtcNow;
        }
        if (!_workers.TryGetValue(c.Id, out var w) || w.Client == null) return;
        var topic = "spBv1.0/" + t.Group + "/NCMD/" + t.Edge;
        var err = w.Client.Publish(topic, Sparkplug.EncodeCommand("Node Control/Rebirth", 11u, true), 0, false, 3000);
        Log($"{c.Name}: {t.Edge} – žádost o Rebirth{(err == null ? "" : " selhala: " + err)}");
    }

    private string WriteSparkplug(GatewayConnection c, GatewayTag t, Worker w, string value)
    {
        var parts = (t.Topic ?? "").Trim().Split('/');
        // Expects "spBv1.0/group/+/edge" for a node tag or one more segment for a device tag.
        if (parts.Length is < 4 or > 5 || parts[0] != "spBv1.0") return "Tag nemá téma Sparkplug (spBv1.0/skupina/+/edge[/zařízení]).";
        if (string.IsNullOrEmpty(t.Path)) return "Tag nemá název metriky (cesta).";
        var device = parts.Length == 5;
        // For example "spBv1.0/Plant/+/Edge1/Pump" becomes "spBv1.0/Plant/DCMD/Edge1/Pump", and
        // the four-part form targets NCMD on the edge.
        var topic = "spBv1.0/" + parts[1] + "/" + (device ? "DCMD" : "NCMD") + "/" + parts[3] + (device ? "/" + parts[4] : "");
        // Remembered data type wins; otherwise the value text decides (true/false → boolean, whole number → long, else double).
        uint type = 0;
        var metric = MetricName(t.Path);
        // Looks up the SpNode by a topic built from the tag's group and edge, so the types stored
        // by the data path are found.
        var node = Node(c, Sparkplug.ParseTopic("spBv1.0/" + parts[1] + "/X/" + parts[3])!);
        lock (node) node.Types.TryGetValue((device ? parts[4] : "") + "|" + metric, out type);
        var text = ValueConverter.ToDeviceText(value, t);
        // Type 0 with text "42" parses as a whole number and is sent as long 42, "2.5" as double,
        // "true" as boolean; type 11 turns "1" or "true" into true, types 12, 14 and 15 keep the
        // text, types 9 and 10 always send double.
        object v = type == 11 || (type == 0 && bool.TryParse(text, out _))
            ? text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)
            : type is 12 or 14 or 15 ? text
            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? (type is 9 or 10 ? d
                    : Math.Floor(d) == d ? (object)(long)d : d)
            : text;
        var err = w.Client!.Publish(topic, Sparkplug.EncodeCommand(metric, type, v), 0, false, Math.Max(2000, c.TimeoutMs));
        if (err == null) Log($"{c.Name}: {topic} {metric} = {text}");
        return err;
    }

    // Metric preview of a Sparkplug message.
    public static string SparkplugPreview(MqttMessage m)
    {
        var metrics = Sparkplug.Decode(m.Payload ?? [], out _, out var error);
        // On a decode failure the error text itself is the preview.
        if (metrics == null) return error!;
        var values = new List<KeyValuePair<string, object>>();
        foreach (var s in metrics)
            if (s.Value != null && !s.IsHistorical && s.DataType is >= 1 and <= 15)
                values.Add(new KeyValuePair<string, object>(string.IsNullOrEmpty(s.Name) ? "#" + s.Alias : s.Name, s.Value));
        return Sparkplug.ToJson(values);
    }

    private void OnMessage(GatewayConnection c, MqttMessage m)
    {
        // While paused, messages are dropped without being captured.
        if (Paused) return;
        if (IsSparkplug(c)) { OnSparkplug(c, m); return; }
        var text = m.PayloadText;
        Capture(c, m.Topic, c.Host, "", text);
        ApplyMessage(c, text, "", m.Topic,
            t => !string.IsNullOrEmpty(t.Topic) && MqttCodec.TopicMatches(t.Topic.Trim(), m.Topic),
            autoPrefix: m.Topic.Replace('/', '_'));
    }

    protected override string? WriteToDevice(GatewayConnection c, GatewayTag t, string value)
    {
        // Writes need the worker's live, connected client; between sessions Client is null and the
        // write is refused.
        if (!_workers.TryGetValue(c.Id, out var w) || w.Client == null || !w.Client.Connected)
            return "Broker " + c.Name + " není připojen.";
        if (IsSparkplug(c)) return WriteSparkplug(c, t, w, value);
        // Without a WriteTopic the tag topic plus "/set" is used, so "plant/temp" publishes to
        // "plant/temp/set".
        var topic = !string.IsNullOrWhiteSpace(t.WriteTopic) ? t.WriteTopic.Trim() : (t.Topic ?? "").Trim() + "/set";
        if (!MqttCodec.IsValidFilter(topic) || topic.Contains("+") || topic.Contains("#"))
            return "Téma pro zápis „" + topic + "“ nesmí obsahovat + ani # – nastavte writeTopic.";
        var text = ValueConverter.ToDeviceText(value, t);
        // A WriteBody template is filled with the converted text; otherwise the text alone is
        // published.
        var body = string.IsNullOrEmpty(t.WriteBody) ? text : HttpClientDriver.Fill(t.WriteBody, t, text, false);
        var err = w.Client.Publish(topic, Encoding.UTF8.GetBytes(body), t.Qos, t.Retain, Math.Max(2000, c.TimeoutMs));
        // The logged body is cut to 80 characters.
        if (err == null) Log($"{c.Name}: publikováno {topic} = {(body.Length > 80 ? body[..80] + "…" : body)}");
        return err;
    }

    /// <summary>
    /// Subscribes for a short while and collects up to 50 messages.
    /// The filter is "#" when left empty.
    /// </summary>
    public static string? Probe(GatewayConnection c, string filter, int waitMs, out List<MqttMessage> messages)
    {
        var result = new List<MqttMessage>();
        messages = result;
        using var client = new MqttClient();
        // The callback may run on another thread, so the list is locked and capped at 50 messages.
        client.MessageReceived += m => { lock (result) { if (result.Count < 50) result.Add(m); } };
        var port = c.Port > 0 ? c.Port : DefaultPort(c);
        var err = client.Connect(c.Host, port, c.S("tls", "off"), c.S("pin", ""),
            ClientId(c) + "-test-" + Guid.NewGuid().ToString("N")[..6], c.S("user", ""),
            string.IsNullOrEmpty(c.S("user", "")) ? null : c.S("password", ""), 30, true, null, null,
            Math.Max(2000, c.TimeoutMs));
        if (err != null) return err;
        if (string.IsNullOrWhiteSpace(filter)) filter = "#";
        if (!MqttCodec.IsValidFilter(filter)) return "Neplatné téma „" + filter + "“.";
        err = client.Subscribe([new KeyValuePair<string, int>(filter, 0)], Math.Max(2000, c.TimeoutMs));
        if (err != null) return err;
        // The listening time is clamped to 300–10000 ms.
        Thread.Sleep(Math.Max(300, Math.Min(10000, waitMs)));
        // Returns a copy taken under the lock, so messages arriving before disposal cannot change
        // the caller's list.
        lock (result) messages = [.. result];
        return null;
    }

    private sealed class Worker
    {
        public Thread? Thread;
        /// <summary>
        /// Running is volatile because StopConnections clears it from another thread while Loop
        /// reads it.
        /// </summary>
        public volatile bool Running;
        /// <summary>
        /// Client is read by write and rebirth calls on other threads while Loop sets and clears
        /// it.
        /// </summary>
        public volatile MqttClient? Client;
        /// <summary>
        /// Lost ends a live session wait and Stop ends a backoff wait; both are only set by
        /// StopConnections or a disconnect.
        /// </summary>
        public readonly ManualResetEventSlim Lost = new(false);
        public readonly ManualResetEventSlim Stop = new(false);
    }

    // State of one Sparkplug edge node: aliases, data types, bdSeq of the birth (for the NDEATH), last Rebirth request.
    private sealed class SpNode
    {
        public readonly Dictionary<ulong, string> Aliases = [];
        public readonly Dictionary<string, uint> Types = new(StringComparer.Ordinal);            // "" or device name + '|' + metric name → data type
        /// <summary>
        /// Null when the birth carried no bdSeq, which makes any death for the node accepted.
        /// </summary>
        public ulong? BdSeq;
        public DateTime LastRebirthUtc;
    }
}
