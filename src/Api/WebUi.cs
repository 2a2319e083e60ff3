/*
 * Serves the web interface files embedded in the assembly. Resources under the admin and
 * visualisation prefixes are read once into two case-insensitive maps, each file with its bytes, a
 * content type from its extension and an ETag from its SHA-256 hash. TryServe answers GET and HEAD
 * for top-level file names from one map, lets the visualisation UI borrow PNG and SVG images from
 * the admin set, and supports If-None-Match revalidation. ServeNotFound builds a self-contained
 * 404 or web-UI-disabled page in the language PickLanguage chooses from Accept-Language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace DormeLor.Api
{
    /// <summary>
    /// Servír webového rozhraní přímo z REST API bez nutnosti reverse proxy/IIS.
    /// Soubory jsou vložené do assembly jako prostředky.
    /// </summary>
    internal static class WebUi
    {
        /// <summary>
        /// Resource names starting with these prefixes are the served files; the rest of the name
        /// becomes the lookup key.
        /// </summary>
        private const string Prefix = "webui/";
        private const string VisuPrefix = "visuui/";

        // Assety se načítají jednou; assembly se za běhu nemění.
        private static readonly Dictionary<string, Asset> _assets = Load(Prefix);
        private static readonly Dictionary<string, Asset> _visuAssets = Load(VisuPrefix);

        /// <summary>
        /// Builds a map from relative name to asset; an error while reading logs a warning and
        /// returns what was loaded before it, so the UI may be partly or wholly missing instead of
        /// the static initializer failing.
        /// </summary>
        private static Dictionary<string, Asset> Load(string prefix)
        {
            var map = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    using Stream stream = asm.GetManifestResourceStream(res);
                    using var ms = new MemoryStream();
                    // A resource that cannot be opened is skipped.
                    if (stream == null) continue;
                    stream.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    // Key is the resource name without the prefix, with backslashes turned into
                    // slashes; e.g. 'webui/app.js' becomes 'app.js'.
                    string relPath = res.Substring(prefix.Length).Replace('\\', '/');

                    // The ETag is the first 8 bytes of the SHA-256 as 16 upper-case hex characters
                    // in quotes, so it changes whenever the file content changes.
                    map[relPath] = new Asset
                    {
                        Data = data,
                        ContentType = TypeOf(relPath),
                        ETag = "\"" + Convert.ToHexString(SHA256.HashData(data), 0, 8) + "\""
                    };
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Warn("[WebUI] Soubory webového rozhraní nelze načíst: " + ex.Message);
            }
            return map;
        }

        /// <summary>Počet načtených assetů (pro diagnostiku/log).</summary>
        public static int AssetCount => _assets.Count;

        private sealed class Asset
        {
            public byte[] Data;
            public string ContentType;
            public string ETag;
        }

        /// <summary>
        /// Maps the extension, ignoring case, to a Content-Type; text types declare UTF-8 and
        /// unknown extensions are sent as application/octet-stream.
        /// </summary>
        private static string TypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".js":   return "text/javascript; charset=utf-8";
                case ".svg":  return "image/svg+xml";
                case ".png":  return "image/png";
                case ".ico":  return "image/x-icon";
                case ".webmanifest": return "application/manifest+json; charset=utf-8";
                default:      return "application/octet-stream";
            }
        }

        /// <summary>
        /// Pokud cesta odpovídá assetu vloženému v assembly, zapíše odpověď a vrátí true;
        /// jinak vrátí false a odpověď nechá beze změny.
        /// </summary>
        /// <param name="path">Cesta požadavku mimo "/api" prefix.</param>
        /// <param name="visu">Uživatelské GUI</param>
        public static bool TryServe(ApiRequest req, ApiResponse resp, string path, string method
            , bool visu = false)
        {
            // Other methods are not served here; false leaves the response untouched.
            if (method != "GET" && method != "HEAD") return false;

            string norm = path.TrimStart('/');
            // An empty path means the root and serves index.html; favicon requests get the logo
            // SVG instead.
            if (norm.Length == 0 || norm == "index.html") norm = "index.html";
            if (norm == "favicon.ico") norm = "logo.svg";

            // podadresáře a ".." odmítnout
            if (norm.IndexOf('/') >= 0 || norm.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;

            // The chosen map is tried first; for the visualisation UI a .png or .svg not found
            // there is taken from the admin map, e.g. a visu request for 'logo.svg' falls back to
            // the admin logo.
            Dictionary<string, Asset> dict = visu ? _visuAssets : _assets;
            if (!dict.TryGetValue(norm, out Asset asset)
                && !(visu 
                     && (norm.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                         || norm.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) 
                     && _assets.TryGetValue(norm, out asset)))
            { 
                return false;
            }

            // Headers go on before the 304 check, so a not-modified reply also carries the
            // security headers and the ETag.
            AddSecurityHeaders(resp);
            // no-cache lets the browser keep a copy but revalidate each time, which the ETag
            // comparison below makes cheap.
            resp.AddHeader("Cache-Control", "no-cache");
            resp.AddHeader("ETag", asset.ETag);

            string ifNoneMatch = req.Headers["If-None-Match"];
            // Exact string match only: a list of ETags or a weak W/ tag in If-None-Match does not
            // match and gets a full 200.
            if (!string.IsNullOrEmpty(ifNoneMatch) && ifNoneMatch == asset.ETag)
            {
                resp.StatusCode = 304;
                return true;
            }

            resp.StatusCode = 200;
            resp.ContentType = asset.ContentType;
            resp.ContentLength64 = asset.Data.Length;
            // HEAD gets the same status, headers and Content-Length, but no body.
            if (method == "GET") resp.OutputStream.Write(asset.Data, 0, asset.Data.Length);
            return true;
        }

        /// <summary>
        /// Z hlavičky Accept-Language vybere podporovaný jazyk s nejvyšší vahou
        /// (slovenština se zobrazí česky). Jinak se padá na anglickou verzi.
        /// </summary>
        internal static string PickLanguage(string acceptLanguage)
        {
            if (string.IsNullOrWhiteSpace(acceptLanguage)) return "en";

            string best = null;
            double bestQ = -1;

            // Each comma-separated entry is cut to its first two letters and kept only for cs, sk,
            // en or de, with sk reported as cs; e.g. 'de-AT;q=0.5, sk;q=0.8, fr' gives de at 0.5,
            // cs at 0.8 and skips fr, so cs wins.
            foreach (string part in acceptLanguage.Split(','))
            {
                string[] seg = part.Trim().Split(';');
                string lang = seg[0].Trim().ToLowerInvariant();
                if (lang.Length < 2) continue;

                string root = lang.Substring(0, 2);
                if (root != "cs" && root != "sk" && root != "en" && root != "de") continue;

                // Entries without q count as 1.0; an unparsable q leaves q at 0, because TryParse
                // sets its out value to 0 on failure.
                double q = 1.0;
                for (int i = 1; i < seg.Length; i++)
                {
                    string p = seg[i].Trim();
                    if (p.StartsWith("q=", StringComparison.OrdinalIgnoreCase))
                        double.TryParse(p.Substring(2), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out q);
                }

                // Strict greater-than keeps the first of equally weighted entries, so header order
                // breaks ties.
                if (q > bestQ)
                {
                    bestQ = q;
                    best = root == "sk" ? "cs" : root;
                }
            }

            return best ?? "en";
        }

        /// <summary>
        /// Stránka 404 v jazyce klienta; při vypnuté webové správě místo ní
        /// oznámení, jak správu zapnout.
        /// </summary>
        public static void ServeNotFound(ApiResponse resp, bool disabled
            , string acceptLanguage = null)
        {
            // PickLanguage returns only cs, en or de, so the final else branch is the Czech text.
            string lang = PickLanguage(acceptLanguage);

            string title, text;
            if (lang == "de")
            {
                title = disabled ? "Weboberfläche ist deaktiviert" : "Seite nicht gefunden";
                text = disabled
                    ? "Der Server Brirevan INDUSTRY läuft, die Weboberfläche ist jedoch derzeit deaktiviert. Aktiviert wird sie in der Serverkonfiguration: <code>Rest.WebUi</code> in der Datei DormeLor.dll.config (Windows) bzw. <code>INDUSTRY_WEB_UI=true</code> in /etc/brirevan-industry/industry.env (Linux) – danach den Dienst neu starten. "
                      + "Die Verwaltung über OPCConf funktioniert weiterhin."
                    : "Die angeforderte Seite existiert auf diesem Server nicht. "
                      + "<a href=\"/\">Zur Weboberfläche</a>.";
            }
            else if (lang == "en")
            {
                title = disabled ? "Web management is disabled" : "Page not found";
                text = disabled
                    ? "The Brirevan INDUSTRY server is running, but its web management is currently disabled. "
                      + "It is enabled in the server configuration: <code>Rest.WebUi</code> in DormeLor.dll.config (Windows) or "
                      + "<code>INDUSTRY_WEB_UI=true</code> in /etc/brirevan-industry/industry.env (Linux) – then restart the service. "
                      + "Management via OPCConf keeps working."
                    : "The requested page does not exist on this server. "
                      + "<a href=\"/\">Go to web management</a>.";
            }
            else
            {
                title = disabled ? "Webová správa je vypnutá" : "Stránka nenalezena";
                text = disabled
                    ? "Server Brirevan INDUSTRY běží, ale webová správa je na něm momentálně vypnutá. "
                      + "Zapíná se v nastavení serveru: <code>Rest.WebUi</code> v souboru DormeLor.dll.config (Windows), "
                      + "resp. <code>INDUSTRY_WEB_UI=true</code> v /etc/brirevan-industry/industry.env (Linux) – poté restartujte službu. "
                      + "Správa přes OPCConf funguje dál."
                    : "Požadovaná stránka na tomto serveru neexistuje. "
                      + "<a href=\"/\">Přejít na webovou správu</a>.";
            }

            // One self-contained document with inline CSS and no scripts, matching the narrow
            // Content-Security-Policy set below; title and text are fixed strings, not request
            // data.
            string html =
                "<!doctype html><html lang=\"" + lang + "\"><head><meta charset=\"utf-8\">" +
                "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                "<meta name=\"robots\" content=\"noindex\">" +
                "<title>" + title + " – Brirevan INDUSTRY</title>" +
                "<style>body{margin:0;min-height:100vh;display:grid;place-items:center;" +
                "background:#f3f6fa;color:#1b2430;font:15px/1.5 system-ui,-apple-system,'Segoe UI',Roboto,sans-serif;padding:16px;box-sizing:border-box}" +
                ".c{max-width:520px;background:#fff;border:1px solid #dde3ea;border-radius:12px;padding:28px}" +
                "h1{font-size:20px;margin:0 0 12px}.b{font-weight:700;letter-spacing:.06em;color:#64707d;font-size:12px;margin-bottom:8px}" +
                "code{background:#eef2f6;padding:1px 5px;border-radius:4px;font-size:13px}a{color:#0078d4}" +
                "@media(prefers-color-scheme:dark){body{background:#0e131b;color:#e3e9f0}" +
                ".c{background:#161d27;border-color:#2a3442}code{background:#222c3a}a{color:#3aa0ff}}" +
                "</style></head><body><div class=\"c\"><div class=\"b\">BRIREVAN INDUSTRY · 404</div>" +
                "<h1>" + title + "</h1><p>" + text + "</p></div></body></html>";

            byte[] buf = System.Text.Encoding.UTF8.GetBytes(html);
            // This policy allows only inline styles, unlike the asset policy in
            // AddSecurityHeaders.
            resp.AddHeader("Content-Security-Policy", "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'");
            resp.AddHeader("X-Content-Type-Options", "nosniff");
            resp.AddHeader("X-Frame-Options", "DENY");
            resp.AddHeader("Referrer-Policy", "no-referrer");
            // no-store keeps browsers from holding the 404 or disabled notice, so it disappears
            // once the page exists or the UI is enabled.
            resp.AddHeader("Cache-Control", "no-store");
            resp.StatusCode = 404;
            resp.ContentType = "text/html; charset=utf-8";
            resp.ContentLength64 = buf.Length;
            resp.OutputStream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Sent with every served asset: content only from the same origin (images also as data:
        /// URIs), no framing, no MIME sniffing, no referrer and an isolated opener context.
        /// </summary>
        private static void AddSecurityHeaders(ApiResponse resp)
        {
            resp.AddHeader("Content-Security-Policy", "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; font-src 'self'; manifest-src 'self'; worker-src 'self'; form-action 'none'; base-uri 'none'; frame-ancestors 'none'");
            resp.AddHeader("X-Content-Type-Options", "nosniff");
            resp.AddHeader("X-Frame-Options", "DENY");
            resp.AddHeader("Referrer-Policy", "no-referrer");
            resp.AddHeader("Cross-Origin-Opener-Policy", "same-origin");
        }
    }
}
