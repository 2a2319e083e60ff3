using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DormeLor.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DormeLor.Drivers.Gateway;

/// <summary>
/// HTTP server driver (Kestrel). The driver opens a listener per port and scheme and accepts data that clients send
/// in the body (POST/PUT) or as query parameters (GET/DELETE). Each connection is an endpoint group (Host = base path:
/// <c>restapi/</c>, <c>/</c>, <c>csv/</c>). The tag <c>Topic</c> selects a subpath below the base path.
/// </summary>
public sealed class HttpServerDriver : GatewayDriverBase
{
    public const int DefaultPort = 8090;

    private readonly Dictionary<string, WebApplication> _hosts = new();          // one listener per port+TLS
    private readonly Dictionary<string, string> _portErrors = new();             // error per listener key

    public HttpServerDriver(List<GatewayConnection> connections, AddressSpace addressSpace, GatewayTagLearner learner)
        : base(connections, addressSpace, learner) { }

    public override string Name => "HttpServer";

    protected override bool UsesMessageTimeout => true;
    protected override int DefaultStaleSec(GatewayConnection c) => 300;

    static int PortOf(GatewayConnection c) => c.Port > 0 ? c.Port : DefaultPort;
    static bool TlsOf(GatewayConnection c) => c.B("tls", false);
    /// <summary>
    /// Example: port 8090 with TLS gives the key "8090s"; without TLS it gives "8090".
    /// </summary>
    static string ListenerKey(GatewayConnection c) => $"{PortOf(c)}{(TlsOf(c) ? "s" : "")}";

    /// <summary>Base path normalization: lower case, with a leading and without a trailing slash; <c>"/"</c> = root.</summary>
    public static string NormalizePath(string p)
    {
        p = (p ?? "").Trim();
        if (p.Length == 0) return "/";
        if (!p.StartsWith("/")) p = "/" + p;
        // Examples: " RestAPI/ " gives "/restapi", and "///" trims to empty, which falls back to
        // "/".
        return p.TrimEnd('/').ToLowerInvariant() is { Length: > 0 } s ? s : "/";
    }

    protected override void StartConnections()
    {
        List<IGrouping<string, GatewayConnection>> all;
        // The connections are snapshotted under the lock so the slow listener start-up runs
        // outside it.
        lock (Sync) all = Connections.GroupBy(ListenerKey).ToList();
        foreach (var g in all)
        {
            // The listener is instantiated by the first connection on a given port + scheme; conflicting settings on the same port are treated as an error
            // (a second HTTP/HTTPS on the same port would knock out the first one). One path = its own endpoint group.
            var first = g.First();
            int port = PortOf(first);
            bool tls = TlsOf(first);
            // A port appearing under two keys ("8090" and "8090s") means HTTP and HTTPS on the
            // same port. Every such group is marked as an error and none of them is started.
            if (all.Any(o => o.Key != g.Key && PortOf(o.First()) == port))
            {
                foreach (var c in g) SetStatus(c, "error", $"Port {port} je nastaven jednou jako HTTP a jinde jako HTTPS.");
                continue;
            }
            try
            {
                X509Certificate2? cert = null;
                if (tls)
                {
                    cert = RestTls.LoadOrCreate(RestEndpointSettings.Load(), out var why) ?? throw new InvalidOperationException("Certifikát pro HTTPS: " + why);
                }
                _hosts[g.Key] = StartHost(port, cert);
                // A successful start clears the error an earlier attempt left for this key.
                _portErrors.Remove(g.Key);
                Log($"Naslouchám na {(tls ? "https" : "http")}://*:{port}/ ({string.Join(", ", g.Select(c => NormalizePath(c.Host)))})");
                foreach (var c in g) SetStatus(c, "waiting", "Čeká na data");
            }
            catch (Exception ex)
            {
                var msg = ex.GetBaseException().Message;
                _portErrors[g.Key] = msg;
                foreach (var c in g) SetStatus(c, "error", $"Port {port}: {msg}");
            }
        }
    }

    protected override void StopConnections()
    {
        foreach (var host in _hosts.Values.ToList())
        {
            // Errors are swallowed so one listener failing to stop does not keep the others
            // running.
            try { host.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); } catch { }
            try { ((IDisposable)host).Dispose(); } catch { }
        }
        _hosts.Clear();
    }

    /// <summary>Build and start one Kestrel listener on <paramref name="port"/> from this service — without the ASP.NET host extras.</summary>
    WebApplication StartHost(int port, X509Certificate2? cert)
    {
        // Slim builder = Kestrel + routing only (without the unnecessary built-ins).
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),               // must not pick up the service CLI flags from the main host
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production
        });
        builder.Configuration.Sources.Clear();          // no appsettings.json: we read nothing from the CWD
        builder.Logging.ClearProviders();               // the listener's own logs do not go to the service console
        builder.Services.AddSingleton<IHostLifetime, NoConsoleLifetime>();  // no console "Now listening on…"
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = 4 * 1024 * 1024;      // global ceiling; the endpoint's connection has its own limit
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            // The HTTPS listener brings its own certificate (the one the API shows), independently of RestApi:UseTls.
            if (cert is not null) k.ListenAnyIP(port, o => o.UseHttps(cert));
            else k.ListenAnyIP(port);
        });

        var app = builder.Build();
        // The port is passed along so routing only considers connections of this listener.
        app.Run(ctx => Handle(ctx, port));      // app.Run(RequestDelegate) — the catch-all here serves only this driver

        // On a startup error (port occupied) we get the exception synchronously, not via the task.
        try { app.StartAsync().GetAwaiter().GetResult(); }
        catch { try { ((IDisposable)app).Dispose(); } catch { } throw; }
        return app;
    }

    // ------------------------------------------------------------------ request

    async Task Handle(HttpContext ctx, int port)
    {
        var req = ctx.Request;
        var path = NormalizePath(req.Path.Value);
        var method = req.Method.ToUpperInvariant();
        var ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "?";

        // The longest matching endpoint group; "/" serves whatever path does not match anything more specific.
        GatewayConnection? conn = null; string sub = "";
        lock (Sync)
        {
            // Matching goes by port only. A port shared by HTTP and HTTPS never gets a listener,
            // so the port alone identifies it.
            foreach (var c in Connections.Where(c => PortOf(c) == port).OrderByDescending(c => NormalizePath(c.Host).Length))
            {
                var basePath = NormalizePath(c.Host);
                // The check appends "/" so that base "/restapi" does not capture "/restapix".
                // Because the list is sorted longest first, "/" (length 1) is tried last and
                // matches anything left over.
                if (path == basePath || basePath == "/" || path.StartsWith(basePath + "/", StringComparison.Ordinal))
                {
                    conn = c;
                    // Worked example: base "/restapi" with path "/restapi/line1/a" gives sub
                    // "line1/a", and path "/restapi" gives "". Under base "/", path "/x/y" gives
                    // "x/y".
                    sub = basePath == "/" ? path.TrimStart('/') : path.Length > basePath.Length ? path[(basePath.Length + 1)..] : "";
                    break;
                }
            }
        }
        if (conn is null) { await Reply(ctx, 404, "Neznámá cesta."); return; }

        if (Paused) { await Reply(ctx, 503, "Driver je pozastaven."); return; }
        if (!IpAllowed(conn, ctx.Connection.RemoteIpAddress)) { await Reply(ctx, 403, $"Adresa {ip} není povolená."); return; }
        if (!Authorized(conn, req)) { ctx.Response.Headers["WWW-Authenticate"] = "Bearer"; await Reply(ctx, 401, "Chybí nebo nesedí token."); return; }

        var methods = conn.S("methods", "POST,PUT,GET").ToUpperInvariant().Split(',').Select(m => m.Trim());
        // Example: "post, get" allows POST and GET. An empty setting allows no method.
        if (!methods.Contains(method)) { await Reply(ctx, 405, $"Metoda {method} není povolená."); return; }

        string body, contentType = req.ContentType ?? "";
        if (method is "GET" or "DELETE")
        {
            // A bare GET returns the values themselves (the server is the device); with parameters it behaves as an incoming message (query -> body).
            var query = req.Query.Where(kv => !string.Equals(kv.Key, "token", StringComparison.OrdinalIgnoreCase)).ToList();
            if (query.Count == 0)
            {
                // A bare GET on an endpoint with allowRead off is answered like a disallowed
                // method.
                if (!conn.B("allowRead", true)) { await Reply(ctx, 405, "Čtení hodnot není povolené."); return; }
                await WriteValues(ctx, conn, sub);
                return;
            }
            // The query is re-encoded as a form body so ApplyMessage parses it the same way as a
            // urlencoded POST.
            body = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString())));
            contentType = "application/x-www-form-urlencoded";
        }
        else
        {
            // Example: maxBodyKb 1024 gives 1,048,576. Zero or negative values become 1 kB.
            int max = Math.Max(1, conn.I("maxBodyKb", 1024)) * 1024;
            if (req.ContentLength is { } cl && cl > max)
            {
                await Reply(ctx, 413, $"Tělo je větší než {max / 1024} kB."); return;
            }
            using var sr = new StreamReader(req.Body, Encoding.UTF8);
            // The buffer holds one char more than the limit, so reading max+1 chars proves the
            // body is too long. The limit counts decoded UTF-8 chars, while the Content-Length
            // check above counts bytes.
            var buf = new char[max + 1];
            int n = 0, r;
            while (n <= max && (r = await sr.ReadAsync(buf, n, buf.Length - n)) > 0) n += r;
            if (n > max) { await Reply(ctx, 413, $"Tělo je větší než {max / 1024} kB."); return; }  // e.g. a missing Content-Length
            body = new string(buf, 0, n);
        }

        Capture(conn, $"{method} {req.Path.Value}", ip, contentType, body);

        var since = DateTime.UtcNow;
        int updated = ApplyMessage(conn, body, contentType, sub,
            t => string.IsNullOrEmpty(t.Topic) || string.Equals(t.Topic.Trim('/'), sub, StringComparison.OrdinalIgnoreCase),
            sub.Replace('/', '_'));
        var st = StateOf(conn);
        // Only an error recorded at or after the moment the message started being applied counts
        // for this request. Older errors do not turn the reply into 400.
        bool bad = st.LastErrorUtc.HasValue && st.LastErrorUtc.Value >= since;
        if (!bad) SetStatus(conn, "running", $"Poslední data z {ip}");

        // An error was recorded while applying the message: the sender gets 400 with the reason in the body.
        await ReplyJson(ctx, bad ? 400 : 200, new Dictionary<string, object> { ["success"] = !bad, ["updated"] = updated, ["message"] = bad ? st.Detail : "" });
    }

    /// <summary>GET without parameters: actual values of this endpoint's (or sub-path's) tags as one key-value object.</summary>
    async Task WriteValues(HttpContext ctx, GatewayConnection conn, string sub)
    {
        var obj = new Dictionary<string, object?>();
        // The tag list is copied under the lock; values are read from the address space outside
        // it.
        List<GatewayTag> tags; lock (Sync) tags = conn.Tags.ToList();
        foreach (var tag in tags)
        {
            // On the base path (empty sub) every tag is returned. On a sub-path only tags with
            // that exact topic are returned, so topic-less tags are skipped here, unlike in
            // ApplyMessage.
            if (!string.IsNullOrEmpty(sub) && !string.Equals((tag.Topic ?? "").Trim('/'), sub, StringComparison.OrdinalIgnoreCase)) continue;
            var def = AddressSpace.GetTag(tag.ItemId);
            if (def is null) continue;
            object? v = def.Value;
            if (v is float f) v = (double)f;       // float serializes as a noisy 17-digit number; a double prints like an engineer expects
            obj[tag.Name] = v;
        }
        await ReplyJson(ctx, 200, obj);
    }

    // ------------------------------------------------------------------ security

    /// <summary>Bearer/X-Api-Key token or ?token= (constant time) or HTTP Basic.</summary>
    static bool Authorized(GatewayConnection c, HttpRequest req)
    {
        var token = c.S("token", "");
        var user = c.S("user", "");
        var pass = c.S("password", "");
        bool wantToken = !string.IsNullOrEmpty(token), wantBasic = !string.IsNullOrEmpty(user);
        // With neither a token nor a user set, the endpoint accepts anyone who passed the IP
        // check.
        if (!wantToken && !wantBasic) return true;

        var auth = req.Headers["Authorization"].ToString();
        if (wantToken)
        {
            string? presented = null;
            // Lookup order is Bearer header, then X-Api-Key, then the token query value.
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) presented = auth[7..].Trim();
            presented ??= req.Headers["X-Api-Key"].ToString();
            if (string.IsNullOrEmpty(presented)) presented = req.Query["token"].ToString();
            // If the token does not match, Basic is still tried when it is configured, so either
            // credential is enough.
            if (Same(presented, token)) return true;
        }
        if (wantBasic && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Malformed Base64 throws here. The catch turns that into a plain refusal.
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim()));
                int i = decoded.IndexOf(':');
                // The split is at the first colon, so the user name must not be empty and the
                // password may contain ':'. Example: "ops:a:b" gives user "ops" and password
                // "a:b".
                if (i > 0 && Same(decoded[..i], user) && Same(decoded[(i + 1)..], pass ?? "")) return true;
            }
            catch { }
        }
        return false;
    }

    static bool Same(string a, string b)
    {
        if (a is null || b is null) return false;
        // The time taken does not depend on where the bytes differ. Inputs of different length
        // return false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    /// <summary>Is the caller's address on the allowed list? Empty means no limit; the list is separated by commas, semicolons or spaces and accepts IPv4/IPv6 addresses and CIDR ranges.</summary>
    public static bool IpAllowed(GatewayConnection c, IPAddress? ip)
    {
        var allow = c.S("allowIps", "");
        if (string.IsNullOrWhiteSpace(allow)) return true;   // not filled in = not restricted
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        foreach (var item in allow.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var e = item.Trim();
            int slash = e.IndexOf('/');
            if (slash < 0)
            {
                if (IPAddress.TryParse(e, out var one) && one.Equals(ip)) return true;
                continue;
            }
            if (!IPAddress.TryParse(e[..slash], out var net)) continue;
            if (!int.TryParse(e[(slash + 1)..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int len)) continue;
            var nb = net.GetAddressBytes();
            var ib = ip.GetAddressBytes();
            if (nb.Length != ib.Length) continue;            // different family
            bool match = true;
            // Only the first len bits are compared, capped at the address width. "/0" therefore
            // matches every address of that family, and "/40" on IPv4 acts like "/32".
            for (int i = 0; i < nb.Length * 8 && i < len; i++)
            {
                // Example: bit i=9 is in byte 1 under mask 0x40.
                int mask = 0x80 >> (i % 8);
                if ((nb[i / 8] & mask) != (ib[i / 8] & mask)) { match = false; break; }
            }
            if (match) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ replies

    static Task Reply(HttpContext ctx, int code, string message)
        => ReplyJson(ctx, code, new Dictionary<string, object> { ["success"] = code < 300, ["message"] = message });

    static async Task ReplyJson(HttpContext ctx, int code, object obj)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(obj);
        // Setting the length up front sends the reply with a fixed Content-Length instead of
        // chunked encoding.
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
    }

    // ------------------------------------------------------------------ write back

    protected override string? WriteToDevice(GatewayConnection c, GatewayTag t, string value) => null;
}
