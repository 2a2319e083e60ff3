/*
 * Runs the REST API on an embedded Kestrel host and implements the alarm acknowledge and alarm
 * comment handlers. Start reloads role definitions and hooks the push and e-mail notification
 * filters to this server's tag-scope checks. It then works out which HTTP/HTTPS endpoints to bind,
 * and if binding fails it retries with plain HTTP on localhost only. Each request is handled
 * synchronously on the Kestrel thread through HandleRequest. The alarm handlers check that the tag
 * is in the caller's scope, update the alarm driver and database, write an audit record and reply
 * with JSON. Stop shuts down the visualization, then takes and disposes the host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Processing;
using DormeLor.Drivers.Output.Push;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace DormeLor.Api
{
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// The check runs on the trimmed text, so a 2001-character comment is rejected with 400 and
        /// a 2000-character one is accepted.
        /// </summary>
        public const int MaxAlarmCommentLength = 2000;
        #region Construction

        private readonly AddressSpace _addressSpace;
        private readonly ConfigDatabase _database;
        private WebApplication _host;
        private string _listening;
        private readonly RestEndpointSettings _endpoints;
        private readonly DriverManager _driverManager;
        public int ActiveHttpsPort { get; private set; }
        private readonly LoginThrottle _loginThrottle = new LoginThrottle();
        private readonly ModbusTestResultStore _modbusTestResults;
        private static int _siemensScanRunning;
        private const string AdminOnlyMessage = "Ke správě serveru se může přihlásit jen Administrator s právem „Spravovat server“. Ostatní se přihlašují do Vizualizace.";

        public RestApiServer(AddressSpace addressSpace, ConfigDatabase database, DriverManager driverManager = null,
            RestEndpointSettings endpoints = null)
        {
            _addressSpace = addressSpace;
            _database = database;
            _driverManager = driverManager;
            // When no settings object is passed in, they are loaded from the stored configuration.
            _endpoints = endpoints ?? RestEndpointSettings.Load();
            _modbusTestResults = new ModbusTestResultStore();
        }

        public RestEndpointSettings Endpoints { get { return _endpoints; } }

        public string ListeningSummary
        {
            get
            {
                // _listening is set only after a host has started, so this placeholder also covers
                // the case where both bind attempts in Start failed.
                if (_host == null || _listening == null) return "(neběží)";
                if (ActiveHttpsPort <= 0) return _listening;
                return _listening + " | TLS SHA-256 " + RestTls.Sha256Fingerprint;
            }
        }

        public void Start()
        {
            // A failure to reload roles is logged but does not stop the startup.
            try { _database.ReloadRoleDefs(); }
            catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] načtení rolí", ex); }

            // Push notifikace smí posílat jen alarmy tagů, které roli patří.
            DormeLor.Drivers.Output.Push.PushService.RoleSeesTag = RoleSeesTag;

            // stejný obor pro e-mailové notifikace
            DormeLor.Drivers.Output.NotificationSender.TagInBlocks =
                (blocks, group) => TagInBlocks(blocks, group);
            RestEndpointSettings endpoints = _endpoints;
            int httpPort = endpoints.HttpEnabled ? endpoints.HttpPort : 0;
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            // Reset before binding so that a failed or fallback start never reports a stale HTTPS
            // port.
            ActiveHttpsPort = 0;
            if (endpoints.HttpsEnabled)
            {
                cert = RestTls.LoadOrCreate(endpoints, out string tlsNote);
                if (cert == null)
                    ConsoleLogger.Warn("[RestAPI] HTTPS na portu " + endpoints.HttpsPort + " nespuštěno: " + tlsNote);
            }
            bool loopbackOnly = false;
            // Nothing usable to bind. For example, HTTP is disabled with HttpPort 8080 and no
            // certificate could be made, so the server listens on localhost:8080; a non-positive
            // HttpPort falls back to the default port.
            if (httpPort == 0 && cert == null)
            {
                ConsoleLogger.Warn("[RestAPI] Žádný povolený endpoint (HTTP vypnuto, HTTPS selhalo) – zapínám HTTP jen pro localhost.");
                httpPort = endpoints.HttpPort > 0 ? endpoints.HttpPort : RestEndpointSettings.DefaultHttpPort;
                loopbackOnly = true;
            }
            try
            {
                // ActiveHttpsPort is set only after StartHost returns, so it reflects a port that
                // actually bound.
                _host = StartHost(httpPort, loopbackOnly, cert, cert != null ? endpoints.HttpsPort : 0);
                if (cert != null) ActiveHttpsPort = endpoints.HttpsPort;
            }
            catch (Exception ex)
            {
                // First bind failed. The retry uses HTTP on loopback only and no TLS. If that also
                // fails, Start returns before _listening is set and before the visualization is
                // restarted.
                ConsoleLogger.Warn("[RestAPI] Nelze naslouchat (" + Describe(httpPort, loopbackOnly, cert != null ? endpoints.HttpsPort : 0)
                                   + "): " + ex.GetBaseException().Message + " – zkouším jen HTTP pro localhost.");
                httpPort = endpoints.HttpPort > 0 ? endpoints.HttpPort : RestEndpointSettings.DefaultHttpPort;
                try
                {
                    _host = StartHost(httpPort, loopbackOnly: true, null, 0);
                }
                catch (Exception ex2)
                {
                    ConsoleLogger.Error("[RestAPI] REST API neběží: " + ex2.GetBaseException().Message);
                    return;
                }
                // The fallback has no TLS, so the certificate is cleared before being stored in
                // _tlsCert.
                cert = null;
                loopbackOnly = true;
            }

            // ActiveHttpsPort is still 0 in the fallback path, so only the HTTP endpoint is
            // listed.
            _listening = Describe(httpPort, loopbackOnly, ActiveHttpsPort);
            ConsoleLogger.Ok("[RestAPI] Naslouchám: " + _listening);
            // The certificate is stored before RestartVisu runs; it is null when HTTPS is not
            // active.
            _tlsCert = cert;
            RestartVisu();
            if (ActiveHttpsPort > 0)
                ConsoleLogger.Info("  otisk certifikátu (SHA-256): " + RestTls.Sha256Fingerprint);

            if (!endpoints.WebUi)
            {
                ConsoleLogger.Info("[WebUI] Webová správa vypnuta (Rest.WebUi / INDUSTRY_WEB_UI).");
            }
            else if (WebUi.AssetCount == 0)
            {
                ConsoleLogger.Warn("[WebUI] Webová správa není v tomto sestavení k dispozici.");
            }
            else
                ConsoleLogger.Ok(ActiveHttpsPort > 0
                    ? string.Format(CultureInfo.InvariantCulture, "[WebUI] Webová správa: https://{0}:{1}/", Environment.MachineName, ActiveHttpsPort)
                    : string.Format(CultureInfo.InvariantCulture, "[WebUI] Webová správa: http://localhost:{0}/ (jen z tohoto počítače)", httpPort));
        }

        private static string Describe(int httpPort, bool loopbackOnly, int httpsPort)
        {
            var parts = new List<string>();
            if (httpPort > 0)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/api/", loopbackOnly ? "localhost" : "*", httpPort));
            if (httpsPort > 0)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "https://*:{0}/api/", httpsPort));
            return string.Join(", ", parts);
        }

        private WebApplication StartHost(int httpPort, bool loopbackOnly, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, int httpsPort)
        {
            // The slim builder gets no command-line args and its configuration sources are
            // cleared, so only the settings made in code apply. Its logging providers are removed
            // too.
            var hostBuilder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = new string[0],
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = "Production",
            });
            hostBuilder.Configuration.Sources.Clear();
            hostBuilder.Logging.ClearProviders();
            // NoConsoleLifetime is registered as the IHostLifetime in place of the default one.
            hostBuilder.Services.AddSingleton<IHostLifetime, NoConsoleLifetime>();
            hostBuilder.WebHost.ConfigureKestrel(options =>
            {
                options.AddServerHeader = false;
                // Synchronous body I/O must be allowed because the handler below runs
                // synchronously. Kestrel throws on synchronous reads and writes otherwise.
                options.AllowSynchronousIO = true;
                // Request bodies are capped at 16 MiB (16,777,216 bytes).
                options.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
                if (httpPort > 0)
                {
                    if (loopbackOnly) options.ListenLocalhost(httpPort);
                    else options.ListenAnyIP(httpPort);
                }
                // HTTPS binds on all interfaces, and only when both a certificate and a port are
                // given.
                if (cert != null && httpsPort > 0)
                    options.ListenAnyIP(httpsPort, o => o.UseHttps(cert));
            });
            var app = hostBuilder.Build();
            app.Run(http =>
            {
                // The whole request is processed on this call, and the returned task is already
                // complete, so the Kestrel thread is held for the duration of the request.
                HandleRequest(new ApiContext(http), false);
                return Task.CompletedTask;
            });

            try
            {
                // Bind errors such as a port already in use surface here, synchronously.
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // The half-built app is disposed before rethrowing so that Start can retry on
                // other endpoints. A failure during disposal is ignored so the original exception
                // propagates.
                try { ((IDisposable)app).Dispose(); } catch { }
                throw;
            }

            return app;
        }

        private bool IsAllowedTransport(ApiRequest req)
        {
            // HTTPS connections, or a configuration that allows HTTP from the network, pass at
            // once. Otherwise plain HTTP is accepted only from loopback or local clients, and a
            // request with no remote endpoint is refused.
            if (req.IsSecureConnection || _endpoints.HttpNetwork) return true;
            IPAddress remote = req.RemoteEndPoint?.Address;
            return remote != null && (IPAddress.IsLoopback(remote) || req.IsLocal);
        }

        private static string ClientAddress(ApiRequest req)
        {
            return req.RemoteEndPoint?.Address?.ToString() ?? "unknown";
        }

        public void Stop()
        {
            StopVisu();
            // Interlocked.Exchange lets only one caller take the host, so repeated Stop or Dispose
            // calls return early after StopVisu.
            WebApplication host = Interlocked.Exchange(ref _host, null);
            if (host == null) return;
            // The stop waits up to 3 seconds. Errors are swallowed so that shutdown always reaches
            // the log line.
            try { host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult(); } catch { }
            try { ((IDisposable)host).Dispose(); } catch { }
            ConsoleLogger.Info("[RestAPI] Zastaven.");
        }

        public void Dispose()
        {
            Stop();
        }
        #endregion
        #region Rozcestník

        /// <summary>
        /// Acknowledges one alarm by opcItemId. Invalid input or a missing alarm driver gives 400,
        /// an out-of-scope tag gives the out-of-scope reply, and a refused acknowledgement gives
        /// 409 with the driver's detail.
        /// </summary>
        private void HandleAlarmAck(ApiResponse resp, string body, UserContext u)
        {
            Dictionary<string, object> d = FromJson<Dictionary<string, object>>(body);
            string item = d != null && d.ContainsKey("opcItemId") ? d["opcItemId"]?.ToString() : null;
            var alarms = _driverManager?.GetAlarmDriver();
            if (string.IsNullOrWhiteSpace(item) || alarms == null)
            { GwError(resp, 400, "Chybí opcItemId."); return; }
            // Potvrdit alarm může jen ten, kdo tag vidí.
            if (!InScope(item))
            {
                SendOutOfScope(resp);
                return;
            }
            // než se alarm vymaže: Push o potvrzení čte jeho název a hodnotu
            AlarmStatusInfo before;
            // The snapshot is taken before Acknowledge because the push message needs the alarm's
            // level, type and value. before stays null if the item has no status entry.
            alarms.GetStatusSnapshot().TryGetValue(item, out before);

            string detail;
            if (!alarms.Acknowledge(item, u?.Username, out detail))
            {
                GwError(resp, 409, detail); return;
            }
            // Push, then history, then audit. The driver has already accepted the acknowledgement
            // by this point, so a failed history update is only logged.
            PushAck(item, before, u);
            int ackTagId = TagIdOf(item);
            // A tag id of 0 means no tag row, and the history update is skipped.
            if (ackTagId > 0)
                try { _database.AckAlarmHistory(ackTagId, u?.UserId ?? 0); }
                catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] AckAlarmHistory", ex); }
            _database.AddAuditTrail(u?.UserId, "ALARM_ACK", "Alarm", item,
                "Alarm potvrzen: " + _addressSpace.ExternalName(item),
                null, null, u?.ClientIp, true, null);

            SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true }, { "opcItemId", item }, { "ackedBy", u?.Username ?? "" } }));
        }

        private void PushAck(string item, AlarmStatusInfo s, UserContext u)
        {
            try
            {
                // No push is sent without a pre-ack snapshot, without an alarm entry for the item
                // in the visualization config, or without its "push" setting.
                if (s == null || !VisuCfg().Alarm.TryGetValue(item, out var ap) || !ap.ContainsKey("push")) return;
                int push = Convert.ToInt32(ap["push"], CultureInfo.InvariantCulture);
                // "push" is a bitmask: level 2 and above tests bit 2, lower levels test bit 1. For
                // example, push=2 at level 1 gives 2&1=0, so nothing is sent; at level 3 it gives
                // 2&2=2, so the push is sent.
                if ((push & (s.Level >= 2 ? 2 : 1)) == 0) return;
                PushService.Attach(_database);
                PushService.Enqueue(new PushService.AlarmEvent
                {
                    Kind = "ACK", ItemId = item, Name = _addressSpace.ExternalName(item), Level = s.Level, Type = s.Type,
                    Value = s.Value, Units = _addressSpace.GetTag(item)?.Units ?? "", User = u?.Username ?? ""
                });
            }
            catch (Exception ex) { ConsoleLogger.Exception("[Push] potvrzení", ex); }
        }

        private void HandleAlarmComment(ApiResponse resp, string body, UserContext u)
        {
            Dictionary<string, object> d = FromJson<Dictionary<string, object>>(body);
            if (d == null) { GwError(resp, 400, "Neplatný požadavek."); return; }
            // Whitespace-only text trims to empty and is rejected.
            string text = d.ContainsKey("text") ? (d["text"]?.ToString() ?? "").Trim() : "";
            if (text.Length == 0) { GwError(resp, 400, "Komentář je prázdný."); return; }
            if (text.Length > MaxAlarmCommentLength)
            {
                GwError(resp, 400, "Komentář je delší než " + MaxAlarmCommentLength + " znaků.");
                return;
            }
            long historyId = 0L;
            // An unparseable historyId leaves 0, so the opcItemId path is taken.
            if (d.TryGetValue("historyId", out object h) && h != null)
                long.TryParse(Convert.ToString(h, CultureInfo.InvariantCulture), out historyId);
            string item = d.ContainsKey("opcItemId") ? d["opcItemId"]?.ToString() : null;
            int tagId = 0;
            // With a history id, the tag and item come from the stored record and override any
            // opcItemId in the body.
            if (historyId > 0)
            {
                var hist = SignalStore.GetAlarmHistoryById(_database, historyId);
                if (hist == null) { GwError(resp, 404, "Záznam alarmu neexistuje."); return; }
                tagId = hist.Value.Key;
                item = hist.Value.Value;
            }
            else
            {
                tagId = TagIdOf(item);
                if (tagId == 0) { GwError(resp, 404, "Tag neexistuje."); return; }
                // Without a history id, the comment is attached to the tag's latest alarm event.
                historyId = _database.LastAlarmEventId(tagId);
            }
            // Alarm na tagu mimo obor je pro tohoto klienta jako by neexistoval.
            if (!InScope(item))
            {
                SendOutOfScope(resp);
                return;
            }
            long id = _database.AddAlarmComment(historyId, tagId, u?.UserId ?? 0, u?.Username, text);
            _database.AddAuditTrail(u?.UserId, "ALARM_COMMENT", "Alarm", item ?? tagId.ToString(CultureInfo.InvariantCulture), "Komentář k alarmu: " + text,
                                    null, null, u?.ClientIp, true, null);
            SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true }, { "id", id }, { "historyId", historyId } }));
        }

        private void HandleGetAlarmComments(ApiResponse resp, ApiRequest req)
        {
            // A history id above 0 takes precedence, and the tag parameter is then not looked up.
            long.TryParse(req.QueryString["historyId"], out long hist);
            int tagId = hist > 0 ? 0 : TagIdOf(req.QueryString["tag"]);
            // With neither a valid history id nor a known tag, an empty list is returned with
            // status 200, not an error.
            if (hist <= 0 && tagId == 0)
            { SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "items", new List<object>() } })); return; }
            // A missing or invalid limit is passed through as 0.
            int.TryParse(req.QueryString["limit"], out int limit);
            SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "items", _database.GetAlarmComments(hist, tagId, limit) } }));
        }

        // Tag podle symbolického jména.
        private int TagIdOf(string itemId)
        {
            // Null, empty and non-positive ids all come out as 0, so callers test only for 0.
            if (string.IsNullOrEmpty(itemId)) return 0;
            int id = SignalStore.TagIdOf(_database, itemId);
            return id > 0 ? id : 0;
        }
        #endregion
        #region Implementace

        private const int AuditDocumentMaxRows = 50000;

        /// <summary>
        /// ThreadStatic gives each thread its own copy. Requests run synchronously on their Kestrel
        /// thread, so a value set while handling one request is visible only to code on that
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static bool _replaying;

        [ThreadStatic]
        private static UserContext _replayUser;

        public string VisuStatus { get; private set; } = "Vypnuto";
        private readonly object _visuLock = new object();
        private WebApplication _visuHost;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 _tlsCert;
        private int _visuClients;
        /// <summary>
        /// volatile makes reads from request threads see the most recently assigned config
        /// reference.
        /// </summary>
        private volatile VisuConfig _visuCfg;
        private const int GmpSignMaxFails = 5;
        private readonly object _gmpDecideLock = new object();
        private readonly Dictionary<int, List<DateTime>> _gmpSignFails =
            new Dictionary<int, List<DateTime>>();

        [ThreadStatic]
        private static TagScope _scope;
        #endregion

    }
}
