using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DormeLor.Reports;

/// <summary>
/// Překlad kódů událostí z Audit trailu a čitelný obsah Zprávy pro PDF (CZ/EN/DE).
/// </summary>
internal static class AuditText
{
    /// <summary>
    /// Lookup uses the default case-sensitive comparer, unlike Objects, so "login" is not found and
    /// Event returns it unchanged.
    /// </summary>
    private static readonly Dictionary<string, string[]> Events = new()
    {
        // [cs, en, de]
        ["LOGIN"] = ["Přihlášení", "Sign-in", "Anmeldung"],
        ["LOGOUT"] = ["Odhlášení", "Sign-out", "Abmeldung"],
        ["LOGOUT_IDLE"] = ["Odhlášení pro nečinnost", "Sign-out due to inactivity", "Abmeldung wegen Inaktivität"],
        ["LOGIN_DENIED"] = ["Přihlášení odmítnuto (role)", "Sign-in denied (role)", "Anmeldung abgelehnt (Rolle)"],
        ["ALARM_ACK"] = ["Potvrzení alarmu", "Alarm acknowledged", "Alarm quittiert"],
        ["ALARM_COMMENT"] = ["Komentář k alarmu", "Alarm comment", "Kommentar zum Alarm"],
        ["VISU_CONFIG"] = ["Nastavení Vizualizace", "Visualization settings", "Visualisierungseinstellungen"],
        ["VISU_TAG"] = ["Tag ve Vizualizaci", "Tag in Visualization", "Tag in der Visualisierung"],
        ["LOGIN_FAILED"] = ["Neúspěšné přihlášení", "Failed sign-in", "Fehlgeschlagene Anmeldung"],
        ["LOGIN_BLOCKED"] = ["Přihlášení zablokováno", "Sign-in blocked", "Anmeldung gesperrt"],
        ["PASSWORD_CHANGE"] = ["Změna hesla", "Password change", "Passwortänderung"],
        ["PASSWORD_CHANGE_FAILED"] = ["Neúspěšná změna hesla", "Failed password change", "Fehlgeschlagene Passwortänderung"],
        ["PASSWORD_RESET"] = ["Obnova hesla", "Password reset", "Passwort-Zurücksetzung"],
        ["PASSWORD_RESET_FAILED"] = ["Neúspěšná obnova hesla", "Failed password reset", "Fehlgeschlagene Passwort-Zurücksetzung"],
        ["USER_CREATE"] = ["Nový uživatel", "New user", "Neuer Benutzer"],
        ["USER_UPDATE"] = ["Změna uživatele", "User changed", "Benutzer geändert"],
        ["USER_DELETE"] = ["Smazání uživatele", "User deleted", "Benutzer gelöscht"],
        ["USER_RETIRE"] = ["Vyřazení uživatele", "User retired", "Benutzer deaktiviert"],
        ["TAG_CREATE"] = ["Nový tag", "New tag", "Neuer Tag"],
        ["TAG_UPDATE"] = ["Změna tagu", "Tag changed", "Tag geändert"],
        ["TAG_DELETE"] = ["Smazání tagu", "Tag deleted", "Tag gelöscht"],
        ["TAG_WRITE"] = ["Zápis hodnoty", "Value written", "Wert geschrieben"],
        ["TAG_UNIT"] = ["Změna jednotky", "Unit changed", "Einheit geändert"],
        ["SIGNALS_UPDATE"] = ["Změna odvozených signálů", "Derived signals changed", "Abgeleitete Signale geändert"],
        ["SIGNAL_WRITE"] = ["Změna parametru ze SCADA", "Parameter changed from SCADA", "Parameter von SCADA geändert"],
        ["GATEWAY_CONNECTION_CREATE"] = ["Nové připojení", "New connection", "Neue Verbindung"],
        ["GATEWAY_CONNECTION_UPDATE"] = ["Změna připojení", "Connection changed", "Verbindung geändert"],
        ["GATEWAY_CONNECTION_DELETE"] = ["Smazání připojení", "Connection deleted", "Verbindung gelöscht"],
        ["BRIDGE_CREATE"] = ["Nový převod", "New bridge", "Neue Weiterleitung"],
        ["BRIDGE_UPDATE"] = ["Změna převodu", "Bridge changed", "Weiterleitung geändert"],
        ["BRIDGE_DELETE"] = ["Smazání převodu", "Bridge deleted", "Weiterleitung gelöscht"],
        ["ALARM_CONFIG"] = ["Nastavení alarmů", "Alarm settings", "Alarmeinstellungen"],
        ["ARCHIVE_CONFIG"] = ["Nastavení archivace", "Archiving settings", "Archivierungseinstellungen"],
        ["NOTIFY_CONFIG"] = ["Nastavení notifikací", "Notification settings", "Benachrichtigungseinstellungen"],
        ["NOTIFY_TEST"] = ["Zkušební zpráva", "Test message", "Testnachricht"],
        ["NTP_CONFIG"] = ["Nastavení času (NTP)", "Time settings (NTP)", "Zeiteinstellungen (NTP)"],
        ["API_STOP"] = ["Zastavení serveru", "Server stopped", "Server angehalten"],
        ["AUDIT_REPORT_PDF"] = ["Tisk auditu (PDF)", "Audit printed (PDF)", "Audit gedruckt (PDF)"],
        ["AUDIT_EXPORT_CSV"] = ["Export auditu (CSV)", "Audit exported (CSV)", "Audit exportiert (CSV)"],
    };
    /// <summary>
    /// Matched case-insensitively, so "user" and "USER" both get the User labels, while an unknown
    /// type is printed as given.
    /// </summary>
    private static readonly Dictionary<string, string[]> Objects = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Connection"] = ["Připojení", "Connection", "Verbindung"],
        ["Tag"] = ["Tag", "Tag", "Tag"],
        ["User"] = ["Uživatel", "User", "Benutzer"],
        ["Bridge"] = ["Převod", "Bridge", "Weiterleitung"],
        ["AuditTrail"] = ["Dokument", "Document", "Dokument"],
    };

    /// <summary>
    /// "en" gives 1 and "de" gives 2. Anything else, including "cs", null, or a differently cased
    /// "EN", gives 0, which is Czech, so every label array needs at least three entries.
    /// </summary>
    private static int I(string lang) => lang == "en" ? 1 : lang == "de" ? 2 : 0;

    /// <summary>
    /// Returns the label for the language, the raw code when it is not in the table (e.g. "FOO"
    /// stays "FOO"), or an empty string for a null code.
    /// </summary>
    public static string Event(string? code, string lang)
        => code != null && Events.TryGetValue(code, out var v) ? v[I(lang)] : code ?? "";

    /// <summary>Objekt auditu (typ + název/klíč); u přihlášení vlastní účet = jen „–".</summary>
    public static string Object(string evt, string type, string entity, string user, string lang)
    {
        // The type is compared ignoring case, but entity and user must match exactly; the "is … or
        // …" pattern applies to evt alone.
        if (string.Equals(type, "User", StringComparison.OrdinalIgnoreCase) && entity == user
            && evt is "LOGIN" or "LOGOUT" or "LOGOUT_IDLE")
        {
            return "–";
        }
        // Example: type "tag", entity "T1", lang "de" gives "Tag T1". An empty type leaves " T1",
        // which Trim reduces to "T1", and empty type and entity together end as the dash.
        var label = (string.IsNullOrEmpty(type) ? "" : Objects.TryGetValue(type, out var o) ? o[I(lang)] : type) + " " + entity;
        return label.Trim().Length == 0 ? "–" : label.Trim();
    }

    /// <summary>Strojové zprávy bez informační hodnoty; stav je v _old/_new.</summary>
    private static readonly Regex Noise = new(@"^(Successful login|User logout|(Upraveno|Vytvořeno) připojení \S+ \S+)$",
                                              RegexOptions.IgnoreCase);

    public static string Detail(string? message, string? oldV, string? newV, string lang)
    {
        // Output order is the cleaned message, then the no-change note, then one bullet per
        // changed key, joined by newlines.
        var parts = new List<string>();
        // Replace removes every occurrence of the marker, while noChange only checks the end of
        // the original text, so the note is re-added in the report language.
        var msg = (message ?? "").Replace(" (beze změny)", "");
        var noChange = (message ?? "").EndsWith("(beze změny)", StringComparison.Ordinal);
        // The regex is anchored at both ends, so "Successful login" is dropped but "Successful
        // login from host" is kept.
        if (!Noise.IsMatch(msg) && msg.Length > 0) parts.Add(msg);
        if (noChange) parts.Add(lang == "en" ? "(saved without changes)" : lang == "de" ? "(ohne Änderungen gespeichert)" : "(uloženo beze změny)");

        // Each side becomes a map only if it is a JSON object; when neither is, the plain-text
        // arrow branch below is used instead.
        var o = Obj(oldV); var n = Obj(newV);
        if (o != null || n != null)
        {
            // Keys of the new value come first in their JSON order, followed by keys that exist
            // only in the old value.
            var keys = new List<string>();
            if (n != null) keys.AddRange(n.Keys);
            if (o != null) foreach (var k in o.Keys) if (!keys.Contains(k)) keys.Add(k);
            foreach (var k in keys)
            {
                // Example: "hasUnit" is skipped, but "hash" is kept because its fourth character
                // is lowercase.
                if (k.Length > 3 && k.StartsWith("has", StringComparison.Ordinal) && char.IsUpper(k[3])) continue; // presenční flagy
                string? ov = null, nv = null;
                o?.TryGetValue(k, out ov); n?.TryGetValue(k, out nv);
                // Keys are only compared when both sides exist; for a deletion (no new object)
                // each old key is listed as "old → –".
                if (o != null && n != null && ov == nv) continue; // bez změny
                // For a creation, {"enabled":false,"name":"A"} yields only "• name: A".
                if (o == null && (string.IsNullOrEmpty(nv) || nv == "false")) continue; // neutrální default u nového řádku
                // Example: old {"limit":5} and new {"limit":7} give "• limit: 5 → 7". A key absent
                // from the old object shows "–" on the left.
                parts.Add("• " + k + ": " + (o != null ? Val(ov, lang) + " → " : "") + Val(nv, lang));
            }
        }
        else if (!string.IsNullOrEmpty(oldV) || !string.IsNullOrEmpty(newV))
        {
            // Non-JSON values such as "5" and "7" give "5 → 7", and an empty side becomes "–".
            parts.Add((string.IsNullOrEmpty(oldV) ? "–" : oldV) + " → " + (string.IsNullOrEmpty(newV) ? "–" : newV));
        }
        // With no message and no changes the cell shows a single dash rather than empty text.
        return parts.Count == 0 ? "–" : string.Join("\n", parts);
    }

    /// <summary>
    /// "true" and "false" are the raw texts Obj produces for JSON booleans; they become yes/no in
    /// the chosen language, and empty or null becomes "–".
    /// </summary>
    private static string Val(string? v, string lang)
        => string.IsNullOrEmpty(v) ? "–" : v == "true" ? (lang == "en" ? "yes" : lang == "de" ? "ja" : "ano")
           : v == "false" ? (lang == "en" ? "no" : lang == "de" ? "nein" : "ne") : v;

    /// <summary>
    /// String values are unquoted, JSON null becomes "", and numbers, booleans, arrays and nested
    /// objects keep their raw JSON text. Input not starting with '{', including text with leading
    /// whitespace, is treated as non-JSON without parsing. Parse errors also return null.
    /// </summary>
    private static Dictionary<string, string>? Obj(string? s)
    {
        if (string.IsNullOrEmpty(s) || s[0] != '{') return null;
        try
        {
            using var d = JsonDocument.Parse(s);
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;
            var res = new Dictionary<string, string>();
            // With duplicate property names the indexer keeps the last value.
            foreach (var p in d.RootElement.EnumerateObject())
                res[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.ValueKind == JsonValueKind.Null ? "" : p.Value.GetRawText();
            return res;
        }
        catch { return null; }
    }
}
