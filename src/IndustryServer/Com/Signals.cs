/*
 * Models OPC tags and the naming scheme for the items derived from one signal. TagDefinition holds
 * a tag's value and metadata. UnitTag exposes another tag's Units as a fixed, read-only string
 * value. MirrorTag passes reads and writes of value, quality and timestamp through to its Source,
 * and forwards the rest of its metadata read-only. SignalSpec chooses which suffix groups a signal
 * gets, and Sig defines those suffixes along with their item names, sort order, data types and
 * decimal precision.
 */
using System.Runtime.InteropServices;

namespace IndustryServer.Com;

public class TagDefinition
{
    public string ItemId { get; set; }
    public virtual object Value { get; set; }
    public virtual string Units { get; set; }
    public virtual string BoolText { get; set; }
    public virtual VarEnum DataType { get; set; }
    public virtual short Quality { get; set; }
    public virtual DateTime Timestamp { get; set; }
    public virtual bool IsSimulated { get; set; }
    public virtual int PollInterval { get; set; }
    public bool ArchiveEnabled { get; set; }
    public virtual bool Unlicensed { get; set; }
    /// <summary>
    /// 3 combines the OPC DA readable (1) and writable (2) flags, whereas UnitTag reports 1.
    /// </summary>
    public virtual int AccessRights { get; set; } = 3;
}

public sealed class UnitTag : TagDefinition
{
    /// <summary>
    /// Must be assigned before Value is read. The null! only silences the compiler warning and
    /// gives no runtime guard.
    /// </summary>
    public TagDefinition Source { get; set; } = null!;
    /// <summary>
    /// Writes are ignored, and a null Units on the source reads as "".
    /// </summary>
    public override object Value { get => Source.Units ?? ""; set { } }
    /// <summary>
    /// Quality is fixed at 192 (0xC0, OPC good), whatever the source's quality is.
    /// </summary>
    public override short Quality { get => 192; set { } }
    public override VarEnum DataType { get => VarEnum.VT_BSTR; set { } }
    public override int AccessRights { get => 1; set { } }
    public override bool IsSimulated { get => true; set { } }
    public override bool Unlicensed { get => false; set { } }
    public override string Units { get => ""; set { } }
}

public sealed class MirrorTag : TagDefinition
{
    public TagDefinition Source { get; set; } = null!;
    /// <summary>
    /// Writes go straight to Source, so every reader of the source sees a value written through the
    /// mirror.
    /// </summary>
    public override object Value { get => Source.Value; set => Source.Value = value; }
    public override short Quality { get => Source.Quality; set => Source.Quality = value; }
    public override DateTime Timestamp { get => Source.Timestamp; set => Source.Timestamp = value; }
    /// <summary>
    /// Type and metadata read from Source, and writes to them are dropped.
    /// </summary>
    public override VarEnum DataType { get => Source.DataType; set { } }
    public override int AccessRights { get => Source.AccessRights; set { } }
    public override bool IsSimulated { get => Source.IsSimulated; set { } }
    public override int PollInterval { get => Source.PollInterval; set { } }
    public override bool Unlicensed { get => Source.Unlicensed; set { } }
    public override string Units { get => Source.Units; set { } }
    public override string BoolText { get => Source.BoolText; set { } }
}

public sealed class SignalSpec
{
    public string BaseId;
    public string Alias;
    public bool Raw, Calib, Mon, Warn, Alarm, Dly;
    /// <summary>
    /// Joins the ids, the six flags in field order and Decimals. For example, T1/temp with Raw and
    /// Warn set and Decimals 2 gives "T1|temp|100100|2".
    /// </summary>
    public string Key => BaseId + "|" + Alias + "|" + (Raw ? '1' : '0') + (Calib ? '1' : '0') + (Mon ? '1' : '0') + (Warn ? '1' : '0') + (Alarm ? '1' : '0') + (Dly ? '1' : '0') + "|" + Decimals;
    public int Decimals = 2;
}


public static class Sig
{
    public const string Val = "_val", Raw = "_raw", Scl = "_scl", Ofs = "_ofs", En = "_en", Con = "_con",
        H = "_H", L = "_L", HH = "_HH", LL = "_LL", WrnDly = "_wrnDly", AlmDly = "_almDly",
        WrnH = "_wrnH", WrnL = "_wrnL", AlmHH = "_almHH", AlmLL = "_almLL", Unit = "_unit";

    public static readonly string[] CalibGroup = [Scl, Ofs];
    public static readonly string[] MonGroup = [En, Con];
    public static readonly string[] WarnGroup = [H, L, WrnH, WrnL];
    public static readonly string[] AlarmGroup = [HH, LL, AlmHH, AlmLL];
    public static readonly string[] DelayGroup = [WrnDly, AlmDly];

    /// <summary>
    /// These suffixes carry the signal's own engineering units.
    /// </summary>
    public static bool HasBaseUnits(string s) => s == Raw || s == Ofs || s == H || s == L || s == HH || s == LL;
    public static string CleanUnit(object? v)
    {
        // null becomes "" using invariant formatting, and control characters are stripped after
        // trimming. The result is cut to 32 chars, so " °C\t" becomes "°C".
        string raw = (v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "");
        var sb = new System.Text.StringBuilder();
        foreach (char ch in raw.Trim())
            if (!char.IsControl(ch)) sb.Append(ch);
        raw = sb.ToString();
        return raw.Length <= 32 ? raw : raw[..32];
    }
    /// <summary>
    /// Always yields all 18 names (the alias, _val, _raw, _unit, then 14 group suffixes), whatever
    /// flags a SignalSpec has set.
    /// </summary>
    public static IEnumerable<string> AliasNames(string alias)
    {
        yield return alias; yield return alias + Val; yield return alias + Raw; yield return alias + Unit;
        foreach (string[] grp in new[] { CalibGroup, MonGroup, WarnGroup, AlarmGroup, DelayGroup })
            foreach (string s in grp) yield return alias + s;
    }
    public static int OrderOf(string s)
    {
        // _raw sorts 1 and _unit 2, each group takes a band of ten offset by index (e.g. _almLL
        // gives 40 + 3 = 43), and anything else, including _val, gets 99.
        if (s == Raw) return 1; if (s == Unit) return 2; int i;
        if ((i = Array.IndexOf(CalibGroup, s)) >= 0) return 10 + i;
        if ((i = Array.IndexOf(MonGroup, s)) >= 0) return 20 + i;
        if ((i = Array.IndexOf(WarnGroup, s)) >= 0) return 30 + i;
        if ((i = Array.IndexOf(AlarmGroup, s)) >= 0) return 40 + i;
        i = Array.IndexOf(DelayGroup, s); return i >= 0 ? 50 + i : 99;
    }
    /// <summary>
    /// Adjustable parameters, which excludes the warn and alarm state flags as well as _raw, _val
    /// and _unit.
    /// </summary>
    public static bool IsParam(string s) => s == Scl || s == Ofs || s == En || s == H || s == L || s == HH || s == LL || s == WrnDly || s == AlmDly;
    public static string? StateKind(string s) => (s == WrnH || s == WrnL) ? "warn" : (s == AlmHH || s == AlmLL) ? "alarm" : null;
    public static bool IsDelay(string s) => s == WrnDly || s == AlmDly;

    public static VarEnum TypeOf(string s, VarEnum baseType)
    {
        // _raw keeps a bool or string base type and otherwise becomes double, so the _raw of a
        // VT_I4 signal is VT_R8.
        if (s == Raw) return (baseType == VarEnum.VT_BOOL || baseType == VarEnum.VT_BSTR) ? baseType : VarEnum.VT_R8;
        if (s == En || s == Con || s == WrnH || s == WrnL || s == AlmHH || s == AlmLL) return VarEnum.VT_BOOL;
        if (IsDelay(s)) return VarEnum.VT_I4;
        // Every other suffix, including _val, is double regardless of the base type.
        return VarEnum.VT_R8;
    }
    /// <summary>
    /// Anything that is neither bool nor string counts as numeric, including VT_EMPTY.
    /// </summary>
    public static bool IsNumeric(VarEnum t) => t != VarEnum.VT_BOOL && t != VarEnum.VT_BSTR;

    // ── Výpočty presnosti (FIXED počty desetinných míst) ────────────────────
    public static int DecimalsOf(string suffix, int decimals)
    {
        if (IsDelay(suffix)) return 0;                 // ms celočíselně
        // Scale gets one extra digit, so decimals 2 gives 3 for _scl, and 15 becomes 16 and is
        // then clamped to 15.
        int d = suffix == Scl ? decimals + 1 : decimals; // _scl přesnost +1
        return d < 0 ? 0 : (d > 15 ? 15 : d);
    }
    public static double Round(double v, int decimals)
    {
        // NaN and infinities pass through unchanged.
        if (double.IsNaN(v) || double.IsInfinity(v)) return v;
        // The clamp keeps the digit count inside the 0 to 15 range that Math.Round accepts.
        // AwayFromZero makes 0.125 at 2 decimals become 0.13 rather than 0.12.
        return Math.Round(v, decimals < 0 ? 0 : (decimals > 15 ? 15 : decimals), MidpointRounding.AwayFromZero);
    }

    public const double MinScale = 0.5;
}
