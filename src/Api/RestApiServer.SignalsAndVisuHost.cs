/*
 * Answers three kinds of request. The first builds a thinned historical chart of one tag, with
 * alarm-limit steps, from the "sqlite" archive target. The second reads and saves the derived
 * signals of a tag, checking licence features and the tag limit, and switching alarm evaluation on
 * or off when the alarm groups change. The third starts and stops a separate HTTPS host for Visu.
 * _visuLock guards _visuHost and ActiveVisuPort, so RestartVisu always stops the old host before
 * it binds a new one. Requests on the Visu host go to VisuStreamAsync or to the shared
 * HandleRequest, and VisuCfg keeps the page configuration cached for up to five seconds.
 */
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DormeLor.Config.Licensing;
using DormeLor.Data;
using DormeLor.Drivers.Gateway;
using DormeLor.Drivers.Output.Archive;
using DormeLor.Drivers.Output.Push;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8619, CS8625
#pragma warning disable CA1416 // API je sestavena jen pro Windows

namespace DormeLor.Api
{
    /// <summary>
    /// REST API serveru: odvozené signály tagu (GET/PUT /api/signals),
    /// historický trend tagu z Archivu a Visu server na vlastním HTTPS portu.
    /// Všechny odpovědi jsou JSON.
    /// </summary>
    public partial class RestApiServer : IDisposable
    {
        /// <summary>Port, na kterém právě poslouchá Visu (0 = neběží).</summary>
        public int ActiveVisuPort { get; private set; }

        /// <summary>Historický trend tagu + meze alarmů pro překreslení změn limitů v grafu.
        /// Zdroj: archivní databáze (cíl "sqlite").</summary>
        private void HandleGetArchiveChart(ApiResponse resp, ApiRequest req)
        {
            // Any exception below, including one from the archive or configuration reads, is
            // logged and returned as a 500 carrying the exception message.
            try
            {
                // A missing tag parameter becomes an empty string and is rejected with 400 before
                // anything is read.
                string name = (req.QueryString["tag"] ?? "").Trim();
                if (name.Length == 0) { GwError(resp, 400, "Chybí tag."); return; }
                // The hours value is parsed with the invariant culture. A non-number, zero, a
                // negative value or more than 744 falls back to 8, so "hours=1000" gives 8 and
                // "hours=0.5" gives a 30-minute window.
                if (!double.TryParse(req.QueryString["hours"], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double hours) || hours <= 0
                    || hours > 744) { hours = 8; }
                // The window ends at the current UTC time, and both ends are reused for every
                // archive read and for the response.
                DateTime to = DateTime.UtcNow, from = to.AddHours(-hours);

                // Each name that Sig.AliasNames returns for an empty base is used as a suffix. The
                // longest one that ends the tag name wins, so when both "_L" and "_LL" match a
                // name, "_LL" is stripped.
                string sufNm = "";
                foreach (string alias in Sig.AliasNames(""))
                    if (alias.Length > sufNm.Length && name.EndsWith(alias, StringComparison.OrdinalIgnoreCase))
                        sufNm = alias;
                // With no matching suffix, the whole name is the base.
                string baseNm = name.Substring(0, name.Length - sufNm.Length);
                // The base is resolved to the item id. It falls back to the base itself when there
                // is no address space or the resolver returns null.
                string itemId = _addressSpace?.ResolveSignalName(baseNm) ?? baseNm;
                string? alias2 = _addressSpace?.SignalAlias(itemId);
                // No suffix or "_val" means the base signal of the tag. Only that case adds the
                // bare item id as a key and loads the alarm limits.
                bool zakl = sufNm.Length == 0 || string.Equals(sufNm, "_val", StringComparison.OrdinalIgnoreCase);
                string suf = zakl ? "_val" : sufNm;
                // Archiv má řady vedené pod kanonickým i aliasovým názvem.
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { name, itemId + suf };
                // The alias key is added only when the signal has a non-empty alias.
                if (!string.IsNullOrEmpty(alias2)) keys.Add(alias2 + suf);
                // The case-insensitive set keeps a series from being read twice when name, item id
                // and alias produce the same key.
                if (zakl) keys.Add(itemId); // zpětná shoda se starými názvy řad

                // The archive configuration is loaded on every request, so target changes take
                // effect without a restart.
                var tgt = ArchiveConfig.Load(_database).GetTarget("sqlite");
                var rows = new List<Dictionary<string, object?>>();
                // Each key is read separately, and a failing key is only logged, so the other
                // series still reach the chart. Rows from different keys are merged without
                // removing duplicates.
                foreach (string key in keys)
                    try { rows.AddRange(ArchiveHistoryReader.Read(tgt, key, from, to, AuditDocumentMaxRows)); }
                    catch (Exception ex) { ConsoleLogger.Warn("[RestAPI] ArchiveChart " + key + ": " + ex.Message); }

                // A row is kept only if its value is a double. A missing or non-integer quality
                // passes; an integer quality passes only if its low byte is at least 0x40. Sorting
                // by the text of the timestamp relies on the timestamps ordering the same way as
                // strings.
                var ptsSel = rows
                    // Hodnoty s jakostí pod 0x40 se do grafu nepřebírají
                    .Where(r => r["value"] is double && (!r.TryGetValue("quality", out object? qq) || qq is not int qi || (qi & 0xFF) >= 0x40))
                    .Select(r => new KeyValuePair<string, double>(Convert.ToString(r["ts"])!, (double)r["value"]!))
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .ToList();

                // Prořídnutí pro graf (max ~600 bodů na celé okno): každých N bodů se zachová
                // minimum i maximum, takže odlehlé špičky v okně zůstanou v grafu viditelné.
                var points = new List<object>();
                // With 600 points or fewer, the stride is 1 and every point is sent. With 1500
                // points, the stride is ceil(2.5) = 3, giving 500 buckets and up to 1000 points,
                // because each bucket can add two.
                int stride = Math.Max(1, (int)Math.Ceiling(ptsSel.Count / 600.0));
                for (int from2 = 0; from2 < ptsSel.Count; from2 += stride)
                {
                    // The last bucket may be shorter than the stride.
                    int to2 = Math.Min(ptsSel.Count, from2 + stride);
                    int iMin = from2, iMax = from2;
                    for (int i = from2; i < to2; i++)
                    {
                        // The strict comparisons keep the earliest index on ties, so a flat bucket
                        // has iMin == iMax and adds a single point.
                        if (ptsSel[i].Value < ptsSel[iMin].Value) iMin = i;
                        if (ptsSel[i].Value > ptsSel[iMax].Value) iMax = i;
                    }
                    // Minimum a maximum úseku se přidají v časovém pořadí.
                    foreach (int iSel in iMin == iMax ? new[] { iMin } : iMin < iMax ? new[] { iMin, iMax } : new[] { iMax, iMin })
                        points.Add(new Dictionary<string, object?>
                            { ["t"] = ptsSel[iSel].Key, ["v"] = ptsSel[iSel].Value });
                }

                // "count" is the number of filtered points before thinning, not the length of
                // "points". The display name prefers the alias over the item id.
                var result = new Dictionary<string, object?> {
                    ["tag"] = name, ["itemId"] = itemId, ["alias"] = alias2 ?? "",
                    ["display"] = !string.IsNullOrEmpty(alias2) ? alias2 + suf : itemId + suf,
                    ["from"] = from.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["to"] = to.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["count"] = ptsSel.Count, ["points"] = points,
                    ["units"] = _addressSpace?.UnitsOf(itemId) ?? "",
                };
                // Decimals are reported only for tags that have a derived-signal row.
                if (SignalInfoMap().TryGetValue(itemId, out SignalStore.Row sRow))
                {
                    result["decimals"] = sRow.Decimals;
                }

                // Meze alarmů pro překreslení změn limitů v grafu – jen u základního signálu tagu.
                if (zakl)
                {
                    // Only the first alarm-settings row whose opcItemId matches the item id is
                    // used, because the loop breaks after it.
                    foreach (Dictionary<string, object?> r in ConfigDatabaseExtensions.GetAlarmSettings(_database))
                        if (r.TryGetValue("opcItemId", out object? rId)
                            && string.Equals(Convert.ToString(rId), itemId, StringComparison.OrdinalIgnoreCase))
                        {
                            var limits = new Dictionary<string, object?>();
                            if (r.TryGetValue("isEnable", out object? en)) limits["isEnable"] = en;
                            // Each limit column is paired with the suffix of its archived series;
                            // the table name is also the key in the response.
                            foreach (var (tbl, tsuf) in new[] { ("alertLow", "_L"), ("alertHigh", "_H"),
                                                                  ("alarmLow", "_LL"), ("alarmHigh", "_HH") })
                            {
                                // If the column is absent, "now" is null.
                                r.TryGetValue(tbl, out object? nowV);
                                var steps = new List<object?>();
                                // Řady limitů se hledají pod kanonickým i aliasovým názvem.
                                var alKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { itemId + tsuf };
                                if (!string.IsNullOrEmpty(alias2)) alKeys.Add(alias2 + tsuf);
                                var alRows = new List<Dictionary<string, object?>>();
                                foreach (string key in alKeys)
                                    try
                                    {
                                        // Reading with no start, ending at the window start and
                                        // limited to one row, supplies the value in force when the
                                        // window opens. The second read adds up to 5000 changes
                                        // inside the window. Errors are swallowed, so a missing
                                        // series yields empty steps.
                                        alRows.AddRange(ArchiveHistoryReader.Read(tgt, key, null, from, 1)); // stav před oknem
                                        alRows.AddRange(ArchiveHistoryReader.Read(tgt, key, from, to, 5000));
                                    }
                                    catch { }
                                // Steps from the canonical and alias series are merged and sorted
                                // by the text of the timestamp, keeping only double values.
                                foreach (var row in alRows
                                    .Where(rr => rr["value"] is double)
                                    .OrderBy(rr => Convert.ToString(rr["ts"]), StringComparer.Ordinal))
                                {
                                    steps.Add(new Dictionary<string, object?> { ["t"] = row["ts"], ["v"] = row["value"] });
                                }
                                // Every one of the four limits appears in the response even when
                                // no history exists, with its current value and its step list.
                                limits[tbl] = new Dictionary<string, object?> { ["now"] = nowV, ["steps"] = steps };
                            }
                            result["limits"] = limits;
                            break;
                        }
                }

                // The response goes out only after the optional limits are attached.
                GwSend(resp, 200, result);
            }
            catch (Exception ex)
            {
                // The full exception is logged here, while the client receives only its message.
                ConsoleLogger.Exception("[RestAPI] GetArchiveChart", ex);
                GwError(resp, 500, ex.Message);
            }
        }

        // ── Odvozené signály tagu (název_suf) ─────────────────────────

        /// <summary>
        /// Doplní do řádku počet desetinných míst a alias signálu z mapy signálů.
        /// </summary>
        private static void AddSignalInfo(IDictionary<string, object?> row, string? itemId,
            Dictionary<string, SignalStore.Row> map)
        {
            // Nothing is added when there is no item id or the map has no row for it.
            if (itemId is null || !map.TryGetValue(itemId, out SignalStore.Row s)) return;
            row["decimals"] = s.Decimals;
            // An empty alias is not written, so any alias already in the row stays.
            if (!string.IsNullOrEmpty(s.Alias)) row["alias"] = s.Alias;
        }

        private void HandleSignals(ApiResponse resp, string method, string body, UserContext user)
        {
            // The method must match "GET" or "PUT" exactly; anything else gets 405.
            if (method == "GET") SignalsList(resp);
            else if (method == "PUT") SignalsSave(resp, body, user);
            else GwError(resp, 405, "Method not allowed");
        }

        private void SignalsList(ApiResponse resp)
        {
            var items = new List<Dictionary<string, object?>>();
            // Each stored tag-signal row becomes one item, with all group flags and the
            // calibration values.
            foreach (SignalStore.Row r in SignalStore.GetTagSignals(_database))
            {
                items.Add(new Dictionary<string, object?>
                {
                    ["opcItemId"] = r.ItemId, ["alias"] = r.Alias,
                    ["raw"] = r.Raw, ["calib"] = r.Calib, ["mon"] = r.Mon, ["warn"] = r.Warn,
                    ["alarm"] = r.Alarm, ["dly"] = r.Dly,
                    ["scale"] = r.Scale, ["offset"] = r.Offset, ["decimals"] = r.Decimals,
                });
            }
            // Along with the items, the client gets the licence flags, the tag limit and count,
            // and the suffix groups. "params" collects every member of the five groups that
            // Sig.IsParam accepts.
            GwSend(resp, 200, new Dictionary<string, object?>
            {
                ["items"] = items,
                ["alarmsLicensed"] = LicenseService.Current.IsFeatureAllowed("ALARMS"),
                ["historianLicensed"] = LicenseService.Current.IsFeatureAllowed("HISTORIAN"),
                ["tagLimit"] = LicenseService.Current.TagLimit,
                ["tagCount"] = _addressSpace?.LicensedTagCount ?? 0,
                ["suffixes"] = new Dictionary<string, object?>
                {
                    ["val"] = "_val", ["raw"] = "_raw", ["calib"] = Sig.CalibGroup,
                    ["mon"] = Sig.MonGroup, ["warn"] = Sig.WarnGroup, ["alarm"] = Sig.AlarmGroup,
                    ["dly"] = Sig.DelayGroup,
                    ["params"] = Sig.CalibGroup.Concat(Sig.MonGroup).Concat(Sig.WarnGroup)
                        .Concat(Sig.AlarmGroup).Concat(Sig.DelayGroup)
                        .Where(Sig.IsParam).ToArray(),
                },
            });
        }

        private void SignalsSave(ApiResponse resp, string body, UserContext user)
        {
            // Missing flags default to false, decimals to 2, scale to 1 and offset to 0.
            Dictionary<string, object?> j = GatewayJson.Object(body);
            string itemId = (GatewayJson.Str(j, "opcItemId") ?? "").Trim();
            string alias = (GatewayJson.Str(j, "alias") ?? "").Trim();
            bool raw = GatewayJson.Bool(j, "raw", false);
            bool calib = GatewayJson.Bool(j, "calib", false);
            bool mon = GatewayJson.Bool(j, "mon", false);
            bool warn = GatewayJson.Bool(j, "warn", false);
            bool alarm = GatewayJson.Bool(j, "alarm", false);
            bool dly = GatewayJson.Bool(j, "dly", false);
            // Decimals are rounded and then clamped by SignalStore.ClampDec. Scale and offset are
            // rounded to the digits Sig.DecimalsOf gives for "_scl" and "_ofs" at that decimal
            // count.
            int dec = SignalStore.ClampDec((int)Math.Round(GatewayJson.Dbl(j, "decimals", 2)));
            double scale = Sig.Round(GatewayJson.Dbl(j, "scale", 1), Sig.DecimalsOf("_scl", dec));
            double ofs = Sig.Round(GatewayJson.Dbl(j, "offset", 0), Sig.DecimalsOf("_ofs", dec));

            // Unknown tags, mirror tags, ids that are themselves derived signals, and ids starting
            // with "Server." all get 404.
            TagDefinition? tag = _addressSpace?.GetTag(itemId);
            if (tag is null || tag is MirrorTag || _addressSpace!.SignalBaseOf(itemId, out _) is not null
                || itemId.StartsWith("Server.", StringComparison.OrdinalIgnoreCase))
            { GwError(resp, 404, "Tag nenalezen."); return; }
            // An empty alias skips the pattern check and clears the alias when saved.
            if (alias.Length > 0 && !AliasRx.IsMatch(alias))
            { GwError(resp, 400, "Alias smí obsahovat jen písmena bez diakritiky, číslice, _ - a tečku (max. 100 znaků)."); return; }
            // Alias nesmí kolidovat s cizím tagem (=> panel nenajde tag podle názvu).
            if (alias.Length > 0)
                foreach (string an in Sig.AliasNames(alias))
                    if (_addressSpace.TagExists(an)
                        && !string.Equals(_addressSpace.SignalBaseOf(an, out _) ?? _addressSpace.ResolveSignalName(an),
                            tag.ItemId, StringComparison.OrdinalIgnoreCase))
                    { GwError(resp, 409, "Název „" + an + "“ už má jiný tag – zvolte jiný alias."); return; }
            // This check runs before non-numeric tags lose calib. A non-numeric tag sent with
            // calib true and a scale below 0.5 is therefore still rejected.
            if (calib && scale < 0.5) { GwError(resp, 400, "Násobek (_scl) musí být alespoň 0,5."); return; }
            // For non-numeric tags only the raw signal can remain.
            if (!Sig.IsNumeric(tag.DataType)) { calib = mon = warn = alarm = dly = false; }
            // The ALARMS feature is checked after the non-numeric reset, so a text tag never needs
            // it.
            if ((mon || warn || alarm || dly) && !LicenseService.Current.IsFeatureAllowed("ALARMS"))
            { GwError(resp, 403, "Alarmové signály vyžadují v licenci dílek Alarmy."); return; }

            // needed counts one signal for raw plus the full length of each enabled group,
            // matching how many signals the address space would hold.
            int needed = (raw ? 1 : 0) + (calib ? Sig.CalibGroup.Length : 0) + (mon ? Sig.MonGroup.Length : 0)
                       + (warn ? Sig.WarnGroup.Length : 0) + (alarm ? Sig.AlarmGroup.Length : 0) + (dly ? Sig.DelayGroup.Length : 0);
            // existing is the number of derived items the tag has now, so only growth is charged
            // against the limit.
            int existing = _addressSpace.GetSignalItems(tag.ItemId).Count;
            int limit = LicenseService.Current.TagLimit;
            // A limit of 0 skips the check. Example: limit 100, licensed count 98, existing 2,
            // needed 5 gives 98 + 3 = 101, which is over 100 and returns 403.
            if (limit > 0 && needed > existing && _addressSpace.LicensedTagCount + (needed - existing) > limit)
            {
                GwSend(resp, 403, new Dictionary<string, object?>
                {
                    ["success"] = false, ["error"] = "LicenseTagLimit",
                    ["message"] = string.Format(
                        "Odvozené signály by překročily licencovaný počet tagů ({0}, potřeba +{1}). Rozšíření licence: {2}",
                        limit, needed - existing, "https://licensing.example/licence"),
                });
                return;
            }

            // The previous row is captured before saving. It supplies the audit "before" text and
            // decides whether alarm evaluation is being switched on or off.
            SignalStore.Row? prev = SignalStore.GetTagSignals(_database)
                .FirstOrDefault(x => string.Equals(x.ItemId, tag.ItemId, StringComparison.OrdinalIgnoreCase));
            // A non-null error from the store aborts with 400 before calibration, alarm changes,
            // audit or reload. pid is the stored row's id used by the later writes.
            string? err = SignalStore.SaveTagSignals(_database, tag.ItemId, alias, raw, calib, mon, warn, alarm, dly, dec, out int pid);
            if (err != null) { GwError(resp, 400, err); return; }
            // Calibration is written only when calib is set.
            if (calib) SignalStore.SetTagCalibration(_database, pid, scale, ofs);
            // Alarmové signály (mon/warn/alarm) napojí tag na alarm driver: novému alarmovému
            // tagu se zapne vyhodnocování v alarmové tabulce.
            if ((mon || warn || alarm) && (prev == null || (!prev.Mon && !prev.Warn && !prev.Alarm)))
            {
                // A failure here is only logged; the saved signals are not undone and the request
                // still succeeds.
                try
                {
                    SignalStore.SetAlarmField(_database, pid, "is_enable", 1);
                    _driverManager?.GetAlarmDriver()?.RequestConfigReload();
                }
                catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] SignalsSave alarm enable", ex); }
            }
            else if (!(mon || warn || alarm) && prev?.AlarmEnabled == true && LicenseService.Current.IsFeatureAllowed("ALARMS"))
            {
                // Odstranění mon/warn/alarm vypne i vyhodnocování alarm tabulky,
                // aby nezůstal nepoužitý aktivní tag.
                try
                {
                    // This turns off is_enable only when it was on, no alarm group remains, and
                    // the ALARMS feature is licensed.
                    SignalStore.SetAlarmField(_database, pid, "is_enable", 0);
                    _driverManager?.GetAlarmDriver()?.RequestConfigReload();
                }
                catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] SignalsSave alarm disable", ex); }
            }

            // The after-state is built from the request values, not reread from the database, for
            // the audit text.
            var after = new SignalStore.Row { Alias = alias, Raw = raw, Calib = calib, Mon = mon,
                Warn = warn, Alarm = alarm, Dly = dly, Scale = scale, Offset = ofs, Decimals = dec };
            // The audit entry is written before the signal driver reloads.
            GwAudit(user, "SIGNALS_UPDATE", "Tag", tag.ItemId, "Odvozené signály tagu", DescribeSignals(prev), DescribeSignals(after));
            // The response reports needed, the signal count for the saved flags.
            _driverManager?.GetSignalDriver()?.RequestReload();
            GwSend(resp, 200, new Dictionary<string, object?> { ["success"] = true, ["signals"] = needed });
        }

        // ── Visu server ──────────────────────────────────────────────────

        // Visu je samostatný HTTPS server na vlastním portu.

        /// <summary>Cesty, které obsluhuje Visu server.</summary>
        private static bool IsVisuPath(string path)
        {
            // Visu serves the paths in VisuPaths exactly, the gmp settings and gmp prefix paths,
            // and any path under /api/tags/ or /api/drivers/write/.
            if (Array.IndexOf(VisuPaths, path) >= 0) return true;
            if (path == "/api/settings/gmp" || path.StartsWith("/api/gmp/")) return true;
            return path.StartsWith("/api/tags/") || path.StartsWith("/api/drivers/write/");
        }

        /// <summary>(Re)start Visu serveru podle aktuálního nastavení v configDB.</summary>
        public void RestartVisu()
        {
            // Restart and stop both take _visuLock. The old host is stopped first, so its port is
            // released before a new bind, and every early return leaves Visu stopped with an
            // explanatory VisuStatus.
            lock (_visuLock)
            {
                StopVisuLocked();
                VisuStore.Settings cfg;
                // An unreadable configuration leaves Visu stopped and puts the error in
                // VisuStatus.
                try { cfg = VisuStore.LoadSettings(_database); }
                catch (Exception ex) { VisuStatus = "Chyba nastavení: " + ex.Message; return; }
                // When disabled, nothing else is checked.
                if (!cfg.Enabled) { VisuStatus = "Vypnuto"; return; }
                // Push server má vlastní WebSocket; je-li zapnutý, připojí se spolu s Visu
                try { if (PushStore.LoadPushSettings(_database).Enabled) PushService.Attach(_database); }
                catch { }
                // Licenční kontrola – bez dílku VISU se server nespustí
                if (!LicenseService.Current.IsFeatureAllowed("VISU"))
                { VisuStatus = "Není v licenci (VISU)"; ConsoleLogger.Warn("[Visu] Server Vizualizace nespuštěn – funkce VISU není v licenci."); return; }
                // Without the shared TLS certificate, the HTTPS-only host cannot start.
                if (_tlsCert == null)
                { VisuStatus = "Chybí certifikát HTTPS"; ConsoleLogger.Warn("[Visu] Server Vizualizace nespuštěn – HTTPS certifikát není k dispozici."); return; }
                // Port nesmí kolidovat se správou serveru.
                if (cfg.Port == _endpoints.HttpsPort || cfg.Port == _endpoints.HttpPort)
                { VisuStatus = "Port " + cfg.Port + " používá správa serveru"; ConsoleLogger.Warn("[Visu] " + VisuStatus); return; }
                // If StartVisuHost throws, ActiveVisuPort stays 0 as set by StopVisuLocked, and
                // the base exception message goes into VisuStatus.
                try
                {
                    _visuHost = StartVisuHost(cfg.Port, _tlsCert);
                    ActiveVisuPort = cfg.Port;
                    VisuStatus = "Běží";
                    ConsoleLogger.Ok(string.Format(CultureInfo.InvariantCulture,
                        "[Visu] Server Vizualizace: https://{0}:{1}/ (interval {2} ms)", Environment.MachineName, cfg.Port, cfg.IntervalMs));
                }
                catch (Exception ex)
                { VisuStatus = "Nelze naslouchat na portu " + cfg.Port + ": " + ex.GetBaseException().Message; ConsoleLogger.Warn("[Visu] " + VisuStatus); }
            }
        }

        private void StopVisuLocked()
        {
            // The fields are cleared before stopping, so state shows the host as gone even if
            // stopping fails. Callers must hold _visuLock.
            var host = _visuHost;
            _visuHost = null;
            ActiveVisuPort = 0;
            if (host is null)
            {
                return;
            }

            // Stopping waits up to 3 seconds; errors from stopping and from disposing are
            // swallowed so the stop always completes.
            try { host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult(); } catch { }
            try { ((IDisposable)host).Dispose(); } catch { }
            ConsoleLogger.Info("[Visu] Server Vizualizace zastaven.");
        }

        private void StopVisu()
        {
            // The status is set after the lock is released and overrides any status from an
            // earlier restart.
            lock (_visuLock) StopVisuLocked();
            VisuStatus = "Zastaveno";
        }

        /// <summary>Visu má vlastní Kestrel, naslouchá jen přes HTTPS.</summary>
        private Microsoft.AspNetCore.Builder.WebApplication StartVisuHost(int port, X509Certificate2 cert)
        {
            // No arguments and a fixed Production environment keep the command line and
            // environment from changing the host.
            var opt = new Microsoft.AspNetCore.Builder.WebApplicationOptions
            {
                Args = new string[0],
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = "Production",
            };
            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder(opt);
            // Clearing the configuration sources and logging providers leaves the host with no
            // outside settings and no log output of its own. The later IHostLifetime registration
            // replaces the default lifetime.
            builder.Configuration.Sources.Clear();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, NoConsoleLifetime>();
            builder.WebHost.ConfigureKestrel(k =>
            {
                // Synchronous IO is allowed, and the request body is capped at 1 MiB (1048576
                // bytes).
                k.AddServerHeader = false;
                k.AllowSynchronousIO = true;
                k.Limits.MaxRequestBodySize = 1048576;
                // The host listens on every interface, over HTTPS only, with the given
                // certificate.
                k.ListenAnyIP(port, o => o.UseHttps(cert));
            });
            var host = builder.Build();
            // WebSockets must be enabled before the terminal handler so that the stream path can
            // accept upgrades.
            host.UseWebSockets();
            host.Run(async http =>
            {
                // WebSocket /api/visu/stream (stejný port jako HTTP)
                if (http.Request.Path.Value != null
                    && http.Request.Path.Value.Equals("/api/visu/stream", StringComparison.OrdinalIgnoreCase)
                    && HttpMethods.IsGet(http.Request.Method))
                {
                    // Only a GET on the stream path, compared case-insensitively, is upgraded; it
                    // returns without reaching HandleRequest.
                    await VisuStreamAsync(http);
                    return;
                }
                // Every other request goes through the shared HandleRequest, with true as its
                // second argument.
                HandleRequest(new ApiContext(http), true);
            });
            // Startup runs synchronously. If binding fails, the host is disposed and the exception
            // rethrown, so RestartVisu reports the port error.
            try { host.StartAsync().GetAwaiter().GetResult(); }
            catch { try { ((IDisposable)host).Dispose(); } catch { } throw; }
            return host;
        }

        /// <summary>Konfigurace Visu stránky (tagy, limity alarmů, signály, bloky);
        /// v cache nejvýš 5 s, při chybě načtení zůstává předchozí.</summary>
        private VisuConfig VisuCfg()
        {
            // The field is read once so a concurrent refresh cannot swap the object between the
            // age check and the return.
            var cached = _visuCfg;
            if (cached != null && (DateTime.UtcNow - cached.LoadedAt).TotalSeconds < 5)
                return cached;
            // LoadedAt is stamped before loading, so the five-second age counts from the start of
            // the load.
            var cfg = new VisuConfig { LoadedAt = DateTime.UtcNow };
            try
            {
                cfg.Tags = VisuStore.GetVisuTags(_database);
                // Alarm rows are keyed by opcItemId text, so a later row with the same id replaces
                // an earlier one.
                foreach (Dictionary<string, object?> r in ConfigDatabaseExtensions.GetAlarmSettings(_database))
                    if (r.TryGetValue("opcItemId", out object? id) && id != null)
                        cfg.Alarm[id.ToString()!] = r;
                cfg.Signals = SignalInfoMap();
                cfg.Blocks = VisuStore.GetVisuBlocks(_database);
                cfg.IntervalMs = VisuStore.LoadSettings(_database).IntervalMs;
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[Visu] načtení konfigurace", ex);
                // On failure the previous configuration is returned and the cache is left
                // unchanged. With no earlier configuration, the partly filled cfg is cached and
                // returned.
                if (cached != null) return cached;
            }
            _visuCfg = cfg;
            return cfg;
        }

        private static string IsoUtc(DateTime t)
        {
            // Local times are converted to UTC; Utc and Unspecified values are formatted as they
            // are, with the Z suffix added.
            if (t.Kind == DateTimeKind.Local) t = t.ToUniversalTime();
            return t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zaokrouhlí číselnou hodnotu na daný počet desetinných míst; NaN a nekonečno vrací jako null.
        /// </summary>
        private static object? Rounded(object? v, int dec)
            => v is float f ? (float.IsNaN(f) || float.IsInfinity(f) ? (object?)null : Sig.Round(f, dec)) : v is double d ? (double.IsNaN(d) || double.IsInfinity(d) ? (object?)null : Sig.Round(d, dec)) : v;
    }
}
