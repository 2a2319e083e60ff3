/*
 * Turns a message body from another application into one in-memory shape (a JSON tree, an XML
 * document without namespaces, a key/value map, CSV rows or plain text lines), then reads single
 * values from it by a path or lists every value together with a path that reads it back. Parse is
 * the only way to build an instance, and it fills only the field that matches Format. TryGet and
 * Flatten both switch on Format to reach that field, so the paths Flatten produces are written in
 * the same dialect that TryGet accepts. ToText and SuggestDataType turn a found value into
 * invariant text and a guessed data type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace DormeLor.Drivers.Gateway
{
	/// <summary>
	/// Zpráva od 3rd‑party aplikace (JSON / XML / prostý text / formulář / CSV) s cestami
	/// k jednotlivým hodnotám. Na jedné adrese může každou z těch podob
	/// poslat libovolná aplikace – nesmí se podle toho odmítat. Cesta je pak ukázána
	/// v průvodci, takže se nepíše ručně.
	/// </summary>
	public sealed class Payload
	{
		/// <summary>
		/// Parse compares this limit with the string's character count, and LoadXml also uses it as
		/// the maximum number of characters the XML reader accepts; the value is 4,194,304.
		/// </summary>
		public const int MaxBytes = 4 * 1024 * 1024;

		public PayloadFormat Format { get; private set; }
		public string Raw { get; private set; }

		/// <summary>
		/// Filled only when Format is Json; object keys are compared ordinally, and a number is
		/// stored as long when it fits in Int64, otherwise as double.
		/// </summary>
		private object _json;   // Dictionary<string, object> / List<object> / string / long / double / bool / null
		private XmlDocument _xml;
		private Dictionary<string, string> _kv;
		/// <summary>
		/// Stays null when the first CSV row contains a number, and TryCsv then addresses columns
		/// by position only.
		/// </summary>
		private string[] _csvHeader;
		private List<string[]> _csvRows;
		/// <summary>
		/// Used only for the Text format; it holds non-blank lines, so "line:N" paths count only
		/// lines that have content.
		/// </summary>
		private string[] _lines;

		/// <summary>
		/// Instances come only from Parse.
		/// </summary>
		private Payload() { }

		/// <summary>Rozloží textový název formátu na výčet ("json" → Json).</summary>
		public static PayloadFormat ParseFormat(string s)
		{
			// Null, unknown names and "auto" all give Auto, which makes Parse detect the format
			// itself.
			switch ((s ?? "").Trim().ToLowerInvariant())
			{
				case "json": return PayloadFormat.Json;
				case "xml": return PayloadFormat.Xml;
				case "text": case "txt": case "regex": return PayloadFormat.Text;
				case "form": case "query": case "kv": case "keyvalue": return PayloadFormat.KeyValue;
				case "csv": return PayloadFormat.Csv;
				default: return PayloadFormat.Auto;
			}
		}

		/// <summary>
		/// Gives the canonical name for each format (KeyValue becomes "kv"); Parse uses it in its
		/// error text.
		/// </summary>
		public static string FormatName(PayloadFormat f)
		{
			switch (f)
			{
				case PayloadFormat.Json: return "json";
				case PayloadFormat.Xml: return "xml";
				case PayloadFormat.Text: return "text";
				case PayloadFormat.KeyValue: return "kv";
				case PayloadFormat.Csv: return "csv";
				default: return "auto";
			}
		}

		/// <summary>
		/// Rozpoznání podle Content‑Type a začátku zprávy. Když Content‑Type
		/// formát neurčí, rozhoduje obsah zprávy.
		/// </summary>
		public static PayloadFormat Detect(string body, string contentType)
		{
			// These are substring checks in a fixed order, so "application/problem+json" counts as
			// JSON, and a type that mentions both json and xml is treated as JSON.
			string ct = (contentType ?? "").ToLowerInvariant();
			if (ct.Contains("json")) return PayloadFormat.Json;
			if (ct.Contains("xml")) return PayloadFormat.Xml;
			if (ct.Contains("x-www-form-urlencoded")) return PayloadFormat.KeyValue;
			if (ct.Contains("csv")) return PayloadFormat.Csv;

			// After the BOM and leading whitespace are removed, the first character decides JSON
			// or XML; key/value is tested before CSV, so "a=1;b=2" is read as a form and not as a
			// two-column table.
			string t = (body ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
			if (t.StartsWith("{") || t.StartsWith("[")) return PayloadFormat.Json;
			if (t.StartsWith("<")) return PayloadFormat.Xml;
			if (LooksLikeKeyValue(t)) return PayloadFormat.KeyValue;
			if (LooksLikeCsv(t)) return PayloadFormat.Csv;
			return PayloadFormat.Text;
		}

		/// <summary>
		/// Every non-blank line must look like "name = value" or "name: value", with a name of up
		/// to 64 word characters, dots, dashes, brackets, slashes or spaces; "temp: 21.5\nhum=40"
		/// qualifies.
		/// </summary>
		private static bool LooksLikeKeyValue(string t)
		{
			if (t.Length == 0) return false;
			string[] lines = SplitLines(t);
			// „a=1&b=2" na jednom řádku je typická příloha z formuláře i z konfigurace.
			if (lines.Length == 1 && t.Contains("=") && !t.Contains(" ")) return true;
			int kv = lines.Count(l => Regex.IsMatch(l, @"^\s*[\w.\-\[\]/ ]{1,64}\s*[=:]\s*\S"));
			return kv > 0 && kv == lines.Length;
		}

		/// <summary>
		/// Needs at least two non-blank lines, and the first five must split into the same number
		/// of columns, more than one, using the separator found in the first line.
		/// </summary>
		private static bool LooksLikeCsv(string t)
		{
			string[] lines = SplitLines(t);
			if (lines.Length < 2) return false;
			char sep = DetectSeparator(lines[0]);
			int cols = lines[0].Split(sep).Length;
			return cols > 1 && lines.Take(5).All(l => l.Split(sep).Length == cols);
		}

		/// <summary>
		/// On an oversized body or a parser exception it returns null with a readable error; on
		/// success error stays null.
		/// </summary>
		public static Payload Parse(string body, PayloadFormat format, string contentType, out string error)
		{
			error = null;
			body = body ?? "";
			if (body.Length > MaxBytes)
			{
				error = "Zpráva je větší než " + (MaxBytes / 1024 / 1024) + " MB.";
				return null;
			}
			// The BOM is removed after the size check, so detection and every parser see the text
			// starting at its real content.
			body = body.TrimStart('\uFEFF');
			if (format == PayloadFormat.Auto) format = Detect(body, contentType);
			var p = new Payload { Format = format, Raw = body };
			try
			{
				switch (format)
				{
					case PayloadFormat.Json:
						// Trailing commas and comments are allowed and nesting is limited to 64
						// levels; the document is disposed right after FromJson copies it into
						// plain objects.
						using (JsonDocument doc = JsonDocument.Parse(body, new JsonDocumentOptions
						{
							AllowTrailingCommas = true,
							CommentHandling = JsonCommentHandling.Skip,
							MaxDepth = 64
						}))
						{
							p._json = FromJson(doc.RootElement);
						}
						break;
					case PayloadFormat.Xml:
						p._xml = LoadXml(body);
						break;
					case PayloadFormat.KeyValue:
						p._kv = ParseKeyValue(body);
						break;
					case PayloadFormat.Csv:
						ParseCsv(body, p);
						break;
					default:
						p._lines = SplitLines(body);
						break;
				}
			}
			catch (Exception ex)
			{
				error = "Neplatný " + FormatName(format).ToUpperInvariant() + ": " + ex.Message;
				return null;
			}
			return p;
		}

		/// <summary>
		/// Recursive copy of the JSON tree: a repeated property name keeps its last value because
		/// of the indexer assignment, 42 becomes long 42, 4.5 or 1e30 become double, and JSON null
		/// becomes null.
		/// </summary>
		private static object FromJson(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var d = new Dictionary<string, object>(StringComparer.Ordinal);
					foreach (JsonProperty prop in e.EnumerateObject()) d[prop.Name] = FromJson(prop.Value);
					return d;
				case JsonValueKind.Array:
					var l = new List<object>();
					foreach (JsonElement it in e.EnumerateArray()) l.Add(FromJson(it));
					return l;
				case JsonValueKind.String: return e.GetString();
				case JsonValueKind.Number:
					long i;
					if (e.TryGetInt64(out i)) return i;
					return e.GetDouble();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
				default: return null;
			}
		}

		#region JSON – cestička

		/// <summary>
		/// Velmi malý podmnožinový jazyk cest: <c>price</c>, <c>server.ip</c>,
		/// <c>items[0].id</c>, <c>items[-1]</c>, <c>items[@name="x"]</c>.
		/// Dot‑path v praxi stačí; plný JSONPath nepotřebujeme.
		/// </summary>
		private static List<Seg> ParseJsonPath(string path)
		{
			// For "$.items[@name=\"x\"].id", the leading "$" is dropped, "items" becomes a key,
			// the bracket becomes a filter on name equal to x, and ".id" becomes another key.
			var segs = new List<Seg>();
			string s = (path ?? "").Trim();
			if (s.StartsWith("$")) s = s.Substring(1);
			int i = 0;
			while (i < s.Length)
			{
				char c = s[i];
				// Dots only separate segments, so consecutive dots are skipped and "a..b" reads
				// the same as "a.b".
				if (c == '.') { i++; continue; }
				if (c == '[')
				{
					int close = FindClosingBracket(s, i);
					if (close < 0) throw new FormatException("Chybí ] v cestě „" + path + "“");
					string inner = s.Substring(i + 1, close - i - 1).Trim();
					i = close + 1;
					// A quoted key such as ["a.b"] lets a property name contain dots or brackets.
					if (inner.Length >= 2 && (inner[0] == '"' || inner[0] == '\'')
						&& inner[inner.Length - 1] == inner[0])
					{
						segs.Add(new KeySeg { Key = inner.Substring(1, inner.Length - 2) });
					}
					else if (int.TryParse(inner, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
					{
						// A negative index is kept as it is and counted from the end when the path
						// is walked.
						segs.Add(new IndexSeg { Index = idx });
					}
					else
					{
						// Handles [@name="x"], [name=x] and [name==x]: "@", "?" and "(" are
						// trimmed from the key, and a second "=", a closing ")" and surrounding
						// quotes are trimmed from the value.
						int eq = inner.IndexOf('=');
						if (eq > 0)
						{
							string k = inner.Substring(0, eq).Trim().TrimStart('@', '?', '(').Trim();
							string v = inner.Substring(eq + 1).Trim().TrimStart('=').Trim().TrimEnd(')').Trim();
							if (v.Length >= 2 && (v[0] == '"' || v[0] == '\'') && v[v.Length - 1] == v[0])
								v = v.Substring(1, v.Length - 2);
							segs.Add(new FilterSeg { Key = k, Value = v });
						}
						else
						{
							// A bare bracket such as [price] is the same key as .price.
							segs.Add(new KeySeg { Key = inner });
						}
					}
				}
				else
				{
					// A bare name runs up to the next dot or opening bracket.
					int start = i;
					while (i < s.Length && s[i] != '.' && s[i] != '[') i++;
					segs.Add(new KeySeg { Key = s.Substring(start, i - start) });
				}
			}
			return segs;
		}

		/// <summary>
		/// A "]" inside a single- or double-quoted span is skipped, so ["a]b"] closes at the right
		/// bracket; the method returns -1 when there is no closing bracket.
		/// </summary>
		private static int FindClosingBracket(string s, int open)
		{
			char inStr = '\0';
			for (int i = open + 1; i < s.Length; i++)
			{
				char c = s[i];
				if (inStr != '\0') { if (c == inStr) inStr = '\0'; continue; }
				if (c == '"' || c == '\'') { inStr = c; continue; }
				if (c == ']') return i;
			}
			return -1;
		}

		/// <summary>
		/// Walks the segments from the root; a wrong node type, a missing key, an index out of
		/// range or a filter without a match returns false. An empty path has no segments and
		/// yields the root itself.
		/// </summary>
		private static bool TryJsonPath(object root, string path, out object value)
		{
			value = null;
			object node = root;
			foreach (Seg seg in ParseJsonPath(path))
			{
				if (seg is KeySeg ks)
				{
					var obj = node as Dictionary<string, object>;
					if (obj == null) return false;
					object next;
					// An exact ordinal match is tried first; the fallback takes the first key, in
					// dictionary order, that equals the wanted one ignoring case.
					if (!obj.TryGetValue(ks.Key, out next))
					{
						// dobrá vůle: některé systémy posílají klíče s jinou velikostí písma
						string k2 = obj.Keys.FirstOrDefault(k => string.Equals(k, ks.Key, StringComparison.OrdinalIgnoreCase));
						if (k2 == null) return false;
						next = obj[k2];
					}
					node = next;
				}
				else if (seg is IndexSeg ix)
				{
					var arr = node as List<object>;
					if (arr == null) return false;
					// With 3 items, index -1 becomes 2, and -4 becomes -1, which is rejected.
					int idx = ix.Index < 0 ? arr.Count + ix.Index : ix.Index;
					if (idx < 0 || idx >= arr.Count) return false;
					node = arr[idx];
				}
				else if (seg is FilterSeg f)
				{
					var arr = node as List<object>;
					if (arr == null) return false;
					// Compares the ToText form of the property ignoring case, so a number 5
					// matches "5" and true matches "TRUE"; the first matching element wins.
					object hit = null;
					foreach (object it in arr)
					{
						var o = it as Dictionary<string, object>;
						object v;
						if (o != null && o.TryGetValue(f.Key, out v) && string.Equals(ToText(v), f.Value, StringComparison.OrdinalIgnoreCase))
						{
							hit = it; break;
						}
					}
					if (hit == null) return false;
					node = hit;
				}
			}
			// The result may still be an object or an array; TryGet rejects those.
			value = node;
			return true;
		}

		/// <summary>
		/// Depth-first walk that emits only leaves, so empty objects and arrays produce nothing,
		/// and a scalar root is listed as "$". Identifier-like keys are joined with dots and others
		/// are bracketed and quoted, so {"a":{"b c":[1,2]}} gives a["b c"][0] and a["b c"][1].
		/// </summary>
		private static void FlattenJson(object node, string prefix, List<KeyValuePair<string, object>> output)
		{
			// The cap is checked on entry, so once 2000 pairs exist every further recursive call
			// returns without adding.
			if (output.Count >= MaxFlatten) return;
			var obj = node as Dictionary<string, object>;
			if (obj != null)
			{
				foreach (KeyValuePair<string, object> kv in obj)
				{
					bool simple = Regex.IsMatch(kv.Key, @"^[A-Za-z_][\w\-]*$");
					string p = simple
						? (prefix.Length == 0 ? kv.Key : prefix + "." + kv.Key)
						: (prefix + "[\"" + kv.Key.Replace("\"", "") + "\"]");
					FlattenJson(kv.Value, p, output);
				}
				return;
			}
			var arr = node as List<object>;
			if (arr != null)
			{
				for (int i = 0; i < arr.Count && output.Count < MaxFlatten; i++)
					FlattenJson(arr[i], prefix + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", output);
				return;
			}
			output.Add(new KeyValuePair<string, object>(prefix.Length == 0 ? "$" : prefix, node));
		}

		#endregion

		#region XML

		/// <summary>
		/// Comments and processing instructions are dropped while reading, the resolver is null on
		/// both the reader and the document, and the result is rebuilt without namespaces.
		/// </summary>
		private static XmlDocument LoadXml(string body)
		{
			var settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit, // ochrana proti XXE / billion‑laughs
				XmlResolver = null,
				MaxCharactersInDocument = MaxBytes,
				IgnoreComments = true,
				IgnoreProcessingInstructions = true
			};
			var doc = new XmlDocument { XmlResolver = null };
			using (var sr = new System.IO.StringReader(body))
			using (XmlReader xr = XmlReader.Create(sr, settings))
			{
				doc.Load(xr);
			}
			return StripNamespaces(doc);
		}

		/// <summary>
		/// Namespace z cest udělá noční můru (prefixy v každé adrese), proto je
		/// odstraníme.
		/// </summary>
		private static XmlDocument StripNamespaces(XmlDocument src)
		{
			// Only the root element is copied into the new document, so the XML declaration and
			// anything outside the root are not carried over.
			var dst = new XmlDocument { XmlResolver = null };
			if (src.DocumentElement != null)
				dst.AppendChild(CopyNoNs(dst, src.DocumentElement));
			return dst;
		}

		/// <summary>
		/// Recreates each element by its local name without a namespace and leaves out xmlns
		/// declarations; prefixed attributes keep only their local name, so "a:id" and "b:id"
		/// overwrite each other. Text and CDATA become plain text nodes, and any other child nodes
		/// are not copied.
		/// </summary>
		private static XmlNode CopyNoNs(XmlDocument dst, XmlElement e)
		{
			XmlElement n = dst.CreateElement(e.LocalName);
			foreach (XmlAttribute a in e.Attributes)
			{
				if (a.Prefix == "xmlns" || a.LocalName == "xmlns") continue;
				n.SetAttribute(a.LocalName, a.Value);
			}
			foreach (XmlNode child in e.ChildNodes)
			{
				if (child is XmlElement ce) n.AppendChild(CopyNoNs(dst, ce));
				else if (child is XmlText || child is XmlCDataSection) n.AppendChild(dst.CreateTextNode(child.Value));
			}
			return n;
		}

		/// <summary>
		/// The path is XPath: a path starting with "/" or "." is evaluated from the document,
		/// anything else from the root element, so under &lt;data&gt; the path "device/temp" works
		/// without naming the root. An attribute gives its value and an element gives the joined
		/// text of all its descendants.
		/// </summary>
		private bool TryXml(string path, out object value)
		{
			value = null;
			if (_xml == null || _xml.DocumentElement == null) return false;
			string p = (path ?? "").Trim();
			if (p.Length == 0) return false;
			XmlNode node = p.StartsWith("/") || p.StartsWith(".")
				? _xml.SelectSingleNode(p)
				: _xml.DocumentElement.SelectSingleNode(p);
			if (node == null) return false;
			value = node is XmlAttribute ? node.Value : node.InnerText;
			return true;
		}

		private void FlattenXml(XmlElement e, string prefix, List<KeyValuePair<string, object>> output)
		{
			if (output.Count >= MaxFlatten) return;
			string path = prefix + "/" + e.LocalName;
			foreach (XmlAttribute a in e.Attributes)
				output.Add(new KeyValuePair<string, object>(path + "/@" + a.LocalName, a.Value));
			List<XmlElement> children = e.ChildNodes.OfType<XmlElement>().ToList();
			if (children.Count == 0)
			{
				if (e.Attributes.Count == 0 || !string.IsNullOrWhiteSpace(e.InnerText))
					output.Add(new KeyValuePair<string, object>(path, e.InnerText));
				return;
			}
			FlattenXmlChildren(children, path, output);
		}

		/// <summary>
		/// Siblings that share a name get 1-based XPath positions, so two &lt;item&gt; elements
		/// under /root become /root/item[1] and /root/item[2], while a name that appears once gets
		/// no index.
		/// </summary>
		private void FlattenXmlChildren(List<XmlElement> children, string path, List<KeyValuePair<string, object>> output)
		{
			var counts = children.GroupBy(c => c.LocalName).ToDictionary(g => g.Key, g => g.Count());
			var idx = new Dictionary<string, int>();
			foreach (XmlElement c in children)
			{
				if (counts[c.LocalName] > 1)
				{
					idx.TryGetValue(c.LocalName, out int i); i++;
					idx[c.LocalName] = i;
					FlattenXmlIndexed(c, path, i, output);
				}
				else FlattenXml(c, path, output);
			}
		}

		/// <summary>
		/// Same as FlattenXml but with the position in the path; it does not check the cap itself,
		/// while the nested FlattenXml calls do.
		/// </summary>
		private void FlattenXmlIndexed(XmlElement c, string parent, int index, List<KeyValuePair<string, object>> output)
		{
			string path = parent + "/" + c.LocalName + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
			foreach (XmlAttribute a in c.Attributes)
				output.Add(new KeyValuePair<string, object>(path + "/@" + a.LocalName, a.Value));
			List<XmlElement> kids = c.ChildNodes.OfType<XmlElement>().ToList();
			if (kids.Count == 0)
			{
				if (c.Attributes.Count == 0 || !string.IsNullOrWhiteSpace(c.InnerText))
					output.Add(new KeyValuePair<string, object>(path, c.InnerText));
				return;
			}
			FlattenXmlChildren(kids, path, output);
		}

		#endregion

		#region Prostý text / formulář / CSV

		/// <summary>
		/// Keys are matched ignoring case, and a repeated key keeps its last value.
		/// </summary>
		private static Dictionary<string, string> ParseKeyValue(string body)
		{
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string t = body.Trim();
			string[] lines = SplitLines(t);
			// Since && binds tighter than ||, a single line containing "&", or a single line with
			// "=" and no space, is decoded as a URL-encoded form; "?a=1&b=x%20y" gives a = "1" and
			// b = "x y".
			if (lines.Length == 1 && t.Contains("&") || lines.Length == 1 && t.Contains("=") && !t.Contains(" "))
			{
				// application/x-www-form-urlencoded
				foreach (string pair in t.TrimStart('?').Split('&'))
				{
					if (pair.Length == 0) continue;
					int eq = pair.IndexOf('=');
					// "+" is turned into a space before unescaping, so an encoded %2B still ends
					// up as "+"; a pair without "=" gets an empty value.
					string k = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
					string v = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
					d[k.Trim()] = v;
				}
				return d;
			}
			foreach (string line in lines)
			{
				int eq = line.IndexOf('=');
				int co = line.IndexOf(':');
				int cut = eq >= 0 && (co < 0 || eq < co) ? eq : co;
				if (cut <= 0) continue;
				d[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
			}
			return d;
		}

		/// <summary>
		/// Counts separators in the first line only: tab wins when present and at least as frequent
		/// as the others, then semicolon when it occurs at least as often as commas, so "a;b,c"
		/// gives ';' and a line with none of them gives ','.
		/// </summary>
		private static char DetectSeparator(string line)
		{
			int semi = line.Count(c => c == ';');
			int comma = line.Count(c => c == ',');
			int tab = line.Count(c => c == '\t');
			if (tab >= semi && tab >= comma && tab > 0) return '\t';
			return semi < comma || semi <= 0 ? ',' : ';';
		}

		/// <summary>
		/// A quote starts quoted text, and inside it a doubled quote is a literal quote and
		/// separators are kept; with ';' the line "\"a;b\";\"say \"\"hi\"\"\"" splits into a;b and
		/// say "hi". Cells are trimmed, and a trailing separator yields an empty last cell.
		/// </summary>
		private static string[] SplitCsvLine(string line, char sep)
		{
			var cols = new List<string>();
			var sb = new StringBuilder();
			bool inQ = false;
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (inQ)
				{
					if (c == '"')
					{
						if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
						else inQ = false;
					}
					else sb.Append(c);
					continue;
				}
				if (c == '"') inQ = true;
				else if (c == sep) { cols.Add(sb.ToString().Trim()); sb.Clear(); }
				else sb.Append(c);
			}
			cols.Add(sb.ToString().Trim());
			return cols.ToArray();
		}

		/// <summary>
		/// Every line is split with the separator from the first line, so rows may have different
		/// lengths.
		/// </summary>
		private static void ParseCsv(string body, Payload p)
		{
			string[] lines = SplitLines(body);
			if (lines.Length == 0) { p._csvRows = new List<string[]>(); return; }
			char sep = DetectSeparator(lines[0]);
			var rows = lines.Select(l => SplitCsvLine(l, sep)).ToList();
			// Hlavička jen pokud první řádek vypadá jako názvy (neobsahuje žádné číslo).
			bool headerIsText = rows[0].All(c => !double.TryParse(c.Replace(',', '.'),
				NumberStyles.Float, CultureInfo.InvariantCulture, out _));
			// A decimal comma is turned into a point before the number test, so "21,5" counts as a
			// number; when only a header line exists, no data rows remain and TryCsv finds
			// nothing.
			if (headerIsText)
			{
				p._csvHeader = rows[0];
				rows.RemoveAt(0);
			}
			p._csvRows = rows;
		}

		private bool TryCsv(string path, out object value)
		{
			value = null;
			if (_csvRows == null || _csvRows.Count == 0) return false;
			string col = (path ?? "").Trim();
			int row = _csvRows.Count - 1; // nejčerstvější = poslední
			// cesta je buď jen sloupec (název nebo #2), nebo sloupec@řádek (@1 / @klíč v prvním sloupci)
			int at = col.LastIndexOf('@');
			// An "@" at position 0 is not a row selector and stays part of the column name.
			if (at > 0)
			{
				string key = col.Substring(at + 1).Trim();
				int n;
				if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
				{
					row = n > 0 ? n - 1 : _csvRows.Count + n;
				}
				else
				{
					row = _csvRows.FindIndex(x => x.Length > 0 && string.Equals(x[0].Trim(), key, StringComparison.OrdinalIgnoreCase));
					if (row < 0) return false;
				}
				col = col.Substring(0, at).Trim();
			}
			if (row < 0 || row >= _csvRows.Count) return false;
			int ci = -1;
			// A header name is tried before position, so a column titled "2" wins over the second
			// column.
			if (_csvHeader != null)
				ci = Array.FindIndex(_csvHeader, h => string.Equals(h, col, StringComparison.OrdinalIgnoreCase));
			if (ci < 0 && int.TryParse(col.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int byPos))
				ci = byPos - 1;
			string[] line = _csvRows[row];
			if (ci < 0 || ci >= line.Length) return false;
			value = line[ci];
			return true;
		}

		/// <summary>
		/// Tabulka „klíč;hodnota“: první sloupec je v každém řádku jiný textový KLÍČ,
		/// ne měření. Každý řádek má pak svou vlastní sadu hodnot.
		/// </summary>
		private bool IsCsvKeyTable()
		{
			// A key table needs at least two rows, each with at least two cells, and first cells
			// that are non-empty, not numeric, distinct ignoring case and not shaped like dates or
			// times such as "12:30".
			if (_csvRows == null || _csvRows.Count < 2) return false;
			if (_csvRows.Any(r => r.Length < 2)) return false;
			var keys = _csvRows.Select(r => r[0].Trim()).ToList();
			// klíče bývají text; pokud je v prvním sloupci číslo, je to tabulka měření,
			// ne tabulka klíčů
			if (keys.Any(k => k.Length == 0 || double.TryParse(k.Replace(',', '.'),
				NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return false;
			// A repeated key would make a "column@key" path ambiguous, because TryCsv takes the
			// first matching row.
			if (keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != keys.Count) return false;
			// a klíče nesmí připomínat datum/čas
			return !keys.Any(k => Regex.IsMatch(k, @"^\d{1,4}[-./:]\d"));
		}

		/// <summary>
		/// "line:N" counts non-blank lines from 1, or from the end when N is negative; an empty
		/// path gives the whole trimmed body. Anything else is a regex run on Raw, and the value is
		/// the named group v, else group 1, else the whole match.
		/// </summary>
		private bool TryText(string path, out object value)
		{
			value = null;
			string p = path ?? "";
			if (p.StartsWith("line:", StringComparison.OrdinalIgnoreCase))
			{
				if (!int.TryParse(p.Substring(5).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return false;
				int idx = n > 0 ? n - 1 : _lines.Length + n;
				if (idx < 0 || idx >= _lines.Length) return false;
				value = _lines[idx].Trim();
				return true;
			}
			if (p.Length == 0) { value = Raw.Trim(); return true; }
			// An invalid pattern or a match that runs past the 200 ms timeout throws; TryGet
			// catches it and reports it as a bad path.
			Match m = new Regex(p, RegexOptions.Multiline | RegexOptions.CultureInvariant, RegexTimeout).Match(Raw);
			if (!m.Success) return false;
			Group g = m.Groups["v"];
			value = g.Success ? g.Value : (m.Groups.Count > 1 ? m.Groups[1].Value : m.Value);
			return true;
		}

		#endregion

		/// <summary>Přečte hodnotu ze zprávy podle cesty. Každý formát má svůj dialekt cest.</summary>
		public bool TryGet(string path, out object value, out string error)
		{
			// Returns false with a message when the path is missing, when it points to an object
			// or an array, or when the lookup throws.
			error = null;
			value = null;
			try
			{
				bool ok;
				switch (Format)
				{
					case PayloadFormat.Json:
						// A blank JSON path gives the whole root, and "|| true" makes it succeed
						// even for a JSON null root; a root object or array is then rejected
						// below, so only a scalar document can be read this way.
						ok = string.IsNullOrWhiteSpace(path) ? ((value = _json) != null || true) : TryJsonPath(_json, path, out value);
						break;
					case PayloadFormat.Xml:
						ok = TryXml(path, out value);
						break;
					case PayloadFormat.KeyValue:
						string sv;
						// Keys are trimmed and looked up ignoring case through the dictionary's
						// comparer.
						ok = _kv.TryGetValue((path ?? "").Trim(), out sv);
						value = sv;
						break;
					case PayloadFormat.Csv:
						ok = TryCsv(path, out value);
						break;
					default:
						ok = TryText(path, out value);
						break;
				}
				// When ok is false, only the message is set and false is returned through ok.
				if (!ok) error = "Cesta „" + path + "“ ve zprávě není.";
				else if (value is Dictionary<string, object> || value is List<object>)
				{
					error = "Cesta „" + path + "“ ukazuje na objekt/pole, ne na hodnotu.";
					return false;
				}
				return ok;
			}
			catch (Exception ex)
			{
				error = "Chybná cesta „" + path + "“: " + ex.Message;
				return false;
			}
		}

		/// <summary>Všechny nalezené hodnoty se svou cestou – podklad pro průvodce výběrem proměnné.</summary>
		public List<KeyValuePair<string, object>> Flatten()
		{
			// Every path listed here is meant to be passed back to TryGet in the same format.
			var output = new List<KeyValuePair<string, object>>();
			switch (Format)
			{
				case PayloadFormat.Json:
					FlattenJson(_json, "", output);
					break;
				case PayloadFormat.Xml:
					if (_xml != null && _xml.DocumentElement != null) FlattenXml(_xml.DocumentElement, "", output);
					break;
				case PayloadFormat.KeyValue:
					foreach (KeyValuePair<string, string> kv in _kv.Take(MaxFlatten))
						output.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
					break;
				case PayloadFormat.Csv:
					// Each row gives "column@key" for every cell after the first, where column is
					// the header name or the 1-based position; with header "name;state" the row
					// "pump;on" gives state@pump = on. Take caps rows, not pairs.
					if (IsCsvKeyTable())
					{
						// klíče jsou ve sloupci 0 a každý sloupec > 0 dává cestu
						// „sloupec@klíč“
						foreach (string[] row in _csvRows.Take(MaxFlatten))
						{
							for (int c = 1; c < row.Length; c++)
								output.Add(new KeyValuePair<string, object>(
									((_csvHeader != null && c < _csvHeader.Length && _csvHeader[c].Length > 0)
										? _csvHeader[c] : (c + 1).ToString(CultureInfo.InvariantCulture)) + "@" + row[0].Trim(),
									row[c]));
						}
					}
					else if (_csvRows.Count > 0)
					{
						// Otherwise only the last row is listed, which is the row TryCsv reads
						// when the path has no "@".
						string[] last = _csvRows[_csvRows.Count - 1];
						for (int c = 0; c < last.Length; c++)
							output.Add(new KeyValuePair<string, object>(
								(_csvHeader != null && c < _csvHeader.Length && _csvHeader[c].Length > 0)
									? _csvHeader[c] : (c + 1).ToString(CultureInfo.InvariantCulture),
								last[c]));
					}
					break;
				default:
					// A single line that is not "name: value" is listed under the empty path,
					// which TryText resolves to the whole trimmed body.
					if (_lines.Length == 1 && !Regex.IsMatch(_lines[0], @"^\s*[\w .\-/]{1,40}?\s*[:=]\s*\S"))
						output.Add(new KeyValuePair<string, object>("", _lines[0].Trim()));
					else
						for (int i = 0; i < _lines.Length && output.Count < MaxFlatten; i++)
						{
							// The name is lazy and limited to 40 characters, so the first ":" or
							// "=" separates it; "Temp: 21.5" becomes an anchored regex with group
							// v giving "21.5", and other non-blank lines become "line:N", numbered
							// the same way TryText counts them.
							Match m = Regex.Match(_lines[i], @"^\s*([\w .\-/]{1,40}?)\s*[:=]\s*(.+?)\s*$");
							if (m.Success)
								output.Add(new KeyValuePair<string, object>(
									"^\\s*" + Regex.Escape(m.Groups[1].Value) + @"\s*[:=]\s*(?<v>.+?)\s*$", m.Groups[2].Value));
							else if (_lines[i].Trim().Length > 0)
								output.Add(new KeyValuePair<string, object>("line:" + (i + 1).ToString(CultureInfo.InvariantCulture), _lines[i].Trim()));
						}
					break;
			}
			return output;
		}

		/// <summary>
		/// Caps the list offered in the wizard; the checks sit at loop and recursion entry points,
		/// so the cap is not exact everywhere.
		/// </summary>
		private const int MaxFlatten = 2000;

		/// <summary>
		/// CRLF and lone CR are normalised to LF, and lines that are blank or only whitespace are
		/// dropped.
		/// </summary>
		private static string[] SplitLines(string s)
		{
			return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
				.Split('\n').Where(l => l.Trim().Length > 0).ToArray();
		}

		/// <summary>Převod nalezené hodnoty na text (číslo i datum invariantně, ať prochází uGatem i PLC).</summary>
		public static string ToText(object v)
		{
			// Bools become lowercase, double and float use round-trip "R" formatting (0.1 stays
			// "0.1"), long and other IFormattable values use the invariant culture, and null
			// becomes "".
			if (v == null) return "";
			if (v is bool) return (bool)v ? "true" : "false";
			if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
			if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
			var f = v as IFormattable;
			if (f != null) return f.ToString(null, CultureInfo.InvariantCulture);
			return v.ToString();
		}

		/// <summary>Z hodnoty podle jejího tvaru odhadne uGat datový typ (Bool/Int32/Float64/String).</summary>
		public static string SuggestDataType(object v)
		{
			// A long within Int32 range is Int32, otherwise Float64, so 3000000000 gives Float64.
			// For text, a number that TryParseNumber accepts is Int32 only for an optional sign
			// and up to nine digits, and all-digit strings are never suggested as Bool.
			if (v is bool) return "Bool";
			if (v is long)
			{
				long l = (long)v;
				return l >= int.MinValue && l <= int.MaxValue ? "Int32" : "Float64";
			}
			if (v is double) return "Float64";
			string s = ToText(v).Trim();
			if (s.Length == 0) return "String";
			double d;
			if (ValueConverter.TryParseNumber(s, out d))
				return Regex.IsMatch(s, @"^[+-]?\d{1,9}$") ? "Int32" : "Float64";
			bool b;
			if (ValueConverter.TryParseBool(s, out b) && !Regex.IsMatch(s, @"^\d+$")) return "Bool";
			return "String";
		}

		// Segmenty cesty pro JSON.
		private abstract class Seg { }
		/// <summary>
		/// Reads one object property; the key is matched exactly first and then ignoring case.
		/// </summary>
		private sealed class KeySeg : Seg { public string Key; }
		/// <summary>
		/// A negative value counts from the end of the array.
		/// </summary>
		private sealed class IndexSeg : Seg { public int Index; }
		/// <summary>
		/// Picks the first array element whose Key property, as text, equals Value ignoring case.
		/// </summary>
		private sealed class FilterSeg : Seg { public string Key, Value; }

		/// <summary>
		/// Applies only to the regex paths in TryText; the fixed patterns elsewhere in the class
		/// run without a timeout.
		/// </summary>
		private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);
	}
}
