/*
 * Builds a complete PDF 1.7 file in memory from pages, embedded TrueType fonts and linear gradient
 * patterns. Page content comes from each page's Ops text, and PdfFont.Encode fills each font's
 * Used map with the glyphs it turns text into. Save must therefore run after all text is encoded,
 * because it subsets every font to exactly those glyphs and derives the width array and ToUnicode
 * map from the same map. Save reserves object numbers in allocation order, writes objects in that
 * order and records their byte offsets for the cross-reference table. Every page shares one
 * resource dictionary, and all streams are zlib-compressed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace DormeLor.Reports;

/// <summary>
/// Minimální PDF generátor (bez externích závislostí): stránky MediaBox v bodech s osou Y
/// shora (interně převádí na osu PDF zdola), vložené TrueType fonty s podsazením glyfů +
/// ToUnicode CMap (plná diakritika), lineární gradienty (Pattern fill), Flate komprese.
/// </summary>
internal sealed class PdfDocument
{
    /// <summary>
    /// The order of fonts and patterns fixes their resource names (F1, F2…, P1, P2…), which Save
    /// reproduces from the same indexes.
    /// </summary>
    private readonly List<PdfPage> _pages = new();
    private readonly List<PdfFont> _fonts = new();
    private readonly List<string> _patterns = new();
    /// <summary>
    /// Info strings are written as UTF-16BE hex, so diacritics survive; Creator is also used as
    /// Producer.
    /// </summary>
    public string Title = "";
    public string Author = "";
    public string Subject = "";
    public string Creator = "";
    public string Keywords = "";
    /// <summary>
    /// Captured when the document is constructed and written as both CreationDate and ModDate.
    /// </summary>
    public DateTimeOffset Created = DateTimeOffset.Now;

    public IReadOnlyList<PdfPage> Pages => _pages;
    /// <summary>
    /// Each call makes a separate embedded font even for identical bytes, named from the current
    /// count, so the first font is "F1".
    /// </summary>
    public PdfFont AddFont(byte[] ttf, string name)
    {
        var f = new PdfFont(new TrueTypeFont(ttf, name), "F" + (_fonts.Count + 1));
        _fonts.Add(f);
        return f;
    }

    /// <summary>
    /// Pages are written in the order added; width and height are in points.
    /// </summary>
    public PdfPage AddPage(double width, double height)
    {
        var p = new PdfPage(width, height);
        _pages.Add(p);
        return p;
    }

    /// <summary>Lineární gradient ve směru (x0,y0)→(x1,y1) v top-down souřadnicích, barvy 0–1.
    /// Vrací jméno Pattern zdroje pro <c>/Pattern cs /Pattern scn</c>.</summary>
    public string AddLinearGradient(PdfPage page, double x0, double y0, double x1, double y1,
                                    double[] rgb0, double[] rgb1)
    {
        // The name must equal the P{i+1} name Save builds from the list index, so the list is only
        // appended to. The y values are flipped with this page's height (height 842, y0 100 gives
        // 742), although the pattern goes into the resources shared by every page.
        var name = "P" + (_patterns.Count + 1);
        _patterns.Add(string.Format(CultureInfo.InvariantCulture,
            "<< /Type /Pattern /PatternType 2 /Shading << /ShadingType 2 /ColorSpace /DeviceRGB " +
            "/Coords [{0} {1} {2} {3}] /Function << /FunctionType 2 /Domain [0 1] /C0 [{4} {5} {6}] /C1 [{7} {8} {9}] /N 1 >> /Extend [true true] >> >>",
            N(x0), N(page.Height - y0), N(x1), N(page.Height - y1),
            N(rgb0[0]), N(rgb0[1]), N(rgb0[2]), N(rgb1[0]), N(rgb1[1]), N(rgb1[2])));
        return name;
    }

    /// <summary>Serializuje PDF (objekty, xref, trailer).</summary>
    public byte[] Save()
    {
        // Index i holds object number i+1; Add reserves a slot so ids can be referenced before
        // their content is set.
        var objs = new List<byte[]>(); // 1-indexed
        int Add() { objs.Add(null!); return objs.Count; }
        void Set(int id, string dict) => objs[id - 1] = Latin1(dict);

        // dict must end in ">>": the last two characters are cut off to insert /Length, so "<<
        // /Filter /FlateDecode >>" becomes "<< /Filter /FlateDecode  /Length n >>", where n is the
        // byte count of the data actually written.
        byte[] Stream(int id, string dict, byte[] data)
        {
            using var m = new MemoryStream();
            var streamHead = Latin1(dict.Substring(0, dict.Length - 2) + " /Length " + data.Length + " >>\nstream\n");
            m.Write(streamHead, 0, streamHead.Length);
            m.Write(data, 0, data.Length);
            var streamTail = Latin1("\nendstream");
            m.Write(streamTail, 0, streamTail.Length);
            objs[id - 1] = m.ToArray();
            return objs[id - 1];
        }

        // Reserving these first makes the catalog, page tree and info objects numbers 1, 2 and 3,
        // referenced later by the trailer and the pages.
        var catalog = Add();
        var pages = Add();
        var info = Add();
        var fontReso = new StringBuilder(); // /F1 3 0 R ...

        foreach (var f in _fonts)
        {
            // Each font needs five objects: Type0 wrapper, CIDFontType2, descriptor, embedded font
            // file and ToUnicode CMap.
            var type0 = Add();
            var cid = Add();
            var desc = Add();
            var file = Add();
            var tu = Add();
            var tt = f.Font;
            var tag = SubsetTag(f);
            var baseName = tag + "+" + tt.PostScriptName;
            // Only glyph ids recorded in Used are kept, so text encoded after Save is not covered.
            var sub = tt.Subset(f.Used.Keys);
            // Length1 is the uncompressed subset size, while /Length is the compressed size.
            Stream(file, "<< /Length1 " + sub.Length + " /Filter /FlateDecode >>", Deflate(sub));
            // Flags 32 marks a nonsymbolic font; the metrics go through tt.Scale.
            Set(desc, string.Format(CultureInfo.InvariantCulture,
                "<< /Type /FontDescriptor /FontName /{0} /Flags 32 /FontBBox [{1} {2} {3} {4}] /ItalicAngle 0 " +
                "/Ascent {5} /Descent {6} /CapHeight {7} /StemV 80 /FontFile2 {8} 0 R >>",
                baseName, tt.Scale(tt.BBox[0]), tt.Scale(tt.BBox[1]), tt.Scale(tt.BBox[2]), tt.Scale(tt.BBox[3]),
                tt.Scale(tt.Ascent), tt.Scale(tt.Descent), tt.Scale(tt.CapHeight), file));
            // Each used gid gets its own width entry, e.g. "[3 [556] 36 [667] ]"; gids not listed
            // default to DW 1000.
            var w = new StringBuilder("[");
            foreach (var gid in Sorted(f.Used.Keys))
                w.Append(gid).Append(" [").Append(tt.Width1000(gid)).Append("] ");
            w.Append(']');
            // Identity-H encoding plus an Identity CIDToGIDMap means the four-hex-digit codes from
            // Encode are used directly as glyph ids.
            Set(cid, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /" + baseName
                + " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor "
                + desc + " 0 R /DW 1000 /W " + w + " /CIDToGIDMap /Identity >>");
            Stream(tu, "<< /Filter /FlateDecode >>", Deflate(Latin1(ToUnicodeCMap(f))));
            Set(type0, "<< /Type /Font /Subtype /Type0 /BaseFont /" + baseName + " /Encoding /Identity-H /DescendantFonts ["
                       + cid + " 0 R] /ToUnicode " + tu + " 0 R >>");
            fontReso.Append('/').Append(f.ResName).Append(' ').Append(type0).Append(" 0 R ");
        }

        var patRefs = new StringBuilder();
        for (int i = 0; i < _patterns.Count; i++)
        {
            var id = Add();
            Set(id, _patterns[i]);
            patRefs.Append("/P").Append(i + 1).Append(' ').Append(id).Append(" 0 R ");
        }
        // The /Pattern entry is added only when at least one gradient exists.
        var resources = "<< /Font << " + fontReso + ">>" + (_patterns.Count > 0 ? " /Pattern << " + patRefs + ">>" : "")
                        + " >>";

        var pageIds = new StringBuilder();
        foreach (var p in _pages)
        {
            var page = Add();
            var content = Add();
            // Ops text is converted to Latin-1 bytes, so text drawn in it should already be hex
            // glyph codes from Encode.
            Stream(content, "<< /Filter /FlateDecode >>", Deflate(Latin1(p.Ops.ToString())));
            Set(page, string.Format(CultureInfo.InvariantCulture,
                "<< /Type /Page /Parent {0} 0 R /MediaBox [0 0 {1} {2}] /Resources {3} /Contents {4} 0 R >>",
                pages, N(p.Width), N(p.Height), resources, content));
            pageIds.Append(page).Append(" 0 R ");
        }
        // The page tree is filled only after every page id is known.
        Set(pages, "<< /Type /Pages /Kids [" + pageIds + "] /Count " + _pages.Count + " >>");
        Set(catalog, "<< /Type /Catalog /Pages " + pages + " 0 R /PageLayout /SinglePage >>");
        Set(info, "<< /Title " + TextString(Title) + " /Author " + TextString(Author) + " /Subject " + TextString(Subject)
                  + " /Keywords " + TextString(Keywords) + " /Creator " + TextString(Creator)
                  + " /Producer " + TextString(Creator) + " /CreationDate " + TextString(PdfDate(Created))
                  + " /ModDate " + TextString(PdfDate(Created)) + " >>");

        using var ms = new MemoryStream();
        // The second line's high bytes follow the PDF convention marking the file as binary.
        var head = Latin1("%PDF-1.7\n%âãÏÓ\n");
        ms.Write(head, 0, head.Length);
        var offsets = new long[objs.Count];
        for (int i = 0; i < objs.Count; i++)
        {
            // The offset is taken before the "N 0 obj" header, which is where the xref entry must
            // point.
            offsets[i] = ms.Length;
            var hdr = Latin1((i + 1) + " 0 obj\n");
            ms.Write(hdr, 0, hdr.Length);
            ms.Write(objs[i], 0, objs[i].Length);
            var ft = Latin1("\nendobj\n");
            ms.Write(ft, 0, ft.Length);
        }
        var xref = ms.Length;
        var x = new StringBuilder();
        // Entry 0 is the free-list head, followed by one fixed-width entry per object, so /Size is
        // the object count plus one.
        x.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var o in offsets) x.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        // A fresh GUID per save serves as both halves of /ID, so identical content saved twice
        // gets different IDs.
        var docId = Guid.NewGuid().ToString("N");
        x.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root ").Append(catalog)
         .Append(" 0 R /Info ").Append(info).Append(" 0 R /ID [<").Append(docId).Append("> <").Append(docId)
         .Append(">] >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        var tail = Latin1(x.ToString());
        ms.Write(tail, 0, tail.Length);
        return ms.ToArray();
    }

    private static IEnumerable<int> Sorted(ICollection<int> c)
    {
        var l = new List<int>(c); l.Sort(); return l;
    }

    /// <summary>Šestipísmenný prefix podmnožiny vyznačený v názvu fontu.</summary>
    private static string SubsetTag(PdfFont f)
    {
        // Each letter is A–Z because Math.Abs(h) % 26 lies in 0–25. string.GetHashCode can differ
        // between processes in .NET, so the tag is not guaranteed to repeat across runs.
        var h = f.ResName.GetHashCode() ^ (f.Used.Count * 7919);
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++) { sb.Append((char)('A' + Math.Abs(h) % 26)); h = h / 26 + 7 * i + 3; }
        return sb.ToString();
    }

    private static string ToUnicodeCMap(PdfFont f)
    {
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
          .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
          .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Entries are sorted by gid and emitted in bfchar blocks of at most 100, the PDF limit per
        // block; e.g. 250 glyphs give blocks of 100, 100 and 50.
        var pairs = new List<KeyValuePair<int, int>>(f.Used);
        pairs.Sort((a, b) => a.Key.CompareTo(b.Key));
        for (int i = 0; i < pairs.Count; i += 100)
        {
            var n = Math.Min(100, pairs.Count - i);
            sb.Append(n).Append(" beginbfchar\n");
            for (int j = i; j < i + n; j++)
            {
                // The target is UTF-16BE hex, so a code point above U+FFFF becomes a surrogate
                // pair of eight hex digits.
                var s = string.Concat(Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(pairs[j].Value)).Select(b => b.ToString("X2")));
                sb.Append('<').Append(pairs[j].Key.ToString("X4")).Append("> <").Append(s).Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    /// <summary>
    /// ZLibStream writes the zlib header and checksum FlateDecode expects. leaveOpen keeps ms
    /// usable after disposing z has flushed the final block.
    /// </summary>
    internal static byte[] Deflate(byte[] data)
    {
        var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// The FEFF prefix marks UTF-16BE, and hex form avoids escaping parentheses or backslashes;
    /// null becomes an empty string.
    /// </summary>
    private static string TextString(string s)
    {
        var b = Encoding.BigEndianUnicode.GetBytes(s ?? "");
        var sb = new StringBuilder("<FEFF");
        foreach (var x in b) sb.Append(x.ToString("X2"));
        return sb.Append('>').ToString();
    }

    /// <summary>
    /// Hours and minutes of a negative offset are both negative, hence Math.Abs after the sign;
    /// e.g. -05:30 ends in "-05'30'".
    /// </summary>
    private static string PdfDate(DateTimeOffset t)
    {
        var off = t.Offset;
        return "D:" + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
               + (off < TimeSpan.Zero ? "-" : "+") + Math.Abs(off.Hours).ToString("00") + "'"
               + Math.Abs(off.Minutes).ToString("00") + "'";
    }

    internal static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);
    /// <summary>
    /// Rounds to three decimals in invariant culture without trailing zeros: 12.34567 gives
    /// "12.346" and 2.0 gives "2".
    /// </summary>
    internal static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>Jeden vložený font.</summary>
internal sealed class PdfFont
{
    public readonly TrueTypeFont Font;
    /// <summary>
    /// The name under which the font appears in the shared /Font resources, e.g. "/F1".
    /// </summary>
    public readonly string ResName;
    /// <summary>gid → Unicode (CID = gid), pro podsazení a ToUnicode.</summary>
    public readonly Dictionary<int, int> Used = new();

    public PdfFont(TrueTypeFont font, string resName) { Font = font; ResName = resName; }

    /// <summary>Šířka textu v bodech při dané velikosti.</summary>
    public double Width(string s, double size)
    {
        // Widths are summed in 1000-unit glyph space and scaled by size/1000; two 500-unit glyphs
        // at size 10 give 10 points. Nothing is recorded in Used here.
        double w = 0;
        foreach (var cp in CodePoints(s))
        {
            var gid = Font.Glyph(cp);
            w += Font.Width1000(gid);
        }
        return w * size / 1000.0;
    }

    /// <summary>Znaky převedené na gid a zaznamenané pro podsazení (chybějící znaky = „?").</summary>
    public string Encode(string s)
    {
        // Each code point becomes four hex digits of its gid, matching the two-byte Identity-H
        // codes.
        var sb = new StringBuilder("<");
        foreach (var cp in CodePoints(s))
        {
            var gid = Font.Glyph(cp);
            // Gid 0 means the font has no glyph; the first character seen for a gid is kept, so a
            // glyph shared by several characters maps back to the first one.
            if (gid == 0 && cp != '?')
            {
                // Znak není ve fontu — náhrada „?"
                gid = Font.Glyph('?'); Used[gid] = '?';
            }
            else if (!Used.ContainsKey(gid))
                Used[gid] = cp;
            sb.Append(gid.ToString("X4"));
        }
        return sb.Append('>').ToString();
    }

    /// <summary>
    /// Surrogate pairs become one code point and tab becomes a space; e.g. "a\tb" yields 'a', ' ',
    /// 'b'. A lone surrogate is passed through as its own value.
    /// </summary>
    internal static IEnumerable<int> CodePoints(string s)
    {
        if (string.IsNullOrEmpty(s)) yield break;
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                yield return char.ConvertToUtf32(ch, s[i + 1]);
                i++;
            }
            else if (ch == '\t') yield return ' ';
            else if (ch >= 32) yield return ch; // řídicí znaky mimo tab do PDF nepatří
        }
    }
}
