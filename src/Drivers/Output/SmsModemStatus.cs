/*
 * Turns a JSON status reply from an SMS gateway into a modem summary. Parse reads four string
 * fields: gateway, signal, operator and sim. Each holds raw AT command output and goes to a parser
 * that matches a +CSQ, +COPS or +CPIN reply with a regular expression. A missing or unmatched
 * field leaves its properties at their defaults. Empty or unparsable JSON gives an empty status
 * rather than null. IsHealthy needs a gateway of "OK", a SIM state of READY and a known signal.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DormeLor.Json;

namespace DormeLor.Drivers.Output;

/// <summary>
/// Zjednodušený stav GSM modemu: síla signálu (dBm a 0–5 tyčky),
/// operátor a režim sítě (LTE / 5G NSA …) a stav SIM.
/// </summary>
public sealed class SmsModemStatus
{
    public string? Gateway { get; set; }
    public int? Rssi { get; set; }        // 0..31, 99 = neznámé
    public int? Dbm { get; set; }         // -113 + 2×RSSI
    public int SignalBars { get; set; }   // 0..5
    public string? OperatorCode { get; set; } // MCC+MNC, např. 23002
    public string? OperatorName { get; set; }
    public string? NetworkType { get; set; } // LTE, 5G NSA …
    public string? SimState { get; set; }    // READY, SIM PIN, ERROR …

    public bool SignalKnown => Rssi.HasValue;
    public bool SimReady => string.Equals(SimState, "READY", StringComparison.OrdinalIgnoreCase);
    public bool IsHealthy => string.Equals(Gateway, "OK", StringComparison.OrdinalIgnoreCase) && SimReady && SignalKnown;

    private static readonly Dictionary<string, string> Operators = new()
    {
        { "23001", "T-Mobile CZ" },
        { "23002", "O2 CZ" },
        { "23003", "Vodafone CZ" },
        { "23004", "Nordic Telecom" },
        { "23005", "PODA" },
        { "23006", "Nordic Telecom 5G" },
        { "23098", "Správa železnic" },
        { "23099", "Vodafone CZ (99)" },
    };

    // 3GPP TS 27.007 <AcT>
    private static readonly Dictionary<int, string> AccessTech = new()
    {
        { 0, "GSM" }, { 1, "GSM Compact" }, { 2, "UTRAN" }, { 3, "GSM/EGPRS" },
        { 4, "UMTS/HSDPA" }, { 5, "UMTS/HSUPA" }, { 6, "UMTS/HSPA" }, { 7, "LTE" },
        { 8, "EC-GSM-IoT" }, { 9, "LTE NB-S1" }, { 10, "LTE/5GC" }, { 11, "NR/5GC" },
        { 12, "NG-RAN" }, { 13, "LTE-NR" },
    };

    /// <summary>Vrátí stav z JSON odpovědi; při prázdném či neplatném vstupu prázdný stav.</summary>
    public static SmsModemStatus? Parse(string? rawJson)
    {
        // Every path returns this instance, so the result is never null despite the nullable
        // return type.
        SmsModemStatus res = new();
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return res;
        }

        Dictionary<string, object?>? o = null;
        // Any deserialization exception is swallowed and yields the empty status.
        try { o = SimpleJson.DeserializeObject<Dictionary<string, object?>>(rawJson); }
        catch { return res; }
        if (o == null)
        {
            return res;
        }

        res.Gateway = Str(o, "gateway");
        res.ParseSignal(Str(o, "signal"));
        res.ParseOperator(Str(o, "operator"));
        res.ParseSim(Str(o, "sim"));
        return res;
    }

    private void ParseSignal(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        // Only the first number, RSSI, is used. The second value of the +CSQ reply is matched but
        // ignored.
        var m = Regex.Match(raw, @"\+CSQ:\s*(\d+)\s*,\s*(\d+)");
        if (!m.Success)
        {
            return;
        }

        if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rssi))
        {
            return;
        }

        // 99 is the "not known" code and anything above 31 is treated the same. Dbm stays null, so
        // the signal counts as unknown.
        if (rssi == 99 || rssi > 31)
        {
            Rssi = null;
            SignalBars = 0;
            return;
        }

        Rssi = rssi;
        // Worked example: RSSI 15 gives -113 + 30 = -83 dBm and 3 bars. RSSI 31 gives -51 dBm and
        // 5 bars. RSSI 1 gives -111 dBm and 0 bars.
        Dbm = -113 + (2 * rssi);
        SignalBars = rssi >= 26 ? 5 : rssi >= 20 ? 4 : rssi >= 15 ? 3 : rssi >= 10 ? 2 : rssi >= 2 ? 1 : 0;
    }

    private void ParseOperator(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        // Matches "+COPS: mode,format,"oper"" with an optional access technology after it. Group 1
        // is the quoted operator and group 2 the technology number.
        var m = Regex.Match(raw, "\\+COPS:\\s*\\d+\\s*,\\s*\\d+\\s*,\\s*\"([^\"]*)\"(?:\\s*,\\s*(\\d+))?");
        if (!m.Success)
        {
            // A reply with only the mode, such as "+COPS: 0", reports no operator. It is shown as
            // a dash, while code and network type stay null.
            if (Regex.IsMatch(raw, @"\+COPS:\s*\d+\s*$", RegexOptions.Multiline))
            {
                OperatorName = "—";
            }

            return;
        }

        OperatorCode = m.Groups[1].Value;
        // An unlisted code is shown as itself, for example "23010" stays "23010".
        OperatorName = Operators.TryGetValue(OperatorCode, out var name) ? name : OperatorCode;
        if (m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out int act))
        {
            // An unlisted technology number is shown raw, for example 14 becomes "AcT 14".
            NetworkType = AccessTech.TryGetValue(act, out var t) ? t : "AcT " + act.ToString();
        }
    }

    /// <summary>
    /// SIM: stav z odpovědi +CPIN:, bez ní při chybové odpovědi "ERROR", jinak stav nezjištěný.
    /// </summary>
    private void ParseSim(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        // The lazy capture of capitals, digits and spaces stops before trailing whitespace and the
        // line end. For example, "+CPIN: SIM PIN\r\n" gives "SIM PIN".
        var m = Regex.Match(raw, @"\+CPIN:\s*([A-Z0-9\s]+?)\s*(?:\r|\n|$)");
        if (m.Success)
        {
            SimState = m.Groups[1].Value.Trim();
            return;
        }

        // Reached only when no +CPIN line matched. The search is case-insensitive, so "error" also
        // counts.
        if (raw.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            SimState = "ERROR";
        }
    }

    /// <summary>
    /// The value's ToString is used, so a numeric JSON value becomes its text. A missing key or
    /// null value gives null.
    /// </summary>
    private static string? Str(Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) && v != null ? v.ToString() : null;
}
