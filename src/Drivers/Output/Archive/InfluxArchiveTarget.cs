using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace DormeLor.Drivers.Output.Archive;

/// <summary>
/// InfluxDB v1.x / v2.x výstupní target — zápisy jdou dávkově přes <c>/write&precision=ns</c>.
///
/// Per-sample → Line Protocol čára (jedna na sample):
/// <code>
///   {measurement},tag={opcItemId}[,dtype={dataType}] value={num}[,text="{str}"] quality={qi},{unixNanos}
/// </code>
/// Kde:
///   - <c>measurement</c>  = cfg.Measurement (default "industry")
///   - tag <c>tag</c>      = OPC Item ID (např. "TC.1.TEMP") — v InfluxQL/Flux lze filtrovat WHERE tag = '...'
///   - tag <c>dtype</c>    = STRING/FLOAT/INT/BINARY (nepovinný, jen když je znám)
///   - field <c>value</c>  = Float (bez NaN a nekonečen)
///   - field <c>text</c>   = STRING — alternativa k value (vždy v `"..."`)
///   - field <c>quality</c> = INT — IntLit (1i)
///   - timestamp <c>{unixNanos}</c> = int64 ns since epoch
///
/// Auth: v1 = Basic (user:password), v2 = Token (Authorization: Token &lt;token&gt;).
/// </summary>
public sealed class InfluxArchiveTarget : IArchiveTarget
{
    /// <summary>Sdílený HTTP klient s timeoutem 20 s.</summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ArchiveTargetConfig _cfg;
    private readonly string _measurement;
    private SshTunnel? _tunnel;

    public InfluxArchiveTarget(ArchiveTargetConfig cfg)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
        // A blank measurement falls back to "industry". The name is trimmed here, and each line
        // escapes it again in BuildLine.
        _measurement = string.IsNullOrWhiteSpace(cfg.Measurement) ? "industry" : cfg.Measurement.Trim();
    }

    public string Kind => "influx";

    public string Description
    {
        get
        {
            string url = (_cfg.Url ?? "").TrimEnd('/');
            // v1 has no buckets, so Bucket holds the database name. It goes into db= of the write
            // URL.
            string ver = IsV2 ? $"v2 org={_cfg.Org} bucket={_cfg.Bucket}" : $"v1 db={_cfg.Bucket}";
            return $"InfluxDB {url} ({ver})" + (_cfg.UsesSsh
                ? $" přes SSH {_cfg.Ssh.User}@{_cfg.Ssh.Host}:{_cfg.Ssh.Port}"
                : "");
        }
    }

    public string TunnelStatus
    {
        get
        {
            if (!_cfg.UsesSsh) return "";
            if (_tunnel?.IsOpen == true)
                return string.Create(CultureInfo.InvariantCulture,
                    $"SSH {_tunnel.Description} (127.0.0.1:{_tunnel.LocalPort})");
            return $"SSH {_cfg.Ssh.User}@{_cfg.Ssh.Host}:{_cfg.Ssh.Port} – nepřipojeno";
        }
    }

    /// <summary>V2 má nastavenou "org", v1 ne.</summary>
    private bool IsV2 => !string.IsNullOrWhiteSpace(_cfg.Org);

    public void Open()
    {
        if (string.IsNullOrWhiteSpace(_cfg.Url))
            throw new InvalidOperationException("InfluxDB: není vyplněná URL serveru.");
        if (string.IsNullOrWhiteSpace(_cfg.Bucket))
            throw new InvalidOperationException(IsV2 ? "InfluxDB: není vyplněný bucket." : "InfluxDB: není vyplněná databáze.");
        if (IsV2 && string.IsNullOrWhiteSpace(_cfg.Token))
            throw new InvalidOperationException("InfluxDB 2.x: není vyplněný API token.");
        // Write calls Open for every batch, so config is checked again and the tunnel is opened
        // again each time.
        EnsureTunnel();      // před HTTP operacemi musí být tunel otevřený
    }

    // ─── SSH tunel ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Připraví SSH tunel podle <c>cfg.Ssh</c> — z URL serveru (host/port) udělá cíl tunelu.
    /// Bez SSH tunel uzavře.
    /// </summary>
    private void EnsureTunnel()
    {
        // If SSH is turned off, any leftover tunnel is closed, so BaseUrl points straight at
        // cfg.Url again.
        if (!_cfg.UsesSsh) { CloseTunnel(); return; }
        if (_tunnel == null)
        {
            // The tunnel target is the URL's host and port. Uri supplies the scheme default when
            // no port is given, e.g. 80 for http.
            if (!Uri.TryCreate((_cfg.Url ?? "").Trim(), UriKind.Absolute, out var u))
                throw new InvalidOperationException(
                    $"InfluxDB: URL serveru nejde přečíst: {_cfg.Url}");
            // Built only once. A later change to cfg.Url or cfg.Ssh is ignored until CloseTunnel
            // sets _tunnel back to null.
            _tunnel = new SshTunnel(_cfg.Ssh, u.Host, u.Port);
        }
        _tunnel.Open();
    }

    /// <summary>
    /// Výchozí URL serveru — při otevřeném tunelu přesměrované na jeho lokální konec.
    /// cfg.Url zůstává nedotčené.
    /// </summary>
    private string BaseUrl
    {
        get
        {
            string raw = (_cfg.Url ?? "").Trim().TrimEnd('/');
            // With no open tunnel, or a URL that will not parse, the raw URL is returned
            // unchanged.
            if (_tunnel == null || !_tunnel.IsOpen) return raw;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var u))
                return raw;
            // Only host and port are replaced; scheme and path stay as configured.
            var b = new UriBuilder(u) { Host = "127.0.0.1", Port = _tunnel.LocalPort };
            // Uri.ToString adds "/" for an empty path. Trimming it avoids "//write" when the
            // endpoint is appended.
            return b.Uri.ToString().TrimEnd('/');
        }
    }

    private void CloseTunnel()
    {
        // Dispose errors are swallowed so Dispose never throws. Nulling the field makes the next
        // EnsureTunnel build a fresh tunnel.
        try { _tunnel?.Dispose(); } catch { /* ignored */ }
        _tunnel = null;
    }

    public void Write(IList<ArchiveSample> batch)
    {
        // An empty batch returns before Open, so it causes no config check, tunnel or HTTP call.
        if (batch == null || batch.Count == 0) return;
        Open();

        var sb = new StringBuilder(batch.Count * 96);
        foreach (var s in batch)
        {
            string? line = BuildLine(s);
            if (line != null) sb.Append(line).Append('\n');
        }
        // If every sample was skipped, nothing is posted.
        if (sb.Length == 0) return;

        // The whole batch goes in one POST. A non-2xx answer throws, and none of these lines are
        // retried here.
        PostLines(sb.ToString());
    }

    /// <summary>Jedna OPC hodnota → jeden LP řádek. Vrací null, když sample nelze zapsat.</summary>
    private string? BuildLine(ArchiveSample s)
    {
        var inv = CultureInfo.InvariantCulture;

        // Field set — alespoň jeden field MUSÍ být (Influx odmítne řádek bez fieldů).
        var fields = new List<string>(3);
        // "R" with invariant culture keeps full double precision and a '.' separator, e.g. 21.5 →
        // "value=21.5". NaN and ±Infinity are dropped because Line Protocol cannot carry them.
        if (s.NumericValue is { } num && !double.IsNaN(num) && !double.IsInfinity(num))
            fields.Add("value=" + num.ToString("R", inv));
        if (!string.IsNullOrEmpty(s.TextValue))
            fields.Add("text=\"" + EscapeFieldString(s.TextValue) + "\"");
        // Quality alone does not keep a line. A sample without a usable number or non-empty text
        // is dropped.
        if (fields.Count == 0) return null; // ani Num ani Txt → skip

        // The "i" suffix makes quality an integer field, e.g. 192 → "quality=192i". Without it the
        // field would be a float.
        fields.Add("quality=" + s.Quality.ToString(inv) + "i"); // integer literal v LP

        // Tag set: tag=OPCItemID
        //          dtype dodatečný tag pokud je znám.
        var tags = new StringBuilder();
        tags.Append(EscapeMeasurement(_measurement));
        tags.Append(",tag=").Append(EscapeTag(s.OpcItemId ?? ""));
        if (!string.IsNullOrEmpty(s.DataType))
            tags.Append(",dtype=").Append(EscapeTag(s.DataType));

        // DateTime Kind is not checked; the value is taken as UTC. int64 nanoseconds cover roughly
        // 1677–2262.
        long ns = ToUnixNanos(s.TimestampUtc);
        // Example: "industry,tag=TC.1.TEMP value=21.5,quality=192i 1000000000" is one second after
        // the epoch.
        return tags.ToString() + ' ' + string.Join(",", fields.ToArray()) + ' ' + ns.ToString(inv);
    }

    private void PostLines(string body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BuildWriteUrl());
        // No BOM is written, since one would end up glued to the first measurement name.
        var content = new StringContent(body, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        req.Content = content;
        ApplyAuth(req);

        // Blocks the calling thread for up to the shared 20 s timeout.
        using var resp = _http.SendAsync(req).GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode)
        {
            string respBody = "";
            // A failed body read is ignored so the status code is still reported.
            try { respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch { }
            throw new InvalidOperationException(
                $"InfluxDB write HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}: {Trim(respBody, 300)}");
        }
    }

    private string BuildWriteUrl()
    {
        string b = BaseUrl;
        // precision=ns must match ToUnixNanos. org, bucket and db are URL-escaped, so spaces or
        // '&' cannot split the query.
        return IsV2
            ? $"{b}/api/v2/write?org={Uri.EscapeDataString(_cfg.Org ?? "")}&bucket={Uri.EscapeDataString(_cfg.Bucket ?? "")}&precision=ns"
            : $"{b}/write?db={Uri.EscapeDataString(_cfg.Bucket ?? "")}&precision=ns";
    }

    private void ApplyAuth(HttpRequestMessage req)
    {
        if (IsV2)
        {
            // Open has already rejected a blank v2 token, so the value after "Token " is never
            // empty here.
            req.Headers.TryAddWithoutValidation("Authorization", "Token " + _cfg.Token);
            return;
        }
        // v1: Basic auth = Base64(user:password)
        if (!string.IsNullOrWhiteSpace(_cfg.User))
        {
            string creds = _cfg.User + ":" + (_cfg.Password ?? "");
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(creds));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", b64);
        }
    }

    public bool Test(out string? error)
    {
        error = null;
        try
        {
            // The tunnel opened here stays open after Test returns.
            Open(); // needs token / org ready
            string b = BaseUrl; // přes otevřený tunel míří na lokální konec

            // Liveness: GET /health.
            string version = "";
            using (var resp = _http.GetAsync(b + "/health").GetAwaiter().GetResult())
            {
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                {
                    error = $"HTTP {(int)resp.StatusCode} na /health: {Trim(body, 200)}";
                    return false;
                }
                // Only a string-valued "version" is read. If it is missing or not a string, the
                // message shows "?".
                version = ExtractJsonField(body, "version");
            }

            // Zkušební zápis s prázdným tělem ověří autorizaci a cílový bucket / databázi.
            using (var probe = new HttpRequestMessage(HttpMethod.Post, BuildWriteUrl()))
            {
                // Prázdné tělo = 0 řádků.
                probe.Content = new StringContent("", new UTF8Encoding(false));
                probe.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
                ApplyAuth(probe);
                using var resp = _http.SendAsync(probe).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                {
                    string respBody = "";
                    try { respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch { }
                    error = $"HTTP {(int)resp.StatusCode} při zápisu: {Trim(respBody, 300)}";
                    return false;
                }
            }

            // On success the status text is also returned through error.
            error = $"OK – InfluxDB {(string.IsNullOrEmpty(version) ? "?" : version)}, "
                  + (IsV2 ? "bucket " + _cfg.Bucket : "db " + _cfg.Bucket)
                  + (_cfg.UsesSsh && _tunnel != null ? $" (přes SSH tunel, lokální port {_tunnel.LocalPort})" : "");
            return true;
        }
        catch (Exception ex)
        {
            // Celý řetězec vnořených výjimek (SSH/HTTP chyby bývají zabalené).
            var sb = new StringBuilder();
            // Messages run from the outermost exception inward, joined by " → ".
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(e.Message);
            }
            error = sb.ToString();
            return false;
        }
    }

    public void Dispose() => CloseTunnel();

    // ───── Helpery ─────

    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// 1 tick = 100 ns, e.g. 1 s after the epoch = 10,000,000 ticks → 1,000,000,000 ns. Dates
    /// before 1970 give negative values.
    /// </summary>
    private static long ToUnixNanos(DateTime utc) =>
        (utc - Epoch).Ticks * 100L; // 1 tick = 100 ns

    /// <summary>LP-escape measurement name: escapuje <c>,</c> a <c> </c> (space).</summary>
    private static string EscapeMeasurement(string s) =>
        s.Replace(",", "\\,").Replace(" ", "\\ ");

    /// <summary>LP-escape tag key/value: <c>,</c> <c>=</c> <c> </c> prefix backslash.</summary>
    private static string EscapeTag(string s) =>
        s.Replace(",", "\\,").Replace("=", "\\=").Replace(" ", "\\ ");

    /// <summary>LP field string "..." — escape <c>\\</c> a <c>"</c>.</summary>
    private static string EscapeFieldString(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string Trim(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks are flattened to keep the message on one line. Text longer than max is cut
        // and "…" added, e.g. 500 chars, max 300 → 300 chars + "…".
        s = s.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    private static string ExtractJsonField(string json, string field)
    {
        // Rychlá extrakce jednoho textového pole bez parsování celého JSON.
        if (string.IsNullOrEmpty(json)) return "";
        // Takes the first "field": "…" match, with any whitespace around the colon. A value
        // containing a quote is not matched.
        var m = Regex.Match(json, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }
}
