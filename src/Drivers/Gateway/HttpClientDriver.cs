using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DormeLor.Drivers.Gateway;

/// <summary>
/// HTTP client (polling) driver. Each connection is a base URL (config <c>url</c>); a tag's Topic is a
/// sub-path below it or an absolute URL of its own. Every poll interval one request goes out per distinct
/// tag URL and the reply is applied to the tags of that URL. A write sends the value with the tag's
/// WriteMethod to its WriteUrl (or its own URL), with WriteBody as the body template.
/// </summary>
public sealed class HttpClientDriver : GatewayDriverBase
{
    private readonly Dictionary<int, Worker> _workers = [];

    public HttpClientDriver(List<GatewayConnection> connections, AddressSpace addressSpace, GatewayTagLearner learner)
        : base(connections, addressSpace, learner) { }

    public override string Name => "Http";

    protected override void StartConnections()
    {
        List<GatewayConnection> list;
        lock (Sync) list = [.. Connections];
        foreach (var c in list)
        {
            if (string.IsNullOrWhiteSpace(c.S("url", ""))) { SetStatus(c, "error", "Chybí URL."); continue; }
            var w = new Worker { Running = true, Client = CreateClient(c) };
            w.Thread = new Thread(() => Loop(c, w)) { IsBackground = true, Name = "Http_" + c.Name };
            _workers[c.Id] = w;
            w.Thread.Start();
        }
    }

    protected override void StopConnections()
    {
        foreach (var w in _workers.Values)
        {
            w.Running = false;
            w.Stop.Set();
        }
        foreach (var w in _workers.Values)
        {
            // Disposing the client cancels a request in flight, so the join does not wait for its timeout.
            try { w.Client?.Dispose(); } catch { }
            w.Thread?.Join(3000);
        }
        _workers.Clear();
    }

    private void Loop(GatewayConnection c, Worker w)
    {
        while (w.Running)
        {
            // While paused, no requests go out; the loop keeps its rhythm.
            if (!Paused)
            {
                try { Poll(c, w); }
                catch (Exception ex) { if (w.Running) { SetStatus(c, "error", ex.Message); MarkTags(c, QualityCommFailure); } }
            }
            w.Stop.Wait(Math.Max(200, c.PollIntervalMs));
        }
    }

    /// <summary>One request per distinct tag URL; "" (the base URL) is always asked when autoTags is on.</summary>
    private void Poll(GatewayConnection c, Worker w)
    {
        List<string> subs;
        lock (Sync) subs = c.Tags.Select(t => (t.Topic ?? "").Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (c.B("autoTags", false) && !subs.Contains("")) subs.Insert(0, "");
        if (subs.Count == 0) { SetStatus(c, "waiting", "Žádné tagy k dotazování."); return; }

        var method = PollMethod(c);
        var since = DateTime.UtcNow;
        string? error = null;
        int status = 0;
        foreach (var sub in subs)
        {
            if (!w.Running) return;
            var url = Resolve(c, sub);
            Func<GatewayTag, bool> mine = t => string.Equals((t.Topic ?? "").Trim(), sub, StringComparison.Ordinal);
            var err = Send(w.Client!, c, method, url, PollBody(c, method), out status, out var body, out var contentType);
            if (err != null)
            {
                if (!w.Running) return;
                error ??= url + ": " + err;
                MarkTags(c, QualityCommFailure, mine);
                continue;
            }
            Capture(c, $"{method} {url}", c.Host, contentType, body);
            ApplyMessage(c, body, contentType, sub, mine, sub.Replace('/', '_'));
        }
        if (error != null) { SetStatus(c, "error", error); return; }
        // A parse error recorded by ApplyMessage during this round keeps the connection in error.
        var st = StateOf(c);
        bool bad;
        lock (Sync) bad = st.LastErrorUtc.HasValue && st.LastErrorUtc.Value >= since;
        if (!bad) SetStatus(c, "running", $"Dotazů {subs.Count}, HTTP {status}");
    }

    protected override string? WriteToDevice(GatewayConnection c, GatewayTag t, string value)
    {
        var text = ValueConverter.ToDeviceText(value, t);
        var template = string.IsNullOrWhiteSpace(t.WriteUrl) ? (t.Topic ?? "").Trim() : t.WriteUrl.Trim();
        var url = Resolve(c, Fill(template, t, text, true));
        var method = string.IsNullOrWhiteSpace(t.WriteMethod) ? "POST" : t.WriteMethod.Trim().ToUpperInvariant();
        var body = method is "GET" or "DELETE" ? null : string.IsNullOrEmpty(t.WriteBody) ? text : Fill(t.WriteBody, t, text, false);

        // A write works also while the poll loop is not running (e.g. no worker for the connection).
        var client = _workers.TryGetValue(c.Id, out var w) ? w.Client : null;
        var own = client == null ? CreateClient(c) : null;
        try
        {
            var err = Send(client ?? own!, c, method, url, body, out _, out _, out _);
            if (err == null) Log($"{c.Name}: {method} {url}{(body == null ? "" : " = " + (body.Length > 80 ? body[..80] + "…" : body))}");
            return err;
        }
        finally { own?.Dispose(); }
    }

    // =============================================================
    //  statics used by the REST API, GatewayStore and MqttDriver
    // =============================================================

    /// <summary>
    /// Absolute URL of a tag sub-path: empty gives the connection's <c>url</c>, an absolute http(s) URL is
    /// kept, anything else is joined to the base URL ("http://dev/api" + "temp" → "http://dev/api/temp").
    /// Reads only the config, so it works on an unsaved connection too.
    /// </summary>
    public static string Resolve(GatewayConnection c, string sub)
    {
        sub = (sub ?? "").Trim();
        if (IsHttpUrl(sub)) return sub;
        var baseUrl = c.S("url", "").Trim();
        if (sub.Length == 0) return baseUrl;
        return baseUrl.TrimEnd('/') + "/" + sub.TrimStart('/');
    }

    /// <summary>One request to <see cref="Resolve"/>(c, sub) with the connection's method, auth, TLS and timeout.</summary>
    public static bool Probe(GatewayConnection c, string sub, out int status, out string body, out string contentType, out string error)
    {
        using var client = CreateClient(c);
        var method = PollMethod(c);
        error = Send(client, c, method, Resolve(c, sub), PollBody(c, method), out status, out body, out contentType)!;
        return error == null;
    }

    /// <summary>
    /// Fills a write template: {value}, {name}, {path} and {itemId} (case ignored). With
    /// <paramref name="urlEscape"/> the inserted texts are URL-escaped (for a URL template).
    /// </summary>
    public static string Fill(string template, GatewayTag tag, string valueText, bool urlEscape)
    {
        if (string.IsNullOrEmpty(template)) return template ?? "";
        string E(string? s) => urlEscape ? Uri.EscapeDataString(s ?? "") : s ?? "";
        return template
            .Replace("{value}", E(valueText), StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", E(tag?.Name), StringComparison.OrdinalIgnoreCase)
            .Replace("{path}", E(tag?.Path), StringComparison.OrdinalIgnoreCase)
            .Replace("{itemId}", E(tag?.ItemId), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Completes a loaded connection's endpoint: a row without <c>url</c> (kept only host and port) gets
    /// "http(s)://host:port/"; Host and Port follow the URL, so the status key names the real server.
    /// </summary>
    public static void FillEndpoint(GatewayConnection c)
    {
        var url = c.S("url", "").Trim();
        if (url.Length == 0)
        {
            if (string.IsNullOrWhiteSpace(c.Host)) return;
            var https = c.Port == 443;
            url = (https ? "https://" : "http://") + c.Host.Trim()
                + (c.Port > 0 && c.Port != (https ? 443 : 80) ? ":" + c.Port : "") + "/";
            c.Config["url"] = url;
        }
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && IsHttpUrl(url)) { c.Host = u.Host; c.Port = u.Port; }
    }

    // =============================================================
    //  HTTP
    // =============================================================

    private static bool IsHttpUrl(string s)
        => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    private static string PollMethod(GatewayConnection c)
        => c.S("method", "GET").Trim().ToUpperInvariant() == "POST" ? "POST" : "GET";

    private static string? PollBody(GatewayConnection c, string method) => method == "POST" ? c.S("body", "") : null;

    /// <summary>
    /// TLS as in the MQTT client: "verify" (default) checks the chain, "ignore" takes any certificate,
    /// "pin" compares the SHA-256 of the server certificate with config <c>pin</c> (colons and case ignored).
    /// </summary>
    private static HttpClient CreateClient(GatewayConnection c)
    {
        var mode = c.S("tls", "verify").Trim().ToLowerInvariant();
        var want = c.S("pin", "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        var handler = new SocketsHttpHandler { UseCookies = false };
        if (mode is "ignore" or "pin")
            handler.SslOptions.RemoteCertificateValidationCallback = (o, cert, chain, err) =>
                mode == "ignore" || (cert != null && want.Length > 0
                    && Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) == want);
        return new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, c.TimeoutMs)) };
    }

    /// <summary>Sends one request; null on a 2xx reply, otherwise the error text.</summary>
    private static string? Send(HttpClient client, GatewayConnection c, string method, string url, string? body,
        out int status, out string text, out string contentType)
    {
        status = 0; text = ""; contentType = "";
        if (!IsHttpUrl(url)) return "Neplatná URL „" + url + "“.";
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, c.S("contentType", "application/json"));
            // A token goes as Bearer; otherwise user/password as Basic.
            var token = c.S("token", "");
            var user = c.S("user", "");
            if (token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            else if (user.Length > 0)
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + c.S("password", ""))));
            using var resp = client.Send(req);
            status = (int)resp.StatusCode;
            contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
            text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return resp.IsSuccessStatusCode ? null : $"HTTP {status} {resp.ReasonPhrase}";
        }
        catch (OperationCanceledException)
        {
            return $"Server neodpověděl do {client.Timeout.TotalMilliseconds:0} ms.";
        }
        catch (Exception ex)
        {
            // "The SSL connection could not be established" alone hides the reason, which is in the inner exception.
            var inner = ex.InnerException?.Message;
            return string.IsNullOrEmpty(inner) || ex.Message.Contains(inner) ? ex.Message : ex.Message + " – " + inner;
        }
    }

    private sealed class Worker
    {
        public Thread? Thread;
        public volatile bool Running;
        public HttpClient? Client;
        public readonly ManualResetEventSlim Stop = new(false);
    }
}
