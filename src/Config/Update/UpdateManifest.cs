/*
 * Holds a signed update manifest and converts it to and from JSON. ToJson writes a canonical text
 * with fixed key order, no whitespace and ASCII-only escaping, so the same fields always produce
 * the same bytes for the signature. FromJson parses with SimpleJson into a dictionary and reads
 * every field as an invariant-culture string. It requires the kind marker, a parseable version, a
 * file name and a 64-character hash, and throws FormatException otherwise. ParseVersion reduces
 * any version to three parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DormeLor.Json;

namespace DormeLor.Config.Update;

/// <summary>
/// Podepsaný manifest aktualizačního kanálu (<c>manifest.json</c> + <c>manifest.json.sig</c>).
/// Serializace je hand-rolled ve stabilním pořadí klíčů — kanonická podoba musí BIT PO BITU
/// odpovídat podepsanému textu.
/// </summary>
public sealed class UpdateManifest
{
    public const string Kind = "industry-update";
    public const string ManifestFile = "manifest.json";
    public const string SignatureFile = "manifest.json.sig";

    public string Product { get; set; } = "INDUSTRY";
    public string Channel { get; set; } = "stable";
    public string Version { get; set; } = "";
    /// <summary>
    /// The default is today's UTC date with no time part. ToJson writes only the date.
    /// </summary>
    public DateTime Released { get; set; } = DateTime.UtcNow.Date;
    public string MinVersion { get; set; } = "";
    public bool Critical { get; set; }
    public string File { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Args { get; set; } = "";
    public string NotesCs { get; set; } = "";
    public string NotesEn { get; set; } = "";
    public string DownloadPage { get; set; } = "";

    /// <summary>Verze manifestu; null při neplatné/chybějící hodnotě.</summary>
    public Version ParsedVersion => ParseVersion(Version);

    /// <summary>Tolerantní parsování verze (1.1, 1.1.3 i 1.1.3.56 → Major.Minor.Build).</summary>
    public static Version ParseVersion(string v)
    {
        // System.Version.TryParse needs at least major.minor, so a bare "1" gives null.
        if (string.IsNullOrWhiteSpace(v) || !System.Version.TryParse(v.Trim(), out var parsed)) return null;
        return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
    }

    /// <summary>Kanonický text do podpisu — neměnný interop kontrakt.</summary>
    public string ToJson()
    {
        var sb = new StringBuilder("{");
        // Kind comes first and is the only property written without a leading comma.
        Prop(sb, "kind", Q(Kind), false);
        Prop(sb, "product", Q(Product));
        Prop(sb, "channel", Q(Channel));
        Prop(sb, "version", Q(Version));
        Prop(sb, "released", Q(Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        Prop(sb, "minVersion", Q(MinVersion));
        // Critical and size are written unquoted, as a JSON boolean and number.
        Prop(sb, "critical", Critical ? "true" : "false");
        Prop(sb, "file", Q(File));
        Prop(sb, "size", Size.ToString(CultureInfo.InvariantCulture));
        Prop(sb, "sha256", Q(Sha256));
        Prop(sb, "args", Q(Args));
        Prop(sb, "notesCs", Q(NotesCs));
        Prop(sb, "notesEn", Q(NotesEn));
        Prop(sb, "downloadPage", Q(DownloadPage));
        return sb.Append('}').ToString();
    }

    public static UpdateManifest FromJson(string json)
    {
        var d = SimpleJson.DeserializeObject<Dictionary<string, object>>(json)
            ?? throw new FormatException("Manifest: neplatný JSON.");
        // Str returns "" for a missing key, so a manifest without kind fails this check.
        if (Str(d, "kind") != Kind) throw new FormatException("Manifest: neočekávaný druh dokumentu.");
        // The critical comparison ignores case, so it accepts both "true" and "True", the form
        // Convert.ToString gives for a boolean. The hash is lowercased before the length check.
        var m = new UpdateManifest
        {
            Product = Str(d, "product"),
            Channel = Str(d, "channel"),
            Version = Str(d, "version"),
            MinVersion = Str(d, "minVersion"),
            Critical = string.Equals(Str(d, "critical"), "true", StringComparison.OrdinalIgnoreCase),
            File = Str(d, "file"),
            Sha256 = Str(d, "sha256").ToLowerInvariant(),
            Args = Str(d, "args"),
            NotesCs = Str(d, "notesCs"),
            NotesEn = Str(d, "notesEn"),
            DownloadPage = Str(d, "downloadPage"),
        };
        // Size and released keep their defaults (0 and today's UTC date) when absent or
        // unparseable instead of failing.
        if (long.TryParse(Str(d, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)) m.Size = size;
        if (DateTime.TryParseExact(Str(d, "released"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rel)) m.Released = rel;
        // Validation runs after all fields are assigned, so every field is read before any check
        // that can throw.
        if (m.ParsedVersion == null) throw new FormatException("Manifest: neplatná verze.");
        // 64 is the length of a hex SHA-256 digest. Only the length is checked here, not the
        // characters.
        if (string.IsNullOrEmpty(m.File) || m.Sha256.Length != 64) throw new FormatException("Manifest: chybí balíček nebo SHA-256.");
        return m;
    }

    // ---- interní: hand-rolled, invariant culture, pouze ASCII escapy ----
    static void Prop(StringBuilder sb, string name, string raw, bool comma = true)
    {
        // The comma flag lets only the first property skip its separator.
        if (comma) sb.Append(',');
        sb.Append('"').Append(name).Append("\":").Append(raw);
    }

    static string Q(string s)
    {
        // A null property is written as an unquoted JSON null, while the defaults of "" give an
        // empty quoted string.
        if (s == null) return "null";
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20 || ch > 0x7e) sb.AppendFormat("\\u{0:x4}", (int)ch);
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Missing keys and null values both give "". Other values go through invariant culture, so a
    /// parsed number 1024 becomes "1024".
    /// </summary>
    static string Str(Dictionary<string, object> d, string k)
        => d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
}
