/*
 * Serves the data behind the Visu page: a snapshot of the visualised tags with their alarm state
 * and blocks for one caller's scope, the settings, tag-selection and block endpoints, and a
 * WebSocket that pushes snapshots. Snapshots read the cached VisuCfg and the live address space,
 * and every write endpoint sets _visuCfg to null so the next snapshot reloads from the database.
 * Saving settings calls RestartVisu, so the host follows what was stored. The stream authenticates
 * on its own, counts its connections in _visuClients, which the settings JSON reports, and checks
 * the user and licence again before each send.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers.Gateway;
using Microsoft.AspNetCore.Http;

#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8619, CS8625

namespace DormeLor.Api
{
    /// <summary>
    /// REST API serveru: Vizualizace – snapshot hodnot pro rozsah role, nastavení Visu serveru,
    /// výběr tagů a bloky, živý WebSocket /api/visu/stream.
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        /// <summary>Stav vizualizovaných tagů v daném scope (null = plný přístup), bloky a interval.</summary>
        private Dictionary<string, object?> VisuSnapshot(TagScope scope)
        {
            // The config is taken once, so every tag in this snapshot comes from the same cached
            // instance even if another request clears the cache meanwhile.
            var cfg = VisuCfg();
            // Null when there is no alarm driver. Enabled tags then report level 0 and status OK.
            var alarmSnapshot = _driverManager?.GetAlarmDriver()?.GetStatusSnapshot();
            var tags = new List<object?>();
            // Tags keep the order of cfg.Tags, and tags outside the scope are dropped without
            // leaving a gap.
            foreach (string id in cfg.Tags)
            {
                if (!InScope(scope, id)) continue;
                // A tag not (yet) in the address space keeps its place with no value and bad
                // quality, so the page layout does not jump.
                TagDefinition tag = _addressSpace?.GetTag(id);
                cfg.Signals.TryGetValue(id, out SignalStore.Row sig);
                // Without a derived-signal row the value is rounded to 2 decimals. Rounded sends
                // NaN or infinity as null.
                int dec = sig?.Decimals ?? 2;
                // Rights are "rw" only when AccessRights is exactly 3, otherwise "r", including
                // for a missing tag. boolOn and boolOff are the first and second parts returned by
                // SplitBoolText.
                var item = new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["alias"] = sig?.Alias ?? "",
                    ["value"] = tag == null ? null : Rounded(tag.Value, dec),
                    ["quality"] = tag?.Quality ?? 0,
                    ["timestamp"] = tag == null ? null : IsoUtc(tag.Timestamp),
                    ["dataType"] = tag?.DataType.ToString() ?? "",
                    ["rights"] = tag?.AccessRights == 3 ? "rw" : "r",
                    ["units"] = _addressSpace?.UnitsOf(id) ?? "",
                    ["decimals"] = dec,
                    ["boolOn"] = tag == null ? "" : SplitBoolText(tag.BoolText)[0],
                    ["boolOff"] = tag == null ? "" : SplitBoolText(tag.BoolText)[1],
                };
                // Alarm limits are always reported (null = not set), as in GET /api/tags. Alarms
                // count as enabled only when isEnable is a bool true.
                cfg.Alarm.TryGetValue(id, out var al);
                bool alarmOn = al != null && al.TryGetValue("isEnable", out object? en) && en is bool b && b;
                foreach (string k in new[] { "alertLow", "alertHigh", "alarmLow", "alarmHigh" })
                    item[k] = al != null && al.TryGetValue(k, out object? lim) ? lim : null;
                // A disabled alarm gives level 0 and "OFF". An enabled alarm without a driver
                // entry gives level 0 and "OK". With an entry, a nonzero level shows the alarm
                // type and adds acked.
                int level = 0;
                string status = alarmOn ? "OK" : "OFF";
                if (alarmOn && alarmSnapshot != null && alarmSnapshot.TryGetValue(id, out var info))
                {
                    level = info.Level;
                    status = level == 0 ? "OK" : info.Type;
                    if (level > 0) item["acked"] = info.Acked;
                }
                item["alarmEnabled"] = alarmOn;
                item["alarmLevel"] = level;
                item["alarmStatus"] = status;
                tags.Add(item);
            }

            var blocks = new List<object?>();
            // A null scope keeps every block. Otherwise a block is sent only when its id, cast to
            // int, is in the scope's block set.
            foreach (VisuStore.Block blk in cfg.Blocks)
                if (scope == null || scope.Blocks.Contains((int)blk.Id))
                    blocks.Add(new Dictionary<string, object?> { ["id"] = blk.Id, ["name"] = blk.Name, ["tags"] = blk.Tags });

            // intervalMs is clamped again here because the stream waits this long between sends,
            // so the clamp also bounds how often snapshots go out.
            return new Dictionary<string, object?>
            {
                ["time"] = IsoUtc(DateTime.UtcNow),
                ["intervalMs"] = VisuStore.ClampInterval(cfg.IntervalMs),
                ["tags"] = tags,
                ["blocks"] = blocks,
            };
        }

        /// <summary>GET /api/visu/snapshot – tagy a bloky v rozsahu role volajícího.</summary>
        private void HandleVisuSnapshot(ApiResponse resp, UserContext user)
        {
            // When VisuLicensed returns false, this handler sends nothing further.
            if (!VisuLicensed(resp)) return;
            // The snapshot uses the _scope field of the current request. The stream computes its
            // own scope before each send instead.
            try { GwSend(resp, 200, VisuSnapshot(_scope)); }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[Visu] snapshot", ex);
                GwError(resp, 500, ex.Message);
            }
        }

        /// <summary>
        /// Stored values are mixed with live ones. status, activePort and clients describe the
        /// running host, so activePort can differ from port when the last start failed.
        /// </summary>
        private Dictionary<string, object?> VisuSettingsJson(VisuStore.Settings s) => new Dictionary<string, object?>
        {
            ["enabled"] = s.Enabled, ["port"] = s.Port, ["intervalMs"] = s.IntervalMs,
            ["minIntervalMs"] = VisuStore.MinIntervalMs, ["maxIntervalMs"] = VisuStore.MaxIntervalMs,
            ["status"] = VisuStatus, ["activePort"] = ActiveVisuPort, ["clients"] = _visuClients,
            ["licensed"] = LicenseService.Current.IsFeatureAllowed("VISU"),
        };

        private static string DescribeVisuSettings(VisuStore.Settings s)
            => string.Format(CultureInfo.InvariantCulture, "zapnuto={0}; port={1}; interval={2} ms",
                s.Enabled ? 1 : 0, s.Port, s.IntervalMs);

        /// <summary>GET /api/settings/visu</summary>
        private void HandleGetVisuSettings(ApiResponse resp)
            => GwSend(resp, 200, VisuSettingsJson(VisuStore.LoadSettings(_database)));

        /// <summary>PUT /api/settings/visu – uloží nastavení a Visu server podle něj restartuje.</summary>
        private void HandleSetVisuSettings(ApiResponse resp, string body, UserContext user)
        {
            // A body that FromJson turns into null is answered with 400 and nothing is stored.
            var d = FromJson<Dictionary<string, object>>(body);
            if (d == null) { GwError(resp, 400, "Neplatný požadavek."); return; }
            // Missing keys keep the stored values.
            var before = VisuStore.LoadSettings(_database);
            // The interval is clamped before saving. The port is checked only after the new
            // settings are built, so an out-of-range port stores nothing.
            var s = new VisuStore.Settings
            {
                Enabled = GatewayJson.Bool(d, "enabled", before.Enabled),
                Port = GatewayJson.Int(d, "port", before.Port),
                IntervalMs = VisuStore.ClampInterval(GatewayJson.Int(d, "intervalMs", before.IntervalMs)),
            };
            if (s.Port < 1 || s.Port > 65535) { GwError(resp, 400, "Port musí být v rozsahu 1–65535."); return; }
            VisuStore.SaveSettings(_database, s);
            GwAudit(user, "VISU_CONFIG", "Visu", "settings", "Nastavení Vizualizace uloženo",
                DescribeVisuSettings(before), DescribeVisuSettings(s));
            // The cache is cleared so the next snapshot reads the new interval instead of keeping
            // the old one for up to 5 s.
            _visuCfg = null;
            // The host is stopped and started again even when nothing changed. The response then
            // carries the status and active port produced by this restart.
            RestartVisu();
            var result = VisuSettingsJson(s);
            result["success"] = true;
            GwSend(resp, 200, result);
        }

        /// <summary>PUT /api/visu/tags – zapne/vypne vizualizaci tagu {opcItemId, visu}.</summary>
        private void HandleSetVisuTag(ApiResponse resp, string body, UserContext user)
        {
            var d = FromJson<Dictionary<string, object>>(body);
            if (d == null) { GwError(resp, 400, "Neplatný požadavek."); return; }
            string id = (GatewayJson.Str(d, "opcItemId") ?? "").Trim();
            if (id.Length == 0) { GwError(resp, 400, "Chybí opcItemId."); return; }
            // A missing "visu" key means the tag is added.
            bool on = GatewayJson.Bool(d, "visu", true);
            // When SetVisuTag returns false the request gets 404, and the cache and audit stay
            // untouched.
            if (!VisuStore.SetVisuTag(_database, id, on)) { GwError(resp, 404, "Tag nenalezen."); return; }
            _visuCfg = null;
            // The audit before and after texts come from the requested flag, not from the stored
            // state, so re-adding an already shown tag still logs "0" to "1".
            GwAudit(user, "VISU_TAG", "Tag", id, on ? "Tag přidán do Vizualizace" : "Tag odebrán z Vizualizace",
                on ? "0" : "1", on ? "1" : "0");
            GwSend(resp, 200, new Dictionary<string, object?> { ["success"] = true, ["opcItemId"] = id, ["visu"] = on });
        }

        private static List<object?> VisuBlocksJson(List<VisuStore.Block> blocks)
            => blocks.Select(b => (object?)new Dictionary<string, object?>
                { ["id"] = b.Id, ["name"] = b.Name, ["tags"] = b.Tags }).ToList();

        private static string DescribeVisuBlocks(List<VisuStore.Block> blocks)
            => blocks.Count == 0 ? "—" : string.Join("; ", blocks.Select(b => b.Name + " (" + b.Tags.Count + ")"));

        /// <summary>GET /api/visu/blocks</summary>
        private void HandleGetVisuBlocks(ApiResponse resp)
            => GwSend(resp, 200, new Dictionary<string, object?>
            {
                ["blocks"] = VisuBlocksJson(VisuStore.GetVisuBlocks(_database)),
                ["maxBlocks"] = VisuStore.MaxBlocks, ["maxBlockName"] = VisuStore.MaxBlockName,
            });

        /// <summary>PUT /api/visu/blocks – celý seznam bloků {blocks:[{id, name, tags:[…]}]}.</summary>
        private void HandleSetVisuBlocks(ApiResponse resp, string body, UserContext user)
        {
            var d = FromJson<Dictionary<string, object>>(body);
            // A missing or malformed list is passed on as null, so the store's own text answers.
            List<VisuStore.Block> blocks = null;
            // Blocks are built only when "blocks" is a list. A single element that is not an
            // object rejects the whole request before anything is saved.
            if (d != null && d.TryGetValue("blocks", out object bo) && bo is List<object> bl)
            {
                blocks = new List<VisuStore.Block>();
                foreach (object o in bl)
                {
                    if (o is not Dictionary<string, object> bd) { GwError(resp, 400, "Neplatný blok."); return; }
                    // A missing id becomes 0 and a missing name becomes an empty string.
                    var b = new VisuStore.Block { Id = GatewayJson.Int(bd, "id", 0), Name = GatewayJson.Str(bd, "name") ?? "" };
                    // Null tag entries are skipped and the others are stored as trimmed text.
                    if (bd.TryGetValue("tags", out object to) && to is List<object> tl)
                        foreach (object t in tl)
                            if (t != null) b.Tags.Add(t.ToString().Trim());
                    blocks.Add(b);
                }
            }
            string before = DescribeVisuBlocks(VisuStore.GetVisuBlocks(_database));
            string err = VisuStore.SaveVisuBlocks(_database, blocks);
            if (err != null) { GwError(resp, 400, err); return; }
            _visuCfg = null;
            // The blocks are read back after saving, so the audit and the response show what the
            // store kept, not what was sent.
            var saved = VisuStore.GetVisuBlocks(_database);
            GwAudit(user, "VISU_BLOCKS", "Visu", "blocks", "Bloky Vizualizace uloženy", before, DescribeVisuBlocks(saved));
            GwSend(resp, 200, new Dictionary<string, object?> { ["success"] = true, ["blocks"] = VisuBlocksJson(saved) });
        }

        // ── Živý stream Visu (WebSocket) ─────────────────────────────

        /// <summary>Uživatel streamu: platný klíč, bez čekající změny hesla, s právem číst hodnoty.</summary>
        private UserContext VisuStreamUser(string apiKey, ApiRequest req)
        {
            // The key is trimmed first. Null comes back when no user matches, when a password
            // change is pending, or when a non-admin's role lacks GET on /api/visu/stream.
            var u = UserByKey(apiKey?.Trim(), req);
            return u == null || u.MustChangePassword || (!IsAdmin(u) && !IsRoleAllowed(u, "/api/visu/stream", "GET")) ? null : u;
        }

        /// <summary>
        /// WebSocket /api/visu/stream: obchází HandleRequest, proto se ověřuje sám. Prohlížeč neumí
        /// poslat hlavičku, API klíč přijde v dotazu (?apiKey=) nebo jako první zpráva (klíč nebo
        /// {"apiKey":…}). Pak každý interval Visu pošle snapshot pro rozsah role volajícího.
        /// </summary>
        private async Task VisuStreamAsync(HttpContext http)
        {
            // A request that is not a WebSocket upgrade gets 400, and a missing VISU licence gets
            // 403, both before any upgrade.
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            if (!LicenseService.Current.IsFeatureAllowed("VISU")) { http.Response.StatusCode = 403; return; }
            var req = new ApiRequest(http);
            string key = http.Request.Query["apiKey"];
            // A bad key in the query is refused before the upgrade.
            if (!string.IsNullOrWhiteSpace(key) && VisuStreamUser(key, req) == null) { http.Response.StatusCode = 401; return; }

            using WebSocket ws = await http.WebSockets.AcceptWebSocketAsync();
            // Cancelling this source stops both the send loop and the reader task. It is also
            // cancelled when the request aborts.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted);
            // The 4096-byte buffer serves both the first-message read and the reader loop. A first
            // message longer than the buffer is cut at 4096 bytes.
            var buf = new byte[4096];
            if (string.IsNullOrWhiteSpace(key))
            {
                // The first message must come within 10 s.
                using var first = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                first.CancelAfter(10000);
                try
                {
                    int n = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        // Each receive writes after the bytes already read, until the message ends
                        // or the buffer is full.
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), first.Token);
                        n += r.Count;
                    } while (!r.EndOfMessage && n < buf.Length);
                    // A binary or close message leaves the key empty, so the user check below
                    // closes the socket. A timeout or receive error returns without sending a
                    // close.
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        key = Encoding.UTF8.GetString(buf, 0, n).Trim();
                        // A message starting with "{" is read as JSON, and its apiKey field
                        // becomes the key.
                        if (key.StartsWith("{")) key = GatewayJson.Str(GatewayJson.Object(key), "apiKey");
                    }
                }
                catch (Exception) { return; }
            }
            // Checked again on every send: a key revoked by logout, a lost licence or a changed role
            // takes effect within one interval.
            var user = VisuStreamUser(key, req);
            if (user == null)
            {
                await VisuCloseAsync(ws, WebSocketCloseStatus.PolicyViolation, "Unauthorized");
                return;
            }

            string who = user.Username;
            // Counting starts only once the user is accepted. The decrement in finally keeps the
            // count balanced for every accepted connection.
            int clients = Interlocked.Increment(ref _visuClients);
            ConsoleLogger.Info($"[Visu] Stream připojen: {who} ({user.ClientIp}), klientů {clients}");
            // The client's messages are read only to notice its close.
            Task reader = Task.Run(async () =>
            {
                try
                {
                    // The loop ends on a close frame or on cancellation. Cancelling cts then ends
                    // the send loop's wait, so the server notices the client is gone without
                    // waiting a full interval.
                    while (!cts.IsCancellationRequested)
                        if ((await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token)).MessageType == WebSocketMessageType.Close) break;
                    cts.Cancel();
                }
                catch (Exception) { }
            });
            var closeStatus = WebSocketCloseStatus.NormalClosure;
            string closeText = "";
            try
            {
                // The loop ends when the socket leaves the Open state, when cts is cancelled, or
                // when the user or licence check breaks it.
                while (!cts.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    user = VisuStreamUser(key, req);
                    if (user == null || !LicenseService.Current.IsFeatureAllowed("VISU"))
                    { closeStatus = WebSocketCloseStatus.PolicyViolation; closeText = "Unauthorized"; break; }
                    // A local scope: _scope is per thread and does not survive the awaits.
                    TagScope scope = ScopeFor(user);
                    var snap = VisuSnapshot(scope);
                    byte[] data = Encoding.UTF8.GetBytes(ToJson(snap));
                    await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cts.Token);
                    // The wait uses the interval clamped in the snapshot, and cancellation ends it
                    // early.
                    await Task.Delay((int)snap["intervalMs"], cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            catch (Exception ex) { ConsoleLogger.Exception("[Visu] stream", ex); closeStatus = WebSocketCloseStatus.InternalServerError; }
            finally
            {
                // After a client close or a cancellation, the close goes out as NormalClosure with
                // empty text.
                await VisuCloseAsync(ws, closeStatus, closeText);
                // Gives the client a moment to answer the close, then stops the reader.
                await Task.WhenAny(reader, Task.Delay(2000));
                // Cancelling here ends a reader that is still waiting after the 2 s grace period.
                cts.Cancel();
                clients = Interlocked.Decrement(ref _visuClients);
                ConsoleLogger.Info($"[Visu] Stream odpojen: {who}, klientů {clients}");
            }
        }

        private static async Task VisuCloseAsync(WebSocket ws, WebSocketCloseStatus status, string text)
        {
            try
            {
                // A close is sent only while the output side is still open. CancellationToken.None
                // keeps the already cancelled cts from aborting it, and errors are ignored.
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(status, text, CancellationToken.None);
            }
            catch (Exception) { }
        }
    }
}
