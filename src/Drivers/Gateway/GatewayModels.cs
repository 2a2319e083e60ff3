/*
 * Converts values received from MQTT or HTTP sources into the typed value of a gateway item and
 * back, and holds the configuration models for connections and items. ValueConverter parses
 * numbers (hex, comma decimals, trailing units) and boolean words, applies an item's lookup map
 * and linear scale, and clamps the result into the target integer range; ToDeviceText reverses the
 * scale for outgoing text. GatewayTag keeps its extra settings in a JSON blob written by
 * ConfigJson and read by ApplyConfigJson. GatewayJson turns JSON into plain dictionaries, lists,
 * strings, longs, doubles and bools, which the typed readers then query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DormeLor.Drivers.Gateway {
    /// <summary>Převod hodnot — desetinná čárka/tečka, čísla s jednotkou („2,5 m/s“).</summary>
public static class ValueConverter {
    /// <summary>
    /// On failure v stays 0. A "0x" prefix parses the rest as hex, so "0x1F" gives 31. Otherwise
    /// spaces are removed and a comma becomes the decimal point only when no dot is present: "2,5
    /// m/s" becomes "2.5m/s", the regex takes "2.5" and "m/s" is accepted as the unit. "1,234.5"
    /// keeps its comma, so the regex takes "1", and the suffix ",234.5" fails the unit check.
    /// </summary>
    public static bool TryParseNumber(string s, out double v) {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
            if (long.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hl)) { v = hl; return true; }
            return false;
        }
        t = t.Replace(" ", "").Replace("\u00A0", "");
        if (t.IndexOf(',') >= 0 && t.IndexOf('.') < 0) t = t.Replace(',', '.');
        var m = System.Text.RegularExpressions.Regex.Match(t, @"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?");
        if (!m.Success) return false;
        string suffix = t.Substring(m.Length);
        // A unit must start with a letter or °, %, µ or ‰, then continue with letters, digits or
        // the listed symbols, as in "°C", "kWh" or "m³/h"; "1.2.3" fails here because ".3" starts
        // with a dot.
        if (suffix.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(suffix, @"^[\p{L}°%µ‰][\p{L}\p{N}°%µ‰²³/·*^_]*$")) return false;
        return double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v);
    }

    /// <summary>
    /// Both lists are compared after trimming and lower-casing, and include the Czech "ano" and
    /// "ne".
    /// </summary>
    static readonly string[] TrueWords = { "true", "on", "yes", "1", "high", "open", "ano", "run", "running", "ok", "active", "enabled" };
    static readonly string[] FalseWords = { "false", "off", "no", "0", "low", "closed", "ne", "stop", "stopped", "inactive", "disabled" };

    public static bool TryParseBool(string s, out bool v) {
        v = false;
        string t = (s ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(TrueWords, t) >= 0) { v = true; return true; }
        if (Array.IndexOf(FalseWords, t) >= 0) return true;
        // Text not in either word list falls back to a number: "2.5" gives true and "0,0" gives
        // false.
        if (TryParseNumber(t, out double d)) { v = d != 0; return true; }
        return false;
    }

    /// <summary>Tabulka „vstup=hodnota; *=výchozí“.</summary>
    public static Dictionary<string, string> ParseMap(string map) {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(map)) return dict;
        // Entries are split on ';' or newline, and key and value are trimmed. An entry without '='
        // or starting with '=' is skipped, a later duplicate key overwrites an earlier one, and
        // keys ignore case; for example "open=1; *=0".
        foreach (var part in map.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
            int eq = part.IndexOf('=');
            if (eq > 0) dict[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
        }
        return dict;
    }

    /// <summary>
    /// Null, empty or unknown names fall back to VT_R4. TypeName's output parses back to the same
    /// type for each of the eight types, and any other VarEnum is reported as "Float32".
    /// </summary>
    public static VarEnum ParseType(string s) {
        switch ((s ?? "").Trim().ToLowerInvariant()) {
            case "bool": case "boolean": case "vt_bool": return VarEnum.VT_BOOL;
            case "int16": case "short": case "vt_i2": return VarEnum.VT_I2;
            case "uint16": case "ushort": case "vt_ui2": return VarEnum.VT_UI2;
            case "int32": case "int": case "vt_i4": return VarEnum.VT_I4;
            case "uint32": case "vt_ui4": return VarEnum.VT_UI4;
            case "float64": case "double": case "vt_r8": return VarEnum.VT_R8;
            case "string": case "text": case "vt_bstr": return VarEnum.VT_BSTR;
            default: return VarEnum.VT_R4;   // float32
        }
    }

    public static string TypeName(VarEnum t) {
        switch (t) {
            case VarEnum.VT_BOOL: return "Bool";
            case VarEnum.VT_I2: return "Int16";
            case VarEnum.VT_UI2: return "UInt16";
            case VarEnum.VT_I4: return "Int32";
            case VarEnum.VT_UI4: return "UInt32";
            case VarEnum.VT_R8: return "Float64";
            case VarEnum.VT_BSTR: return "String";
            default: return "Float32";
        }
    }

    /// <summary>Převod přijaté hodnoty na typ položky + skupin (mapa, škála).</summary>
    public static bool TryConvert(object raw, GatewayTag tag, out object result, out string error) {
        result = null; error = null;
        string text = Payload.ToText(raw);
        // 1) tabulkové mapování — přesná rovnost, jinak *
        if (tag.Map != null && tag.Map.Count > 0) {
            // The trimmed text is looked up exactly first, then under "*". Raw is replaced by the
            // mapped string, so later checks for bool, long or double go through text parsing.
            // With map "open=1;*=0", "OPEN" becomes "1": true for a Bool item, 1 before scaling
            // for a numeric one.
            if (tag.Map.TryGetValue(text.Trim(), out string mapped) || tag.Map.TryGetValue("*", out mapped)) { text = mapped; raw = mapped; }
        }
        // String items take the (possibly mapped) text as is, with no scaling.
        if (tag.Type == VarEnum.VT_BSTR) { result = text; return true; }
        if (tag.Type == VarEnum.VT_BOOL) {
            bool b;
            if (raw is bool rb) b = rb;
            else if (!TryParseBool(text, out b)) { error = "„" + Short(text) + "“ není logická hodnota."; return false; }
            result = b;
            return true;
        }
        // číselné typy: 2) převod na číslo 3) škála y = x × scale + offset
        double d;
        // Native bool, long and double values are used directly. Text that isn't a number still
        // gets a chance as a boolean word, so "on" becomes 1.
        if (raw is bool rawBool) d = rawBool ? 1 : 0;
        else if (raw is long rawLong) d = rawLong;
        else if (raw is double rawDouble) d = rawDouble;
        else if (!TryParseNumber(text, out d)) {
            if (TryParseBool(text, out bool bb)) d = bb ? 1 : 0;
            else { error = "„" + Short(text) + "“ není číslo."; return false; }
        }
        // Example: Scale 0.5, Offset -10, raw 69 gives 24.5. For Int16, Math.Round rounds the
        // midpoint to even, giving 24.
        d = d * tag.Scale + tag.Offset;
        try {
            // Clamping before the cast keeps integer results in range: for UInt16, -5 becomes 0
            // and 70000 becomes 65535. Float32 and any unlisted type take the default branch.
            switch (tag.Type) {
                case VarEnum.VT_I2: result = (short)Math.Round(Clamp(d, short.MinValue, short.MaxValue)); break;
                case VarEnum.VT_UI2: result = (ushort)Math.Round(Clamp(d, 0, ushort.MaxValue)); break;
                case VarEnum.VT_I4: result = (int)Math.Round(Clamp(d, int.MinValue, int.MaxValue)); break;
                case VarEnum.VT_UI4: result = (uint)Math.Round(Clamp(d, 0, uint.MaxValue)); break;
                case VarEnum.VT_R8: result = d; break;
                default: result = (float)d; break;
            }
        } catch (Exception ex) { error = ex.Message; return false; }
        return true;
    }

    /// <summary>Hodnota zařízení → text do odpovědi (s inverzní škálou a zaokrouhlením pro celá čísla).</summary>
    public static string ToDeviceText(object value, GatewayTag tag) {
        // For a Bool item, text that parses as neither true nor false leaves b false and yields
        // "false". Numeric text that cannot be parsed is returned unchanged.
        if (value == null) return "";
        if (tag.Type == VarEnum.VT_BOOL) {
            bool b;
            if (value is bool bb) b = bb; else TryParseBool(Payload.ToText(value), out b);
            return b ? "true" : "false";
        }
        if (tag.Type == VarEnum.VT_BSTR) return Payload.ToText(value);
        if (!TryParseNumber(Payload.ToText(value), out double d)) return Payload.ToText(value);
        // Undoes TryConvert's scale: with Scale 0.5 and Offset -10, a value of 24 gives (24 + 10)
        // / 0.5 = 68. With Scale 0 the value is left unscaled.
        if (tag.Scale != 0) d = (d - tag.Offset) / tag.Scale;   // inverze škály
        if (tag.Type == VarEnum.VT_I2 || tag.Type == VarEnum.VT_UI2 || tag.Type == VarEnum.VT_I4 || tag.Type == VarEnum.VT_UI4)
            return Math.Round(d).ToString(CultureInfo.InvariantCulture);
        // "R" gives round-trip text for Float32 and Float64 items.
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    static double Clamp(double v, double lo, double hi) { if (v < lo) return lo; if (v > hi) return hi; return v; }
    /// <summary>
    /// Short trims text to 40 characters plus an ellipsis for error messages.
    /// </summary>
    static string Short(string s) { return s.Length <= 40 ? s : s.Substring(0, 40) + "…"; }
}

/// <summary>Datová položka Gateway — zdroj (MQTT/HTTP) → cílová proměnná v ALVARIO Service.</summary>
public sealed class GatewayTag {
    public int Id;
    public int ConnectionId;
    public string ItemId, Name, Path, Topic;    // Path = JSONPath (HTTP), Topic = MQTT topic
    /// <summary>
    /// The defaults are a Float32 item with identity scale (Offset 0, Scale 1) and Auto format.
    /// </summary>
    public VarEnum Type = VarEnum.VT_R4;
    public double Offset = 0, Scale = 1;
    /// <summary>
    /// ApplyConfigJson rebuilds Map from MapText, so setting MapText alone leaves Map unchanged.
    /// TryConvert uses Map only when it is non-null and non-empty.
    /// </summary>
    public Dictionary<string, string> Map;
    public string MapText;
    public PayloadFormat Format = PayloadFormat.Auto;
    public bool Writable;
    public string WriteMethod, WriteUrl, WriteBody, WriteTopic;
    public int Qos;
    public bool Retain;
    public bool AutoCreated;

    /// <summary>
    /// Only values that differ from their defaults are written, and null is returned when none do.
    /// Type, Scale, Offset, Path and Topic are not part of this blob.
    /// </summary>
    public string ConfigJson() {
        var d = new Dictionary<string, object>();
        if (Format != PayloadFormat.Auto) d["format"] = Payload.FormatName(Format);
        if (!string.IsNullOrWhiteSpace(MapText)) d["map"] = MapText;
        if (!string.IsNullOrWhiteSpace(WriteMethod)) d["writeMethod"] = WriteMethod;
        if (!string.IsNullOrWhiteSpace(WriteUrl)) d["writeUrl"] = WriteUrl;
        if (!string.IsNullOrWhiteSpace(WriteBody)) d["writeBody"] = WriteBody;
        if (!string.IsNullOrWhiteSpace(WriteTopic)) d["writeTopic"] = WriteTopic;
        if (Qos != 0) d["qos"] = Qos;
        if (Retain) d["retain"] = true;
        if (AutoCreated) d["auto"] = true;
        return d.Count == 0 ? null : JsonSerializer.Serialize(d);
    }

    /// <summary>
    /// Every covered field is overwritten, so a key missing from the JSON resets its field: a
    /// missing "retain" gives false.
    /// </summary>
    public void ApplyConfigJson(string json) {
        var d = GatewayJson.Object(json);
        Format = Payload.ParseFormat(GatewayJson.Str(d, "format"));
        MapText = GatewayJson.Str(d, "map");
        Map = ValueConverter.ParseMap(MapText);
        WriteMethod = GatewayJson.Str(d, "writeMethod");
        WriteUrl = GatewayJson.Str(d, "writeUrl");
        WriteBody = GatewayJson.Str(d, "writeBody");
        WriteTopic = GatewayJson.Str(d, "writeTopic");
        // Qos is limited to 0..1, so 2 becomes 1 and -1 becomes 0.
        Qos = Math.Max(0, Math.Min(1, GatewayJson.Int(d, "qos", 0)));
        Retain = GatewayJson.Bool(d, "retain", false);
        AutoCreated = GatewayJson.Bool(d, "auto", false);
    }
}

/// <summary>Spojení Gateway — MQTT broker nebo HTTP/REST server, s datovými položkami.</summary>
public sealed class GatewayConnection {
    public int Id;
    public string Type;          // Mqtt / Http
    public string Name, Host;
    public int Port;
    public int PollIntervalMs = 1000;
    public int TimeoutMs = 5000;
    public Dictionary<string, object> Config = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    public List<GatewayTag> Tags = new List<GatewayTag>();

    public string S(string key, string def = "") { string v = GatewayJson.Str(Config, key); return string.IsNullOrEmpty(v) ? def : v; }
    public int I(string key, int def) { return GatewayJson.Int(Config, key, def); }
    public bool B(string key, bool def) { return GatewayJson.Bool(Config, key, def); }
    /// <summary>
    /// Format is read from Config on each access, defaulting to "auto".
    /// </summary>
    public PayloadFormat Format { get { return Payload.ParseFormat(S("format", "auto")); } }
    /// <summary>
    /// StatusKey gives text such as "broker:1883".
    /// </summary>
    public string StatusKey { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
}

/// <summary>Pomocné čtení konfigurace (JSON → plain objekty).</summary>
    public static class GatewayJson {
    /// <summary>
    /// Returns an empty dictionary for blank input, unparsable JSON or a root that is not an
    /// object. For a repeated property name, the later value wins.
    /// </summary>
    public static Dictionary<string, object> Object(string json) {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return d;
        try {
            using (JsonDocument doc = JsonDocument.Parse(json)) {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return d;
                foreach (var pr in doc.RootElement.EnumerateObject()) d[pr.Name] = ToPlain(pr.Value);
            }
        } catch { }
        return d;
    }

    /// <summary>
    /// Numbers that fit in Int64 become long, others such as 2.5 become double. Nested objects
    /// become case-insensitive dictionaries, arrays become lists, and null or undefined becomes
    /// null.
    /// </summary>
    public static object ToPlain(JsonElement e) {
        switch (e.ValueKind) {
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number: return e.TryGetInt64(out long l) ? (object)l : e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Object: {
                var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var pr in e.EnumerateObject()) d[pr.Name] = ToPlain(pr.Value);
                return d;
            }
            case JsonValueKind.Array: {
                var list = new List<object>();
                foreach (var it in e.EnumerateArray()) list.Add(ToPlain(it));
                return list;
            }
        }
        return null;
    }

    /// <summary>
    /// A missing key or null value gives null, and a non-string value is turned into text by
    /// Payload.ToText.
    /// </summary>
    public static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? (v as string ?? Payload.ToText(v)) : null; }
    public static int Int(Dictionary<string, object> d, string k, int def = 0) {
        object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
        // A double is truncated toward zero, so 2.9 gives 2; strings are parsed as invariant
        // integers, otherwise def is returned.
        if (v is long l) return (int)l; if (v is double db) return (int)db;
        return int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : def;
    }
    public static double Dbl(Dictionary<string, object> d, string k, double def = 0) {
        object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
        if (v is long l) return l; if (v is double db) return db;
        // String values go through TryParseNumber, so "2,5" gives 2.5 and "20 °C" gives 20.
        return ValueConverter.TryParseNumber(v.ToString(), out double x) ? x : def;
    }
    public static bool Bool(Dictionary<string, object> d, string k, bool def = false) {
        object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
        if (v is bool b) return b;
        // Non-bool values go through TryParseBool on their text, so "ano", "1" or a long 1 give
        // true, and unrecognised text returns def.
        return ValueConverter.TryParseBool(v.ToString(), out bool x) ? x : def;
    }
}
}
