/*
 * Serves the REST endpoints for the DCOM setup script, per-tag alarm limits and archiving: archive
 * settings, per-tag archive flags, target tests, status, history and TSV export. Every handler
 * wraps its work in try/catch and answers with JSON from SendJson/ToJson, using 500 and the
 * exception message on failure. Tag rows read from the database are enriched with data type, units
 * and signal information from _addressSpace and SignalInfoMap. Writes go to _database first, then
 * ask the alarm, signal or archive driver to reload, then add an audit record when a user context
 * is present. When _scope is set, InScope filters what a scoped administrator may read or save.
 */
using System.Globalization;
using System.Text;
using DormeLor.Config;
using DormeLor.Data;

namespace DormeLor.Api;

public partial class RestApiServer
{
    /// <summary>
    /// Returns the script location and contents together; a null from ReadScript is reported as
    /// exists=false with empty text rather than as an error, so the client can tell "not generated
    /// yet" apart from a failure.
    /// </summary>
    private void HandleGetOpcDaScript(ApiResponse resp)
    {
        try
        {
            string path = DcomConfigurator.ScriptPath();
            string? text = DcomConfigurator.ReadScript();
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["fileName"] = "dcom-setup.ps1",
                ["path"] = path,
                ["exists"] = text != null,
                ["text"] = text ?? "",
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetOpcDaScript", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleGetAlarmSettings(ApiResponse resp)
    {
        try
        {
            // Rows are mutable dictionaries; the loop below adds keys to them in place before they
            // are serialized.
            var rows = _database.GetAlarmSettings();
            if (_scope != null)
            {
                // Rows without an opcItemId key pass null to InScope, so whether they survive
                // depends entirely on InScope's handling of null.
                rows = rows.FindAll(r => InScope(r.ContainsKey("opcItemId") ? r["opcItemId"]?.ToString() : null));
            }
            var sigMap = SignalInfoMap();
            // Každý řádek se rozšíří datovým typem a jednotkou tagu z adresního prostoru.
            foreach (var row in rows)
            {
                // Rows lacking an item id, or whose id is not in the address space, still get
                // dataType and units set to empty strings, so every returned row carries the same
                // keys.
                var itemId = row.ContainsKey("opcItemId") ? row["opcItemId"]?.ToString() : null;
                TagDefinition? tag = !string.IsNullOrEmpty(itemId) ? _addressSpace.GetTag(itemId!) : null;
                row["dataType"] = tag?.DataType.ToString() ?? "";
                row["units"] = tag?.Units ?? "";
                AddSignalInfo(row, itemId, sigMap);
            }
            SendJson(resp, 200, ToJson(rows));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetAlarmSettings", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleSetAlarmSettings(
        ApiResponse resp, string body, UserContext? userCtx)
    {
        try
        {
            // The body is expected to be a JSON array of objects; each element is filtered and
            // patched in place below before being handed to SaveAlarmSettings.
            var list = FromJson<List<object>>(body);
            if (_scope != null && list != null)
            {
                // Správce ve svém rozsahu vidí a uloží jen vlastní tagy
                list = list.FindAll(o => o is Dictionary<string, object> d
                    && d.TryGetValue("opcItemId", out var v) && InScope(v?.ToString()));
            }
            // Ne-administrátor: kromě limitů výstrah a alarmů se ostatní hodnoty převezmou
            // z uložených. Povolení výstrah a alarmů (isEnable) smí měnit jen s oprávněním
            // alarms.enable – bez něj se zachová uložená hodnota. Administrátor nastaví vše.
            var keepEnabledOpc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // existingOpc is a snapshot of the stored rows taken before anything is saved, keyed
            // case-insensitively by item id; it serves both to merge unprotected fields for
            // non-admins and, through keepEnabledOpc, to tell which tags were already enabled.
            var existingOpc = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var er in _database.GetAlarmSettings())
            {
                string? erid = er.TryGetValue("opcItemId", out var erv) ? erv?.ToString() : null;
                if (erid != null)
                {
                    existingOpc[erid] = er;
                }

                // Only a stored isEnable that is a real bool true counts as already enabled; such
                // tags are skipped later, so alarm signals are ensured only for tags that go from
                // off to on in this request.
                if (er.TryGetValue("isEnable", out var ee) && ee is bool eb && eb && erid != null)
                {
                    keepEnabledOpc.Add(erid);
                }
            }

            if (!IsAdmin(userCtx) && list != null)
            {
                // protect lists the keys a non-admin may change; every other key in an incoming
                // row is overwritten with the stored value. For example, an incoming row
                // {opcItemId:"A", alertHigh:90, isEnable:true} whose stored row has isEnable:false
                // keeps isEnable false unless the user holds alarms.enable.
                var protect = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "opcItemId", "alertLow", "alertHigh", "alertDelay", "alarmLow", "alarmHigh", "alarmDelay"
                };
                // With alarms.enable, isEnable joins the protected keys, so the client's value for
                // it is kept instead of being replaced.
                if (Can(userCtx, "alarms.enable"))
                {
                    protect.Add("isEnable");
                }

                foreach (object item in list)
                {
                    // Incoming rows whose id has no stored counterpart are not merged and are
                    // saved exactly as sent, non-admins included.
                    if (item is Dictionary<string, object> row
                        && row.TryGetValue("opcItemId", out var itemIdObj)
                        && itemIdObj != null
                        && existingOpc.TryGetValue(itemIdObj.ToString()!, out var existing))
                    {
                        foreach (var kv in existing)
                        {
                            if (!protect.Contains(kv.Key))
                            {
                                // Stored keys missing from the incoming row are added here too, so
                                // the saved row ends up with the full stored column set.
                                row[kv.Key] = kv.Value;
                            }
                        }
                    }
                }
            }
            // Limity se zaokrouhlí na počet desetinných míst signálu tagu.
            var opcDecimals = SignalDecimalsMap();
            // An empty decimals map skips the whole rounding pass, leaving the limits as sent.
            if (list != null && opcDecimals.Count > 0)
            {
                foreach (object item in list)
                {
                    // Rows whose tag has no entry in the decimals map keep their limits unrounded.
                    if (item is not Dictionary<string, object> row
                        || !row.TryGetValue("opcItemId", out var rowIdObj)
                        || rowIdObj == null
                        || !opcDecimals.TryGetValue(rowIdObj.ToString()!, out int rowDec))
                    {
                        continue;
                    }

                    // Only the four limit values are rounded; alertDelay and alarmDelay are left
                    // as sent.
                    foreach (string key in new[] { "alertLow", "alertHigh", "alarmLow", "alarmHigh" })
                    {
                        // Converting with the invariant culture first lets JSON numbers and
                        // numeric strings go through one parse. A value such as "12.3456" with
                        // rowDec 2 parses to 12.3456 and is passed to Sig.Round. A string like
                        // "12,5" fails to parse because Float style permits no group separators,
                        // so it is stored unchanged.
                        if (row.TryGetValue(key, out var lim) && lim != null
                            && double.TryParse(Convert.ToString(lim, System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double lv))
                        {
                            row[key] = Sig.Round(lv, rowDec);
                        }
                    }
                }
            }
            // SaveAlarmSettings receives the list after scope filtering, merging and rounding, and
            // may receive null when the body did not parse; its returned count feeds the audit
            // text and the response.
            int count = _database.SaveAlarmSettings(list);
            // Both drivers are asked to reload only after the save, so they read the rows just
            // written; a missing driver manager or driver silently skips the request.
            _driverManager?.GetAlarmDriver()?.RequestConfigReload();
            _driverManager?.GetSignalDriver()?.RequestReload();

            // Pro tagy, u nichž se výstrahy/alarmy nově povolily, se zajistí signály.
            var warnings = new List<string>();
            if (list != null)
            {
                foreach (object item in list)
                {
                    // Tags that were already enabled before this save are skipped, which is what
                    // limits signal creation to newly enabled tags.
                    if (item is not Dictionary<string, object> row
                        || !row.TryGetValue("opcItemId", out var idObj)
                        || idObj == null
                        || keepEnabledOpc.Contains(idObj.ToString()!))
                    {
                        continue;
                    }

                    if (!row.TryGetValue("isEnable", out var en))
                    {
                        continue;
                    }
                    bool isOn;
                    // Only a real JSON boolean is accepted; a string such as "true" or a number
                    // leaves the row without signal creation.
                    if (en is bool b)
                    {
                        isOn = b;
                    }
                    else
                    {
                        continue;
                    }
                    if (!isOn)
                    {
                        continue;
                    }

                    // Each non-null result from EnsureAlarmSignals is collected and returned to
                    // the client under warnings, while the save itself still reports success.
                    string? warn = EnsureAlarmSignals(idObj.ToString()!, userCtx);
                    if (warn != null)
                    {
                        warnings.Add(warn);
                    }
                }
            }

            // Requests without a user context are saved but leave no audit record.
            if (userCtx != null)
            {
                _database.AddAuditTrail(userCtx.UserId, "ALARM_CONFIG", "AlarmSettings", "bulk",
                    $"Alarmová nastavení uložena ({count} tagů)", null, count.ToString(),
                    userCtx.ClientIp);
            }

            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["success"] = true,
                ["saved"] = count,
                ["warnings"] = warnings
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] SetAlarmSettings", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleGetArchiveSettings(ApiResponse resp)
    {
        try
        {
            // ArchiveConfig.Load reads the current settings from the database on each request, so
            // the response reflects the stored state rather than what the running driver holds.
            var cfg = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database);
            var targets = new List<object>();
            foreach (var t in cfg.Targets)
            {
                targets.Add(ArchiveTargetToJson(t));
            }
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["enabled"] = cfg.Enabled,
                ["intervalSec"] = cfg.IntervalSec,
                ["batchSize"] = cfg.BatchSize,
                ["flushSec"] = cfg.FlushSec,
                ["queueLimit"] = cfg.QueueLimit,
                ["retentionDays"] = cfg.RetentionDays,
                ["targets"] = targets,
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetArchiveSettings", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleSetArchiveSettings(
        ApiResponse resp, string body, UserContext? userCtx)
    {
        try
        {
            // The handler applies a partial update: only keys present in the body change, and
            // everything else keeps the value just loaded from the database.
            var dict = FromJson<Dictionary<string, object>>(body);
            if (dict == null)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = "Prázdné tělo požadavku" }));
                return;
            }

            var cfg = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database);

            if (dict.ContainsKey("enabled"))
            {
                cfg.Enabled = NotifyBool(dict, "enabled");
            }

            if (dict.ContainsKey("intervalSec"))
            {
                // The stored value is passed as NotifyInt's fallback, and the result then goes
                // through Clamp with bounds 1 and 86400; the other numeric settings below follow
                // the same pattern with their own bounds.
                cfg.IntervalSec = Clamp(NotifyInt(dict, "intervalSec", cfg.IntervalSec), 1, 86400);
            }

            if (dict.ContainsKey("batchSize"))
            {
                cfg.BatchSize = Clamp(NotifyInt(dict, "batchSize", cfg.BatchSize), 1, 10000);
            }

            if (dict.ContainsKey("flushSec"))
            {
                cfg.FlushSec = Clamp(NotifyInt(dict, "flushSec", cfg.FlushSec), 1, 3600);
            }

            if (dict.ContainsKey("queueLimit"))
            {
                cfg.QueueLimit = Clamp(NotifyInt(dict, "queueLimit", cfg.QueueLimit), 1000, 5000000);
            }

            if (dict.ContainsKey("retentionDays"))
            {
                // retentionDays is the only numeric setting with a lower bound of 0.
                cfg.RetentionDays = Clamp(NotifyInt(dict, "retentionDays", cfg.RetentionDays), 0, 36500);
            }

            // Targets are matched by their lower-cased kind through GetTarget; entries that are
            // not objects, or whose kind does not match a configured target, are skipped without
            // an error, so targets cannot be added or removed here.
            if (dict.ContainsKey("targets") && dict["targets"] is List<object> targetList)
            {
                foreach (var item in targetList)
                {
                    if (item is not Dictionary<string, object> td)
                    {
                        continue;
                    }
                    string kind = NotifyStr(td, "kind", "").ToLowerInvariant();
                    var target = cfg.GetTarget(kind);
                    if (target != null)
                    {
                        ApplyArchiveTargetJson(target, td);
                    }
                }
            }

            // The whole configuration is written back, including fields the request did not touch,
            // and the archive driver is then asked to reload it.
            cfg.Save(_database);
            _driverManager?.GetArchiveDriver()?.RequestConfigReload();

            if (userCtx != null)
            {
                _database.AddAuditTrail(userCtx.UserId, "ARCHIVE_CONFIG", "Archive", "settings",
                    $"Nastavení archivace uloženo (archivace {(cfg.Enabled ? "zapnuta" : "vypnuta")})",
                    null, cfg.Enabled ? "1" : "0", userCtx.ClientIp);
            }

            SendJson(resp, 200, ToJson(new Dictionary<string, object> { ["success"] = true }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] SetArchiveSettings", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleTestArchiveTarget(ApiResponse resp, string body)
    {
        // target is declared outside the try so the finally block can dispose of whatever
        // connector was created, whichever branch returns.
        DormeLor.Drivers.Output.Archive.IArchiveTarget? target = null;
        try
        {
            var dict = FromJson<Dictionary<string, object>>(body);
            // NotifyStr is given a dict that may be null when the body did not parse; an empty
            // kind then ends the request with 400.
            string kind = NotifyStr(dict, "kind", "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(kind))
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = "Chybí pole kind" }));
                return;
            }

            // Test pracuje nad aktuálně vyplněnými hodnotami formuláře (ne jen nad uloženými).
            // Původní uložené hodnoty se zachovají
            var baseTarget = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database).GetTarget(kind);
            if (baseTarget == null)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = $"Neznámý typ cíle: {kind}" }));
                return;
            }
            // The form values are applied to a clone, so the loaded configuration is not modified
            // and nothing is saved by a test.
            var tc = baseTarget.Clone();
            ApplyArchiveTargetJson(tc, dict);

            // sshOnly checks only the tunnel and returns before any database connector is created.
            if (NotifyBool(dict, "sshOnly"))
            {
                TestSshTunnel(resp, tc);
                return;
            }

            target = DormeLor.Drivers.Output.Archive.ArchiveConfig.CreateTarget(tc);
            if (target == null)
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = $"Cíl nelze vytvořit: {kind}" }));
                return;
            }

            bool scriptOnly = NotifyBool(dict, "scriptOnly");
            bool createTable = NotifyBool(dict, "createTable");

            if (scriptOnly || createTable)
            {
                // Table creation is limited to relational targets other than sqlite; any other
                // kind gets 400 before a script is generated.
                if (target is not DormeLor.Drivers.Output.Archive.RelationalArchiveTarget rel || kind == "sqlite")
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object>
                    {
                        ["error"] = "Vytvoření tabulky se týká jen MS SQL, MySQL a PostgreSQL."
                    }));
                    return;
                }

                string script = rel.CreateTableScript();
                // When both scriptOnly and createTable are set, scriptOnly wins and only the
                // script is returned.
                if (scriptOnly)
                {
                    SendJson(resp, 200, ToJson(new Dictionary<string, object>
                    {
                        ["success"] = true,
                        ["kind"] = kind,
                        ["script"] = script
                    }));
                    return;
                }

                // A failed CreateTable is still answered with HTTP 200 and success=false plus the
                // message, and the script is included so it can be run by hand.
                bool ok = rel.CreateTable(out var msg);
                ConsoleLogger.Info($"[Archive] Vytvoření tabulky {kind}: {(ok ? "OK" : "CHYBA")} – {msg}");
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    ["success"] = ok,
                    ["kind"] = kind,
                    ["message"] = msg ?? "",
                    ["script"] = script
                }));
                return;
            }

            // The plain connection test also reports failure as HTTP 200 with success=false; HTTP
            // errors are kept for bad requests and exceptions.
            bool success = target.Test(out var error);
            ConsoleLogger.Info($"[Archive] Test cíle {kind}: {(success ? "OK" : "CHYBA")} – {error}");
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["success"] = success,
                ["kind"] = kind,
                ["target"] = target.Description,
                ["message"] = error ?? ""
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] TestArchiveTarget", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
        finally
        {
            // Any exception from Dispose is swallowed so it cannot replace the response already
            // sent.
            try { target?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Jen stav SSH tunelu cíle (bez vytváření/zkoušení konektoru databáze).
    /// Vytvoří tunel na cíl, ověří ho a zase zavře.
    /// </summary>
    private void TestSshTunnel(ApiResponse resp, DormeLor.Drivers.Output.Archive.ArchiveTargetConfig tc)
    {
        // Without an enabled tunnel the answer is success=false with HTTP 200, so the client shows
        // it as a test result rather than a request error.
        if (!tc.UsesSsh)
        {
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["success"] = false,
                ["kind"] = tc.Kind,
                ["message"] = "SSH tunel není pro tento cíl zapnutý (nebo chybí SSH server)."
            }));
            return;
        }

        string host = tc.Host ?? "";
        // A port of zero or less falls back to the default port for the target kind.
        int port = tc.Port > 0 ? tc.Port : DormeLor.Drivers.Output.Archive.ArchiveConfig.DefaultPortFor(tc.Kind);
        if (string.Equals(tc.Kind, "influx", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate((tc.Url ?? "").Trim(), UriKind.Absolute, out var tUri))
        {
            host = tUri.Host;
            port = tUri.Port;
        }

        bool ok;
        string? err;
        // The tunnel is disposed as soon as the probe returns, so the test leaves no open tunnel
        // behind.
        using (var tunnel = new DormeLor.Drivers.Output.Archive.SshTunnel(tc.Ssh, host, port))
        {
            ok = tunnel.Probe(out err);
        }

        ConsoleLogger.Info($"[Archive] Test SSH tunelu {tc.Kind}: {(ok ? "OK" : "CHYBA")} – {err}");
        SendJson(resp, 200, ToJson(new Dictionary<string, object>
        {
            ["success"] = ok,
            ["kind"] = tc.Kind,
            ["target"] = $"SSH {tc.Ssh.User}@{tc.Ssh.Host}:{tc.Ssh.Port} -> {host}:{port}",
            ["message"] = err ?? ""
        }));
    }

    private void HandleGetArchiveTags(ApiResponse resp)
    {
        try
        {
            var rows = _database.GetArchiveSettings();
            var sigMap = SignalInfoMap();
            foreach (var row in rows)
            {
                var itemId = row.ContainsKey("opcItemId") ? row["opcItemId"]?.ToString() : null;
                // The same enrichment as for alarm rows: missing or unknown item ids get empty
                // dataType and units.
                TagDefinition? t = !string.IsNullOrEmpty(itemId) ? _addressSpace.GetTag(itemId) : null;
                row["dataType"] = t?.DataType.ToString() ?? "";
                row["units"] = t?.Units ?? "";
                AddSignalInfo(row, itemId, sigMap);
            }
            SendJson(resp, 200, ToJson(rows));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetArchiveTags", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleSetArchiveTags(
        ApiResponse resp, string body, UserContext? userCtx)
    {
        try
        {
            // Unlike the alarm handler, this one applies no scope filtering or field protection;
            // the parsed list goes straight to SaveArchiveSettings.
            var list = FromJson<List<object>>(body);
            int count = _database.SaveArchiveSettings(list);
            _driverManager?.GetArchiveDriver()?.RequestConfigReload();
            if (userCtx != null)
            {
                _database.AddAuditTrail(userCtx.UserId, "ARCHIVE_CONFIG", "ArchiveSettings", "bulk",
                    $"Nastavení archivace tagů uloženo ({count} tagů)", null, count.ToString(),
                    userCtx.ClientIp);
            }
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["success"] = true,
                ["saved"] = count
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] SetArchiveTags", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleSetArchiveEnable(
        ApiResponse resp, string body, UserContext? userCtx)
    {
        try
        {
            var dict = FromJson<Dictionary<string, object>>(body);
            // null is passed as the fallback, so a missing opcItemId yields 400 below.
            string opcItemId = NotifyStr(dict, "opcItemId", null);
            if (string.IsNullOrWhiteSpace(opcItemId))
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { ["error"] = "Missing opcItemId" }));
                return;
            }

            bool enable = NotifyBool(dict, "enable");
            // A false result from SetArchiveEnabled means nothing changed; the response is then
            // 404 with no driver reload and no audit record.
            bool changed = _database.SetArchiveEnabled(opcItemId, enable);
            if (changed)
            {
                _driverManager?.GetArchiveDriver()?.RequestConfigReload();
            }

            if (changed && userCtx != null)
            {
                _database.AddAuditTrail(userCtx.UserId, "ARCHIVE_CONFIG", "ArchiveSettings", opcItemId,
                    $"Archivace {(enable ? "zapnuta" : "vypnuta")} pro tag {opcItemId}",
                    null, enable ? "1" : "0", userCtx.ClientIp);
            }

            SendJson(resp, changed ? 200 : 404, ToJson(new Dictionary<string, object>
            {
                ["success"] = changed,
                ["opcItemId"] = opcItemId,
                ["enable"] = enable
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] SetArchiveEnable", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleGetArchiveStatus(ApiResponse resp)
    {
        try
        {
            var driver = _driverManager?.GetArchiveDriver();
            var targets = new List<object>();
            int totalQueued = 0;
            if (driver != null)
            {
                // totalQueued sums queue depths over all targets, so a row waiting for several
                // targets is counted once per target.
                foreach (var st in driver.GetStatusSnapshot())
                {
                    totalQueued += st.QueueDepth;
                    targets.Add(new Dictionary<string, object>
                    {
                        ["kind"] = st.Kind,
                        ["description"] = st.Description,
                        ["online"] = st.Online,
                        ["queueDepth"] = st.QueueDepth,
                        ["written"] = st.Written,
                        ["dropped"] = st.Dropped,
                        ["failedBatches"] = st.FailedBatches,
                        ["lastWrite"] = st.LastWriteUtc?.ToString("o"),
                        ["lastError"] = st.LastError ?? "",
                        ["tunnel"] = st.Tunnel ?? "",
                    });
                }
            }

            // Stav lokálního SQLite archivu (cíl sqlite) – kolik řádků a jak velký soubor
            var sqliteTarget = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database).GetTarget("sqlite");
            // Count and FileSize failures are swallowed and leave 0, so a missing or unreadable
            // local archive file does not fail the status response.
            long localRows = 0, localBytes = 0;
            try { localRows = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Count(sqliteTarget); } catch { }
            try { localBytes = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.FileSize(sqliteTarget); } catch { }

            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["enabled"] = driver != null && driver.ArchivingEnabled,
                ["state"] = driver?.State.ToString() ?? "Stopped",
                ["archivedTags"] = driver?.TagCount ?? 0,
                ["samples"] = driver?.SamplesTaken ?? 0L,
                ["queued"] = totalQueued,
                ["localRows"] = localRows,
                ["localBytes"] = localBytes,
                ["localPath"] = sqliteTarget != null
                    ? DormeLor.Drivers.Output.Archive.SqliteArchiveTarget.ResolvePath(sqliteTarget.FilePath)
                    : "",
                ["targets"] = targets,
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetArchiveStatus", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleGetArchiveHistory(ApiResponse resp, ApiRequest req)
    {
        try
        {
            string? tag = req.QueryString["tag"];
            DateTime? from = ParseUtc(req.QueryString["from"]);
            DateTime? to = ParseUtc(req.QueryString["to"]);
            int limit = 1000;
            // The limit is parsed with the invariant culture and passed to Read unchanged.
            int.TryParse(req.QueryString["limit"], NumberStyles.Integer, CultureInfo.InvariantCulture, out limit);

            // Jen lokální SQLite archiv – i kdyby archivace směrovala také jinam.
            var sqliteTarget = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database).GetTarget("sqlite");
            List<string>? scope = null;
            // values=1 without a tag restricts the query to the names returned by
            // ArchiveValueNames over the tags found in the local archive; if listing tags fails,
            // the scope becomes empty.
            if (string.IsNullOrWhiteSpace(tag) && req.QueryString["values"] == "1")
            {
                try { scope = ArchiveValueNames(DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Tags(sqliteTarget)); }
                catch { scope = new List<string>(); }
            }
            if (_scope != null)
            {
                // Správce vidí jen svou historii – konkrétní cizí tag je odmítnut,
                // bez tag filtru se vrací jen tagy v rozsahu.
                if (!string.IsNullOrWhiteSpace(tag) && !InScope(tag))
                {
                    SendOutOfScope(resp);
                    return;
                }

                if (string.IsNullOrWhiteSpace(tag))
                {
                    if (scope == null)
                    {
                        try { scope = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Tags(sqliteTarget); }
                        catch { scope = new List<string>(); }
                    }

                    // Without a tag, the scope list is narrowed to in-scope names; if it was null,
                    // the archive's full tag list is loaded and narrowed first, so Read never gets
                    // an unrestricted query for a scoped user.
                    scope = scope.FindAll(InScope);
                }
            }
            var rows = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Read(
                sqliteTarget, tag, from, to, limit, scope);
            if (_scope != null)
            {
                // The rows are filtered by scope again after reading, so a row whose opcItemId is
                // out of scope is dropped even if Read returned it.
                rows = rows.FindAll(r => r.TryGetValue("opcItemId", out var v) && InScope(v?.ToString()));
            }
            // The alias map is built once per request and then looked up for each row.
            var aliasByItem = AliasByItem();
            foreach (var r in rows)
            {
                object? idObj;
                string? alias = r.TryGetValue("opcItemId", out idObj) ? ArchiveAlias(idObj != null ? idObj?.ToString() : null, aliasByItem) : null;
                if (alias != null)
                {
                    r["alias"] = alias;
                }
                // Jednotka tagu z adresního prostoru
                string? u = idObj != null ? _addressSpace?.UnitsOf(idObj?.ToString()) : null;
                if (!string.IsNullOrEmpty(u))
                {
                    r["units"] = u;
                }
            }
            SendJson(resp, 200, ToJson(new Dictionary<string, object>
            {
                ["tag"] = tag ?? "",
                ["count"] = rows.Count,
                ["items"] = rows
            }));
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] GetArchiveHistory", ex);
            SendJson(resp, 500, ToJson(new Dictionary<string, object> { ["error"] = ex.Message }));
        }
    }

    private void HandleExportArchive(ApiResponse resp, ApiRequest req)
    {
        string? tag = req.QueryString["tag"];
        DateTime? from = ParseUtc(req.QueryString["from"]);
        DateTime? to = ParseUtc(req.QueryString["to"]);
        // Export reads only the local SQLite archive, like the history endpoint, and takes no
        // scope or limit.
        var sqliteTarget = DormeLor.Drivers.Output.Archive.ArchiveConfig.Load(_database).GetTarget("sqlite");
        // Export místo JSON streamuje TSV (potenciálně miliony řádků)
        resp.StatusCode = 200;
        // Status and content type are set before any body bytes are written; once streaming has
        // started, an error can only be reported inside the body.
        resp.ContentType = "text/tab-separated-values; charset=utf-8";
        long n;
        try
        {
            // UTF8Encoding(false) writes no byte order mark, and leaveOpen=true keeps OutputStream
            // open after the writer is disposed so the trailer can still be written to it.
            using (var sw = new StreamWriter(resp.OutputStream, new UTF8Encoding(false), 64 * 1024, true))
            {
                n = DormeLor.Drivers.Output.Archive.ArchiveHistoryReader.Export(sqliteTarget, tag, from, to, sw);
                // Flushing inside the using block ensures every buffered TSV row reaches the
                // stream before the raw trailer bytes are appended.
                sw.Flush();
            }

            ConsoleLogger.Info($"[Archive] Export {(string.IsNullOrEmpty(tag) ? "(vše)" : tag)}: {n} řádků");
        }
        catch (Exception ex)
        {
            ConsoleLogger.Exception("[RestAPI] ExportArchive", ex);
            try
            {
                // Newlines in the message are replaced with spaces so the error stays on one
                // #ERROR line that a reader can recognize.
                byte[] errData = Encoding.UTF8.GetBytes("#ERROR\t" + ex.Message.Replace('\n', ' ') + "\n");
                resp.OutputStream.Write(errData, 0, errData.Length);
            }
            catch { }
            // After an error no #END line is written, so a client can treat a missing #END as a
            // failed or cut-off export.
            return;
        }
        // Závěrečný řádek #END s počtem exportovaných řádků
        try
        {
            // The trailer holds the row count returned by Export, for example "#END\t1500\n",
            // formatted with the invariant culture.
            byte[] endData = Encoding.UTF8.GetBytes("#END\t" + n.ToString(CultureInfo.InvariantCulture) + "\n");
            resp.OutputStream.Write(endData, 0, endData.Length);
        }
        catch { }
    }

}
