/*
 * Models a signed license record and moves it between three forms: the object, a compact JSON
 * payload, and a text envelope that holds the base64 payload and base64 signature between marker
 * lines. To issue a license, ToJson is turned into UTF-8 bytes and BuildEnvelope wraps those bytes
 * with signature bytes supplied by the caller. To read one, VerifyAndParse calls ParseEnvelope,
 * checks the signature with VerifySignature over the exact decoded payload bytes, and only then
 * parses them with FromJson. HasFeature then answers feature checks against the parsed Features
 * list, using the core and alarm rules from LicenseFeatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DormeLor.Json;
using ECDsa = System.Security.Cryptography.ECDsa;
using ECParameters = System.Security.Cryptography.ECParameters;
using ECCurve = System.Security.Cryptography.ECCurve;
using ECPoint = System.Security.Cryptography.ECPoint;
using CryptographicException = System.Security.Cryptography.CryptographicException;
using HashAlgorithmName = System.Security.Cryptography.HashAlgorithmName;

namespace DormeLor.Config.Licensing
{
    /// <summary>
    /// Obsah licenčního souboru. Soubor má tvar
    ///   -----BEGIN INDUSTRY LICENSE-----  …base64 JSON…  -----SIGNATURE-----  …base64 podpis…  -----END INDUSTRY LICENSE-----
    /// Payload je JSON serializace tohoto objektu, podpis je ECDSA P-256 (SHA-256)
    /// nad přesnými UTF-8 bajty payloadu.
    /// </summary>
    public sealed class LicenseData
    {
        /// <summary>
        /// The three markers must appear in the order begin, signature, end. ParseEnvelope finds
        /// each one by its first ordinal occurrence, so any text before the begin marker or after
        /// the end marker is ignored.
        /// </summary>
        public const string BeginMarker = "-----BEGIN INDUSTRY LICENSE-----";
        public const string SigMarker = "-----SIGNATURE-----";
        public const string EndMarker = "-----END INDUSTRY LICENSE-----";

        /// <summary>
        /// FromJson copies the "type" string exactly as written in the payload and does not compare
        /// it against these values.
        /// </summary>
        public const string TypePerpetual = "perpetual";
        public const string TypeSubscription = "subscription";
        public const string TypeNfr = "nfr";
        public const string TypeEval = "eval";

        /// Aktuální verze formátu. Licence starší verze (&lt; 2) s funkcí ALARMS mají
        /// povoleny i SMS a EMAIL (viz <see cref="HasFeature"/>).
        public const int CurrentFormat = 2;

        /// <summary>
        /// These defaults apply only to objects built in code. FromJson sets every property itself:
        /// a missing "v" becomes 1, so the payload is treated as the older format, and a missing
        /// string key becomes "" rather than the default shown here.
        /// </summary>
        public int FormatVersion { get; set; } = CurrentFormat;
        public string LicenseId { get; set; } = "";
        public string Product { get; set; } = "INDUSTRY";
        public string Customer { get; set; } = "";
        public string Type { get; set; } = TypePerpetual;
        public string Machine { get; set; } = "";
        /// <summary>
        /// Feature codes are compared case-insensitively by Contains. ToJson and FromJson both
        /// upper-case them, so a list written and then read back is in upper case.
        /// </summary>
        public List<string> Features { get; set; } = new List<string>();
        /// <summary>Limit na počet tagů.</summary>
        public int TagLimit { get; set; }
        /// <summary>
        /// Only the date part is serialized, because D writes the yyyy-MM-dd form. FromJson sets
        /// DateTime.MinValue when "issued" is missing or cannot be parsed.
        /// </summary>
        public DateTime Issued { get; set; } = DateTime.UtcNow.Date;
        /// Null = bez data vypršení.
        public DateTime? Expires { get; set; }
        /// Konec období aktualizací.
        public DateTime? MaintenanceUntil { get; set; }
        public string Note { get; set; } = "";

        /// <summary>
        /// Platí funkce pro tuto licenci? Prázdný kód a core funkce
        /// (<see cref="LicenseFeatures.Core"/>) platí vždy, jinak musí být funkce
        /// v seznamu <see cref="Features"/>. Licence staršího formátu
        /// (<see cref="FormatVersion"/> &lt; 2) s funkcí ALARMS mají navíc SMS a EMAIL.
        /// </summary>
        public bool HasFeature(string code)
        {
            // A null or empty code counts as granted, so a caller that requires no feature always
            // passes.
            if (string.IsNullOrEmpty(code)) return true;
            if (LicenseFeatures.IsCore(code)) return true;
            // If the code is not core and not listed, the older-format rule applies. For example,
            // a license with v=1 and features ["ALARMS"] passes HasFeature("sms"), but the same
            // license with v=2 fails.
            if (Contains(code)) return true;
            // Starší formát: ALARMS zahrnuje SMS i EMAIL.
            if (FormatVersion < CurrentFormat && Contains(LicenseFeatures.Alarms)
                && (string.Equals(code, LicenseFeatures.Sms, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(code, LicenseFeatures.Email, StringComparison.OrdinalIgnoreCase)))
                return true;
            return false;
        }

        /// <summary>
        /// A linear scan using ordinal case-insensitive comparison, so "alarms" matches "ALARMS".
        /// </summary>
        private bool Contains(string code)
        {
            foreach (string f in Features)
                if (string.Equals(f, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>JSON serializace bez závislosti na anonymních typech / IEnumerable.</summary>
        public string ToJson()
        {
            // The JSON is built by hand with a fixed key order and fixed formatting, so the same
            // field values always produce the same text. This matters because the signature covers
            // the exact payload bytes.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            // Passing false here means the first property gets no leading comma; every later Prop
            // call prepends one.
            Prop(sb, "v", FormatVersion.ToString(CultureInfo.InvariantCulture), false);
            Prop(sb, "id", Q(LicenseId));
            Prop(sb, "product", Q(Product));
            Prop(sb, "customer", Q(Customer));
            Prop(sb, "type", Q(Type));
            Prop(sb, "machine", Q(Machine));
            List<string> features = new List<string>();
            // Features are written in upper case, each escaped by Q, into a JSON array; an empty
            // list gives [].
            foreach (string f in Features) features.Add(Q(f.ToUpperInvariant()));
            Prop(sb, "features", "[" + string.Join(",", features) + "]");
            Prop(sb, "tags", TagLimit.ToString(CultureInfo.InvariantCulture));
            Prop(sb, "issued", Q(D(Issued)));
            // A missing date is written as the JSON literal null. Str turns null back into "", and
            // Date then returns null for it.
            Prop(sb, "expires", Expires.HasValue ? Q(D(Expires.Value)) : "null");
            Prop(sb, "maintenance", MaintenanceUntil.HasValue ? Q(D(MaintenanceUntil.Value)) : "null");
            Prop(sb, "note", Q(Note));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Rozebere JSON payload licence. Chybí-li datum vydání, použije se <see cref="DateTime.MinValue"/>.
        /// </summary>
        public static LicenseData FromJson(string json)
        {
            // A null result from the deserializer is reported as a FormatException. Keys are read
            // from the resulting dictionary by name, so the order of properties in the payload
            // does not matter.
            Dictionary<string, object> d = SimpleJson.DeserializeObject<Dictionary<string, object>>(json);
            if (d == null) throw new FormatException("Licence: neplatný JSON payload.");
            // Missing or null keys fall back as follows: "v" to 1, "tags" to 0, strings to "", and
            // "expires" and "maintenance" to null. A non-numeric value falls back the same way,
            // and a date not in yyyy-MM-dd form becomes null.
            LicenseData ld = new LicenseData
            {
                FormatVersion = Int(d, "v", 1),
                LicenseId = Str(d, "id"),
                Product = Str(d, "product"),
                Customer = Str(d, "customer"),
                Type = Str(d, "type"),
                Machine = Str(d, "machine"),
                TagLimit = Int(d, "tags", 0),
                Issued = Date(d, "issued") ?? DateTime.MinValue,
                Expires = Date(d, "expires"),
                MaintenanceUntil = Date(d, "maintenance"),
                Note = Str(d, "note"),
                Features = new List<string>()
            };
            object oFeatures;
            if (d.TryGetValue("features", out oFeatures))
            {
                // Any enumerable except a string is accepted as the feature list; a string is
                // excluded because it would enumerate as single characters. Null entries are
                // skipped, and the others are trimmed and upper-cased.
                IEnumerable list = oFeatures as IEnumerable;
                if (list != null && !(oFeatures is string))
                    foreach (object o in list)
                        if (o != null) ld.Features.Add(o.ToString().Trim().ToUpperInvariant());
            }
            return ld;
        }

        /// <summary>Sestaví licenční soubor z payloadu a podpisu (obojí v base64).</summary>
        public static string BuildEnvelope(byte[] payload, byte[] signature)
        {
            // Each base64 block is split into 64-character lines by Wrap. AppendLine ends each
            // section with Environment.NewLine, so the envelope ends with a newline after the end
            // marker.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(BeginMarker);
            sb.AppendLine(Wrap(Convert.ToBase64String(payload)));
            sb.AppendLine(SigMarker);
            sb.AppendLine(Wrap(Convert.ToBase64String(signature)));
            sb.AppendLine(EndMarker);
            return sb.ToString();
        }

        /// <summary>Rozebere obálku licence na payload a podpis (bez ověření podpisu).</summary>
        public static void ParseEnvelope(string text, out byte[] payload, out byte[] signature)
        {
            // Null, empty or whitespace-only text is rejected before any marker search.
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("Licence je prázdná.");
            int a = text.IndexOf(BeginMarker, StringComparison.Ordinal);
            int s = text.IndexOf(SigMarker, StringComparison.Ordinal);
            int e = text.IndexOf(EndMarker, StringComparison.Ordinal);
            // The check requires the positions begin ≤ signature ≤ end; a missing marker returns
            // -1 and fails it.
            if (a < 0 || s < a || e < s) throw new FormatException("Soubor není licence INDUSTRY (chybí hlavička/podpis).");
            // All whitespace between the markers is removed, so line wrapping with CRLF or LF, and
            // any indentation, is accepted. Convert.FromBase64String throws a FormatException on
            // invalid base64.
            string p64 = Strip(text.Substring(a + BeginMarker.Length, s - (a + BeginMarker.Length)));
            string s64 = Strip(text.Substring(s + SigMarker.Length, e - (s + SigMarker.Length)));
            payload = Convert.FromBase64String(p64);
            signature = Convert.FromBase64String(s64);
        }

        /// <summary>Ověří podpis proti zadanému veřejnému klíči a rozebere payload.</summary>
        public static LicenseData VerifyAndParse(string text, string publicKeyBase64)
        {
            byte[] payload, sig;
            ParseEnvelope(text, out payload, out sig);
            // The signature is checked over the raw payload bytes before they are decoded as
            // UTF-8, so FromJson runs only on payloads whose signature matches the given key.
            if (!VerifySignature(payload, sig, publicKeyBase64))
                throw new CryptographicException("Neplatný podpis licence – soubor byl změněn nebo nepochází od výrobce.");
            return FromJson(Encoding.UTF8.GetString(payload));
        }

        public static bool VerifySignature(byte[] data, byte[] signature, string publicKeyBase64)
        {
            // The key is 64 raw bytes: the 32-byte X coordinate followed by the 32-byte Y
            // coordinate of a P-256 point, with no 0x04 prefix and no DER wrapper.
            byte[] xy = Convert.FromBase64String(publicKeyBase64);
            if (xy.Length != 64) throw new ArgumentException("Veřejný klíč musí mít 64 B (X||Y).");
            byte[] x = new byte[32], y = new byte[32];
            System.Buffer.BlockCopy(xy, 0, x, 0, 32);
            System.Buffer.BlockCopy(xy, 32, y, 0, 32);
            ECParameters pub = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            // ECParameters is built with Q only and no private D, so the key can only verify.
            // ECDsa.VerifyData hashes the data with SHA-256 and, in this overload, expects the
            // 64-byte r||s signature form.
            using (ECDsa ec = ECDsa.Create(pub))
                return ec.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Example: a 100-character string becomes 64 characters, CRLF, then 36 characters, with no
        /// trailing break. An empty string stays empty.
        /// </summary>
        private static string Wrap(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += 64)
            {
                if (i > 0) sb.Append("\r\n");
                sb.Append(s.Substring(i, Math.Min(64, s.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes every character for which char.IsWhiteSpace is true, including line breaks, so
        /// only the base64 text remains.
        /// </summary>
        private static string Strip(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// The key n is written without escaping, and v must already be valid JSON text, such as a
        /// number, null, an array or a string from Q.
        /// </summary>
        private static void Prop(StringBuilder sb, string n, string v, bool comma = true)
        {
            if (comma) sb.Append(',');
            sb.Append('"').Append(n).Append("\":").Append(v);
        }

        private static string D(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private static string Q(string s)
        {
            if (s == null) return "null";
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e) b.AppendFormat("\\u{0:x4}", (int)c);
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Returns "" for a missing key or a null value; any other value is converted with
        /// ToString.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || o == null) return "";
            return o.ToString();
        }
        /// <summary>
        /// Convert.ToInt32 accepts numeric values or numeric strings such as "2". Any exception,
        /// including overflow or non-numeric text, returns def.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string k, int def)
        {
            object o;
            if (!d.TryGetValue(k, out o) || o == null) return def;
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); } catch { return def; }
        }
        /// <summary>
        /// Only the exact yyyy-MM-dd form parses; anything else returns null. The combined styles
        /// produce midnight with DateTimeKind.Utc for the given calendar day.
        /// </summary>
        private static DateTime? Date(Dictionary<string, object> d, string k)
        {
            string s = Str(d, k);
            if (string.IsNullOrEmpty(s)) return null;
            DateTime dt;
            // AssumeUniversal: datum = kalendářní den, časová zóna není podstatná.
            // (Jen DateTimeStyles.AdjustToUniversal by místní čas převedla na UTC
            // a v jiném pásmu se vrátilo o den dřív.)
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt)) return null;
            return dt;
        }
    }
}
