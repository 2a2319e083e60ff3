/*
 * Handles the server's push test and device cleanup, role-based tag scoping, role create, update
 * and delete, automatic switching on of alarm signals, and archive name helpers. A TagScope is
 * built from a role's Visu blocks by ScopeForRole and ScopeForBlocks and queried by InScope.
 * CheckScope takes the tag a request targets and checks it against the per-request _scope field,
 * answering 403 through SendOutOfScope when it is outside. HandleRoleChange validates the JSON,
 * saves through the database, clears the cached _visuCfg and audits RoleSummary before and after.
 * SignalInfoMap feeds the decimals and alias maps, and ArchiveAlias and ArchiveValueNames match
 * names by suffix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json.Nodes;
using DormeLor.Config;
using DormeLor.Config.Licensing;
using DormeLor.Drivers;
using DormeLor.Data;

namespace DormeLor.Api;

/// <summary>
/// RestAPI server - HTTP server pro DataAccess.
/// Endpointy jsou v partial souborech Api/RestApiServer.*.cs.
/// </summary>
public partial class RestApiServer : IDisposable
{
    private void HandleTestPush(ApiResponse resp, string body, UserContext u)
    {
        var d = FromJson<Dictionary<string, object>>(body);
        // A missing deviceId becomes "", which fails the invariant-culture integer parse and gives
        // 400.
        if (!long.TryParse(Str(d, "deviceId") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        { GwError(resp, 400, "Chybí deviceId."); return; }
        var r = Drivers.Output.Push.PushService.SendTest(_database, id);
        // The audit entry stores r.Ok as its success flag. The HTTP status below is 200 even when
        // the push fails, and the body's success field carries the outcome.
        _database.AddAuditTrail(u?.UserId, "PUSH_TEST", "Push", id.ToString(CultureInfo.InvariantCulture),
            "Testovací notifikace iOS: " + r, null, null, u?.ClientIp, r.Ok, null);
        // Null Reason and ApnsId are sent as empty strings. The message is "OK" on success and
        // otherwise r's own text.
        SendJson(resp, 200, ToJson(new Dictionary<string, object?>{
            ["success"] = r.Ok, ["status"] = r.Status, ["reason"] = r.Reason ?? "", ["apnsId"] = r.ApnsId ?? "",
            ["removed"] = r.RemoveToken, ["message"] = r.Ok ? "OK" : r.ToString() }));
    }

    /// <summary>Uživatel už nemá právo mít zaregistrované zařízení → úklid jeho zařízení.</summary>
    private void PushCleanupUser(int userId)
    {
        // Errors are logged and swallowed, so the caller goes on even if cleanup fails partway.
        try
        {
            // Only devices of this user are removed, and only when the user is inactive or the
            // role lacks alarms.view.
            foreach (var d in Data.PushStore.GetPushDevices(_database))
                if (d.UserId == userId && (!d.UserActive || !RolePermissions.Has(d.RoleName, "alarms.view")))
                    Data.PushStore.DeletePushDevice(_database, d.Id);
        }
        catch (Exception ex) { ConsoleLogger.Exception("[Push] úklid zařízení uživatele", ex); }
    }

    /// <summary>Whitelist čidel aktuálního požadavku (null = plný přístup / admin).</summary>
    TagScope ScopeFor(UserContext u)
        => u == null || IsAdmin(u) ? null : ScopeForRole(u.RoleName);

    /// <summary>Vidí role daný tag? (null scope role = plný přístup)</summary>
    internal bool RoleSeesTag(string role, string itemId)
    {
        // A null scope means the role has no block restriction, so every tag is visible.
        var s = ScopeForRole(role);
        return s == null || InScope(s, itemId);
    }

    /// <summary>Je tag v některém z uvedených bloků?</summary>
    internal bool TagInBlocks(IEnumerable<int> blocks, string itemId)
        => InScope(ScopeForBlocks(new HashSet<int>(blocks)), itemId);

    /// <summary>
    /// RolePermissions.BlocksOf returning null means "all blocks", so the scope is null (full
    /// access). Otherwise the scope is built from the listed blocks.
    /// </summary>
    TagScope ScopeForRole(string role)
    {
        var blocks = RolePermissions.BlocksOf(role);
        return blocks == null ? null : ScopeForBlocks(blocks);
    }

    /// <summary>Scope z bloků Visu: názvy tagů bloků + aliasy jejich signálů.</summary>
    TagScope ScopeForBlocks(HashSet<int> blocks)
    {
        // Ids collects raw tag names of the selected blocks. Names holds the same names plus their
        // aliases, so a request can use either form.
        var s = new TagScope { Blocks = blocks };
        var cfg = VisuCfg();
        foreach (var blk in cfg.Blocks)
            if (blocks.Contains((int)blk.Id))
                foreach (var nm in blk.Tags) { s.Ids.Add(nm); s.Names.Add(nm); }
        // Aliases are added only after all block tags are known, and they are trimmed. For
        // example, block 3 holding tag T1 with alias "Boiler" gives Ids {T1} and Names {T1,
        // Boiler}.
        foreach (var id in s.Ids)
            if (cfg.Signals.TryGetValue(id, out var g) && !string.IsNullOrWhiteSpace(g.Alias)) s.Names.Add(g.Alias.Trim());
        return s;
    }

    /// <summary>
    /// Checks against the _scope field of the current request.
    /// </summary>
    bool InScope(string name) => InScope(_scope, name);

    /// <summary>Je jméno (tag, alias nebo odvozený signál) ve scope? null scope = plný přístup.
    /// Odvozené signály se dohledají přes AddressSpace.SignalBaseOf / ResolveSignalName a přípony ScopeSuffixes.</summary>
    bool InScope(TagScope s, string name)
    {
        // Checks go from cheapest to broadest: null scope, blank name, direct name or alias,
        // address-space lookups, then suffix stripping.
        if (s == null) return true;
        if (string.IsNullOrWhiteSpace(name)) return false;
        name = name.Trim();
        if (s.Names.Contains(name)) return true;
        if (_addressSpace != null)
        {
            // A derived signal is matched through its base tag id, checked against Ids and not
            // Names.
            var baseId = _addressSpace.SignalBaseOf(name, out _);
            if (baseId != null && s.Ids.Contains(baseId)) return true;
            // The resolved name is also checked against Ids, which catches inputs the address
            // space maps onto a scoped tag id.
            var resolved = _addressSpace.ResolveSignalName(name);
            if (resolved != null && s.Ids.Contains(resolved)) return true;
        }
        // The length test keeps the base non-empty. A name equal to a bare suffix never matches.
        foreach (var suffix in ScopeSuffixes)
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && s.Names.Contains(name.Substring(0, name.Length - suffix.Length)))
                return true;
        return false;
    }

    private void HandleRoleChange(ApiResponse resp, string path, string method, string body, UserContext u)
    {
        // id stays 0 when the path is not /api/roles/{id}. Later, id > 0 separates update from
        // create.
        int id = 0;
        if (path.StartsWith("/api/roles/") && !int.TryParse(GetPathSegment(path, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
        { GwError(resp, 400, "Neplatné id role."); return; }

        if (method == "DELETE")
        {
            // The name is read before deletion because it cannot be looked up afterwards for the
            // audit entry.
            var roleName = _database.RoleNameById(id);
            // When the database refuses the deletion, its message is returned with 409.
            if (!_database.DeleteRole(id, out var delErr)) { GwError(resp, 409, delErr); return; }
            _database.AddAuditTrail(u?.UserId, "ROLE_DELETE", "Role", roleName, "Role smazána: " + roleName,
                null, null, u?.ClientIp, true, null);
            SendJson(resp, 200, "{\"success\":true}");
            return;
        }

        var d = FromJson<Dictionary<string, object>>(body);
        if (d == null) { GwError(resp, 400, "Neplatný požadavek."); return; }
        // A missing name is passed as null and a missing description as "".
        string name = d.ContainsKey("name") ? d["name"]?.ToString() : null;
        string description = d.ContainsKey("description") ? d["description"]?.ToString() : "";
        // Reset applies only when "reset" is a JSON boolean true. A string "true" is ignored.
        bool reset = d.ContainsKey("reset") && d["reset"] is bool rs && rs;

        // On reset no permission list is read, so perms stays null and allBlocks stays true.
        string[] perms = null;
        if (!reset)
        {
            if (d.TryGetValue("permissions", out var po) && po is List<object> pl)
            {
                var list = new List<string>();
                foreach (var o in pl)
                {
                    var p = o?.ToString();
                    // A single unknown or null entry rejects the whole request with 400.
                    // Duplicates are dropped with first order kept, so ["a","a"] becomes ["a"].
                    if (Array.IndexOf(RolePermissions.Assignable, p) < 0) { GwError(resp, 400, "Neznámé oprávnění: " + p); return; }
                    if (!list.Contains(p)) list.Add(p);
                }
                perms = list.ToArray();
            }
            else { GwError(resp, 400, "Chybí seznam oprávnění (permissions)."); return; }
        }

        // allBlocks defaults to true and is forced true on reset.
        bool allBlocks = true;
        if (!reset && d.ContainsKey("allBlocks") && d["allBlocks"] is bool ab) allBlocks = ab;

        var blocks = new List<int>();
        // Blocks are read only when allBlocks is false. Non-integer entries, ids absent from the
        // Visu blocks and duplicates are silently skipped. A missing list leaves blocks empty.
        if (!allBlocks && d.TryGetValue("blocks", out var bo) && bo is List<object> bl)
        {
            var known = new HashSet<long>();
            foreach (var blk in VisuStore.GetVisuBlocks(_database)) known.Add(blk.Id);
            foreach (var o in bl)
                if (o != null && int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bid)
                    && known.Contains(bid) && !blocks.Contains(bid))
                    blocks.Add(bid);
        }

        // The "before" summary exists only for existing roles.
        var before = id > 0 ? RoleSummary(id) : null;
        int newId = _database.SaveRole(id, name, description, perms, allBlocks, blocks, out var err);
        // A negative id from SaveRole signals failure, and err is returned with 400.
        if (newId < 0) { GwError(resp, 400, err); return; }
        // The cached _visuCfg is cleared after a successful save so it is not reused as it was
        // before the change.
        _visuCfg = null;
        var after = RoleSummary(newId);
        _database.AddAuditTrail(u?.UserId, id > 0 ? "ROLE_UPDATE" : "ROLE_CREATE", "Role", _database.RoleNameById(newId),
            (id > 0 ? (reset ? "Role obnovena na výchozí: " : "Role upravena: ") : "Role založena: ") + _database.RoleNameById(newId),
            before, after, u?.ClientIp, true, null);
        SendJson(resp, 200, ToJson(new Dictionary<string, object> { ["success"] = true, ["id"] = newId }));
    }

    /// <summary>Stručný popis role pro audit: oprávnění | moduly.</summary>
    private string RoleSummary(int id)
    {
        // Scans all roles linearly. The casts expect permissions as string[], allBlocks as bool
        // and blocks as List<int>. Example output: "alarms.view | moduly 1,4". The method returns
        // null if no role has the id.
        foreach (var r in _database.GetRoles())
        {
            if (r["id"] is int rid && rid == id)
            {
                var perms = string.Join(",", (string[])r["permissions"]);
                var blocks = (bool)r["allBlocks"] ? "všechny moduly" : "moduly " + string.Join(",", (List<int>)r["blocks"]);
                return perms + " | " + blocks;
            }
        }
        return null;
    }

    private void SendOutOfScope(ApiResponse resp)
    {
        // Fixed 403 body whose error code "OutOfScope" lets clients tell it apart from other
        // failures.
        SendJson(resp, 403, ToJson(new Dictionary<string, object> {
            ["success"] = false, ["error"] = "OutOfScope", ["message"] = "Toto čidlo není v modulech vaší role." }));
    }

    /// <summary>Kontrola, že požadavek na konkrétní čidlo je ve scope role (jinak 403).</summary>
    private bool CheckScope(ApiRequest req, ApiResponse resp, string path, string method)
    {
        // With no scope (admin or full access) no route is checked.
        if (_scope == null) return true;
        // Only the routes below are checked. Any other route passes. PUT /api/tags/{tag} takes
        // segment 2, and POST /api/drivers/write/{…}/{tag} takes segment 3.
        string tag;
        if (method == "PUT" && path.StartsWith("/api/tags/"))
            tag = GetPathSegment(path, 2);
        else if (method == "POST" && path.StartsWith("/api/drivers/write/"))
            tag = GetPathSegment(path, 3);
        else if (method == "GET" && path == "/api/archive/chart")
            tag = req.QueryString["tag"] ?? "";
        else if (method == "GET" && path == "/api/alarms/comments" && string.IsNullOrEmpty(req.QueryString["historyId"]))
            tag = req.QueryString["tag"] ?? "";
        else if (method == "GET" && path == "/api/alarms/comments")
        {
            // A missing or invalid historyId parses to 0, so the lookup is skipped and tag becomes
            // "". InScope rejects "" and the request gets 403.
            long.TryParse(req.QueryString["historyId"], out var historyId);
            // The tag name of the history entry is the Value of the returned pair.
            KeyValuePair<int, string>? h = historyId <= 0 ? null : SignalStore.GetAlarmHistoryById(_database, historyId);
            tag = h.HasValue ? h.Value.Value : "";
        }
        else
            return true;
        // An empty tag query parameter also ends here as 403, because InScope returns false for
        // blank names.
        if (InScope(tag)) return true;
        SendOutOfScope(resp);
        return false;
    }

    /// <summary>Textový popis nastavení signálů tagu pro audit.</summary>
    private static string DescribeSignals(SignalStore.Row r) => r == null ? "—"
        : $"alias={(string.IsNullOrEmpty(r.Alias) ? "—" : r.Alias)}; raw={(r.Raw ? 1 : 0)}; kalibrace={(r.Calib ? 1 : 0)}"
          + (r.Calib ? string.Format(CultureInfo.InvariantCulture, " ({0}×+{1})", r.Scale, r.Offset) : "")
          + $"; hlídání={(r.Mon ? 1 : 0)}; výstrahy={(r.Warn ? 1 : 0)}; alarmy={(r.Alarm ? 1 : 0)}; zpoždění={(r.Dly ? 1 : 0)}; des. míst={r.Decimals}";

    /// <summary>Se zapnutím hlídání zapne u číselného tagu i výstrahy a alarmy. Pokud by zapnutí překročilo
    /// licencovaný počet tagů, nic se neuloží. Vrací text pro odpověď (null = v pořádku / není co doplňovat).</summary>
    private string EnsureAlarmSignals(string itemId, UserContext user)
    {
        // Nothing happens when the id is empty or the ALARMS feature is not licensed.
        if (string.IsNullOrEmpty(itemId) || !LicenseService.Current.IsFeatureAllowed("ALARMS")) return null;
        var tag = _addressSpace?.GetTag(itemId);
        // Mirror tags, derived signals and non-numeric tags are skipped.
        if (tag == null || tag is MirrorTag || _addressSpace.SignalBaseOf(itemId, out _) != null || !Sig.IsNumeric(tag.DataType)) return null;
        var cur = SignalStore.GetTagSignals(_database).FirstOrDefault(
            x => string.Equals(x.ItemId, tag.ItemId, StringComparison.OrdinalIgnoreCase));
        // If monitoring, warnings or alarms are already on, the existing settings are left alone.
        if (cur != null && (cur.Mon || cur.Warn || cur.Alarm)) return null;
        // added is the total size of the three signal groups. A limit of 0 or less means no limit.
        // For example, with 95 licensed tags, 6 added and a limit of 100, 101 > 100, so a message
        // is returned and nothing is saved.
        int added = Sig.MonGroup.Length + Sig.WarnGroup.Length + Sig.AlarmGroup.Length;
        int limit = LicenseService.Current.TagLimit;
        if (limit > 0 && _addressSpace.LicensedTagCount + added > limit)
            return $"Hlídání {tag.ItemId} je zapnuté, ale alarmové tagy (+{added}) by překročily licencovaný počet tagů ({limit}).";
        // Alias, raw, calibration, delay and decimals (default 2) are kept from the current row,
        // and only the three flags are set to true.
        var err = SignalStore.SaveTagSignals(_database, tag.ItemId, cur?.Alias ?? "", cur?.Raw == true, cur?.Calib == true,
            true, true, true, cur?.Dly == true, cur?.Decimals ?? 2, out _);
        if (err != null) return err;
        // This row mirrors the saved values for the audit, with scale defaulting to 1 and offset
        // to 0.
        var after = new SignalStore.Row { Alias = cur?.Alias ?? "", Raw = cur?.Raw == true, Calib = cur?.Calib == true,
            Mon = true, Warn = true, Alarm = true, Dly = cur?.Dly == true, Scale = cur?.Scale ?? 1, Offset = cur?.Offset ?? 0, Decimals = cur?.Decimals ?? 2 };
        GwAudit(user, "SIGNALS_UPDATE", "Tag", tag.ItemId, "Alarmové signály zapnuty spolu s hlídáním",
            DescribeSignals(cur), DescribeSignals(after));
        // The signal driver is asked to reload only after a successful save.
        _driverManager?.GetSignalDriver()?.RequestReload();
        return null;
    }

    /// <summary>Mapa ID tagu → počet desetinných míst.</summary>
    Dictionary<string, int> SignalDecimalsMap()
        => SignalInfoMap().ToDictionary(kv => kv.Key, kv => kv.Value.Decimals, StringComparer.OrdinalIgnoreCase);

    /// <summary>Signály tagů podle ID tagu. Chyba = prázdná mapa.</summary>
    Dictionary<string, SignalStore.Row> SignalInfoMap()
    {
        // Keys are case-insensitive. With duplicate ItemIds the later row wins.
        var map = new Dictionary<string, SignalStore.Row>(StringComparer.OrdinalIgnoreCase);
        // On an error the map keeps whatever was read before it, possibly nothing.
        try { foreach (var r in SignalStore.GetTagSignals(_database)) map[r.ItemId] = r; }
        catch (Exception ex) { ConsoleLogger.Exception("[RestAPI] SignalInfoMap", ex); }
        return map;
    }

    /// <summary>Alias uloženého jména archivu; odvozené signály dostanou alias základu s jejich příponou.</summary>
    static string ArchiveAlias(string stored, Dictionary<string, string> aliasByItem)
    {
        // An exact match is tried first. Otherwise each non-empty suffix from Sig.AliasNames("")
        // is stripped, and the base's alias is returned with the same suffix appended.
        if (string.IsNullOrEmpty(stored)) return null;
        if (aliasByItem.TryGetValue(stored, out var alias)) return alias;
        foreach (var suffix in Sig.AliasNames(""))
            if (suffix.Length != 0 && stored.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && aliasByItem.TryGetValue(stored.Substring(0, stored.Length - suffix.Length), out alias))
                return alias + suffix;
        return null;
    }

    /// <summary>Jména hodnot archivu: _val má přednost před _raw; odvozené signály se vynechají,
    /// pokud je k dispozici _val nebo _raw jejich základu.</summary>
    internal static List<string> ArchiveValueNames(IEnumerable<string> names)
    {
        // Null and empty names are dropped, and duplicates differing only in case collapse.
        var set = new HashSet<string>(names.Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
        // Derived suffixes are all non-empty alias suffixes except _val and _raw.
        var derived = Sig.AliasNames("").Where(s => s.Length > 0 && s != "_val" && s != "_raw").ToList();
        var result = new List<string>();
        foreach (var n in set)
        {
            // Example: {"A_val","A_raw","B_raw"} gives A_val and B_raw, because A_raw loses to
            // A_val.
            if (n.EndsWith("_val", StringComparison.OrdinalIgnoreCase))
                result.Add(n);
            else if (n.EndsWith("_raw", StringComparison.OrdinalIgnoreCase))
            {
                if (!set.Contains(n.Substring(0, n.Length - "_raw".Length) + "_val")) result.Add(n);
            }
            else
            {
                // The first matching derived suffix in list order decides the base name.
                var suffix = derived.FirstOrDefault(x => n.EndsWith(x, StringComparison.OrdinalIgnoreCase));
                if (suffix != null)
                {
                    var baseName = n.Substring(0, n.Length - suffix.Length);
                    // A derived signal is dropped only when its base has a _val or _raw entry.
                    // Otherwise it is kept.
                    if (set.Contains(baseName + "_val") || set.Contains(baseName + "_raw")) continue;
                }
                result.Add(n);
            }
        }
        // The order follows HashSet enumeration, not the input order.
        return result;
    }

    /// <summary>Mapa ID tagu → alias signálu (jen tagy s aliasem).</summary>
    Dictionary<string, string> AliasByItem()
        => SignalInfoMap().Where(kv => !string.IsNullOrEmpty(kv.Value.Alias))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Alias!, StringComparer.OrdinalIgnoreCase);
}
