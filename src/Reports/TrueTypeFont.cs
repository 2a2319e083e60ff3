/*
 * Parses a TrueType font held in memory by reading big-endian tables located through the table
 * directory, and exposes metrics plus a Unicode-to-glyph map for measuring text. The constructor
 * reads head, maxp, hhea, hmtx, optional OS/2, cmap and name up front, and throws
 * InvalidDataException when a required table is missing. Subset later rebuilds a smaller font from
 * the same bytes, keeping glyph numbers unchanged so that ids from Glyph stay valid in the
 * embedded copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DormeLor.Reports;

/// <summary>Minimální čtečka TrueType písem: střih (pro vložení do PDF) i změření šířky.</summary>
internal sealed class TrueTypeFont
{
    private readonly byte[] _d;
    public string PostScriptName { get; private set; }
    public int UnitsPerEm { get; private set; }
    public int NumGlyphs { get; private set; }
    public int Ascent { get; private set; }
    public int Descent { get; private set; }
    public int CapHeight { get; private set; }
    public int[] BBox { get; private set; }

    private readonly Dictionary<string, (int off, int len)> _tables = new Dictionary<string, (int, int)>();
    private readonly Dictionary<int, int> _cmap = new Dictionary<int, int>();   // unicode -> glyph
    private ushort[] _advance;
    private bool _longLoca;

    public TrueTypeFont(byte[] data, string fallbackName)
    {
        _d = data;
        int numTables = U16(4);
        for (int i = 0; i < numTables; i++)
        {
            // Table records follow the 12-byte header at 16 bytes each: tag, checksum, offset and
            // length.
            int rec = 12 + i * 16;
            string tag = Encoding.ASCII.GetString(_d, rec, 4);
            _tables[tag] = ((int)U32(rec + 8), (int)U32(rec + 12));
        }
        int head = T("head");
        // head layout: unitsPerEm at offset 18, bounding box at 36–43, and indexToLocFormat at 50,
        // where 1 means 32-bit loca offsets.
        UnitsPerEm = U16(head + 18);
        BBox = new int[] { S16(head + 36), S16(head + 38), S16(head + 40), S16(head + 42) };
        _longLoca = S16(head + 50) == 1;
        NumGlyphs = U16(T("maxp") + 4);
        int hhea = T("hhea");
        Ascent = S16(hhea + 4);
        Descent = S16(hhea + 6);
        // hmtx holds numberOfHMetrics entries of four bytes each, and glyphs past the last entry
        // reuse its advance; with 3 metrics, glyph 10 reads the entry at hmtx+8.
        int numHm = U16(hhea + 34);
        int hmtx = T("hmtx");
        _advance = new ushort[NumGlyphs];
        for (int i = 0; i < NumGlyphs; i++)
            _advance[i] = (ushort)U16(hmtx + 4 * Math.Min(i, numHm - 1));
        CapHeight = Ascent;
        if (_tables.ContainsKey("OS/2"))
        {
            int os2 = T("OS/2");
            // sCapHeight exists only from OS/2 version 2 on; otherwise cap height stays equal to
            // the ascent.
            if (U16(os2) >= 2) CapHeight = S16(os2 + 88);
        }
        ReadCmap();
        PostScriptName = ReadName(6) ?? fallbackName;
    }

    /// <summary>
    /// Unmapped code points return glyph 0, the missing-glyph box.
    /// </summary>
    public int Glyph(int codepoint) => _cmap.TryGetValue(codepoint, out int g) ? g : 0;
    /// <summary>
    /// Scales to the 1000-unit em that PDF widths use: advance 1229 at 2048 units per em gives 600.
    /// </summary>
    public int Width1000(int glyph) => (int)Math.Round(_advance[glyph] * 1000.0 / UnitsPerEm);
    public int Scale(int fontUnits) => (int)Math.Round(fontUnits * 1000.0 / UnitsPerEm);

    /// <summary>Minimální podstřih TrueType listu obsahující daný subset glyfů (composite glyfy doplní své komponenty).</summary>
    public byte[] Subset(ICollection<int> usedGlyphs)
    {
        // Glyph 0 is always kept, because unmapped characters resolve to it.
        HashSet<int> glyphs = new HashSet<int>(usedGlyphs) { 0 };
        int glyf = T("glyf");
        int loca = T("loca");
        Func<int, int> locaAt = i => _longLoca ? (int)U32(loca + 4 * i) : U16(loca + 2 * i) * 2;
        Stack<int> stack = new Stack<int>(glyphs);
        while (stack.Count > 0)
        {
            int g = stack.Pop();
            if (g < 0 || g >= NumGlyphs) continue;
            int start = locaAt(g);
            // An entry shorter than a glyph header has no outline data to scan for components.
            if (locaAt(g + 1) - start < 10) continue;   // prázdný nebo krátký glyf
            // A non-negative contour count marks a simple glyph, which has no components.
            if (S16(glyf + start) >= 0) continue;       // jednoduchý glyf
            // Component records start after the 10-byte glyph header. Each holds flags and a
            // component glyph index, then arguments and an optional transform whose sizes the
            // flags decide.
            int p = glyf + start + 10;
            ushort flags;
            do
            {
                flags = (ushort)U16(p);
                int comp = U16(p + 2);
                // Newly found components are pushed as well, so nested composites are resolved.
                if (glyphs.Add(comp)) stack.Push(comp);
                p += 4 + (((flags & 1) != 0) ? 4 : 2);               // args1and2
                if ((flags & 8) != 0) p += 2;                        // WE_HAVE_A_SCALE
                else if ((flags & 0x40) != 0) p += 4;                // X+Y scale
                else if ((flags & 0x80) != 0) p += 8;                // 2x2 matrix
            } while ((flags & 0x20) != 0);                           // MORE_COMPONENTS
        }
        // nový glyf a loca tak, aby odpovídaly starým číslům glyfů
        MemoryStream ms = new MemoryStream();
        // Glyph numbering is unchanged: unused glyphs get zero-length entries, and the table
        // always has NumGlyphs+1 offsets.
        byte[] newLoca = new byte[4 * (NumGlyphs + 1)];
        for (int g = 0; g < NumGlyphs; g++)
        {
            PutU32(newLoca, 4 * g, (uint)ms.Length);
            if (!glyphs.Contains(g)) continue;
            int start = locaAt(g), end = locaAt(g + 1);
            if (end <= start) continue;
            // Each kept glyph is copied whole and then padded to a four-byte boundary.
            ms.Write(_d, glyf + start, end - start);
            while (ms.Length % 4 != 0) ms.WriteByte(0);
        }
        PutU32(newLoca, 4 * NumGlyphs, (uint)ms.Length);
        byte[] head = Copy("head");
        PutU32(head, 8, 0);            // checkSumAdjustment dopočítá se znovu
        head[50] = 0; head[51] = 1;    // v novém listu je loca vždy long formátu
        // tabulky pro nový list – klíče v pořadí podle tagu (vyžaduje to specifikace)
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            { "head", head }, { "hhea", Copy("hhea") }, { "maxp", Copy("maxp") },
            { "hmtx", Copy("hmtx") }, { "loca", newLoca }, { "glyf", ms.ToArray() }
        };
        // Hinting tables are copied when present; hmtx and maxp are copied unchanged, so glyph
        // count and metrics match the source font.
        foreach (string tag in new[] { "cvt ", "fpgm", "prep" })
            if (_tables.ContainsKey(tag)) tables[tag] = Copy(tag);
        // postavení listu
        int num = tables.Count;
        // Directory search fields: with 6 tables, entrySelector is 2, searchRange is 64 and
        // rangeShift is 32.
        int entrySel = (int)Math.Floor(Math.Log(num, 2));
        int searchRange = (1 << entrySel) * 16;
        MemoryStream outMs = new MemoryStream();
        byte[] dir = new byte[12 + 16 * num];
        PutU32(dir, 0, 0x00010000);
        PutU16(dir, 4, num); PutU16(dir, 6, searchRange); PutU16(dir, 8, entrySel);
        PutU16(dir, 10, num * 16 - searchRange);
        int dataOff = dir.Length;
        int slot = 0;
        foreach (System.Collections.Generic.KeyValuePair<string, byte[]> e in tables)
        {
            int r = 12 + 16 * (slot++);
            Encoding.ASCII.GetBytes(e.Key, 0, 4, dir, r);
            PutU32(dir, r + 4, Checksum(e.Value));
            PutU32(dir, r + 8, (uint)dataOff);
            PutU32(dir, r + 12, (uint)e.Value.Length);
            // Each table starts on a four-byte boundary, so the next offset rounds the length up;
            // 54 bytes advances it by 56.
            dataOff += (e.Value.Length + 3) & ~3;
        }
        outMs.Write(dir, 0, dir.Length);
        // Writes the tables in the same sorted order used for the offsets above, with the same
        // padding.
        foreach (System.Collections.Generic.KeyValuePair<string, byte[]> e in tables)
        {
            outMs.Write(e.Value, 0, e.Value.Length);
            for (int pad = e.Value.Length; pad % 4 != 0; pad++) outMs.WriteByte(0);
        }
        return outMs.ToArray();
    }

    /// <summary>Mapování Unicode->glyf přes nejlepší cmap podtabulku (formát 4 nebo 12).</summary>
    private void ReadCmap()
    {
        int cmap = T("cmap");
        int nSub = U16(cmap + 2);
        int best = -1, bestFormat = 0;
        for (int i = 0; i < nSub; i++)
        {
            int rec = cmap + 4 + i * 8;
            int platform = U16(rec), enc = U16(rec + 2);
            int off = cmap + (int)U32(rec + 4);
            int format = U16(off);
            // A Windows full-Unicode format 12 subtable wins at once; otherwise the last format 4
            // subtable from the Windows BMP or Unicode platforms is used.
            if (platform == 3 && enc == 10 && format == 12) { best = off; bestFormat = 12; break; }
            if ((platform == 3 && enc == 1) || platform == 0)
                if (format == 4 && bestFormat != 12) { best = off; bestFormat = 4; }
        }
        // With no usable subtable the map stays empty, so every character maps to glyph 0.
        if (best < 0) return;
        if (bestFormat == 12)
        {
            // Format 12 groups map runs of consecutive code points to consecutive glyphs from a
            // start glyph; codes above the Unicode range are skipped.
            int groups = (int)U32(best + 12);
            for (int i = 0; i < groups; i++)
            {
                int rec = best + 16 + i * 12;
                uint start = U32(rec), end = U32(rec + 4), glyph = U32(rec + 8);
                for (uint c = start; c <= end && c < 0x110000; c++)
                    _cmap[(int)c] = (int)(glyph + (c - start));
            }
            return;
        }
        int segCountX2 = U16(best + 6);
        // The format 4 arrays follow one another at segCountX2 bytes each, with two reserved bytes
        // after endCode.
        int endArr = best + 14, startArr = endArr + segCountX2 + 2, deltaArr = startArr + segCountX2, rangeArr = deltaArr + segCountX2;
        for (int i = 0; i < segCountX2 / 2; i++)
        {
            int end = U16(endArr + 2 * i), start = U16(startArr + 2 * i);
            int delta = S16(deltaArr + 2 * i), range = U16(rangeArr + 2 * i);
            // The 0xFFFF sentinel code is never mapped.
            for (int c = start; c <= end && c != 0xFFFF; c++)
            {
                int glyph;
                // With no range offset, the glyph is the code plus delta modulo 65536; code 65
                // with delta -29 gives 36.
                if (range == 0) glyph = (c + delta) & 0xFFFF;
                else
                {
                    // A range offset counts from its own position in the array, so the glyph id is
                    // read at that address plus the code's distance from the segment start.
                    int idx = rangeArr + 2 * i + range + 2 * (c - start);
                    glyph = U16(idx);
                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                }
                // A glyph 0 result is not stored, so Glyph returns 0 for that code anyway.
                if (glyph != 0) _cmap[c] = glyph;
            }
        }
    }

    private string ReadName(int nameId)
    {
        if (!_tables.ContainsKey("name")) return null;
        int name = T("name");
        int count = U16(name + 2);
        int strOff = name + U16(name + 4);
        for (int i = 0; i < count; i++)
        {
            int rec = name + 6 + i * 12;
            if (U16(rec + 6) != nameId) continue;
            int platform = U16(rec), len = U16(rec + 8), off = U16(rec + 10);
            // Platform 1 names are read as single bytes, and all other platforms as UTF-16
            // big-endian.
            string s = platform == 1 ? Encoding.ASCII.GetString(_d, strOff + off, len)
                                     : Encoding.BigEndianUnicode.GetString(_d, strOff + off, len);
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                if (c > 32 && c < 127 && c != '/' && c != '(' && c != ')') sb.Append(c);
            if (sb.Length > 0) return sb.ToString();
        }
        return null;
    }

    private byte[] Copy(string tag)
    {
        (int off, int len) = _tables[tag];
        byte[] b = new byte[len];
        Buffer.BlockCopy(_d, off, b, 0, len);
        return b;
    }

    private static uint Checksum(byte[] b)
    {
        uint sum = 0;
        // Sums the data as big-endian 32-bit words, zero-padding the last partial word.
        for (int i = 0; i < b.Length; i += 4)
        {
            uint v = 0;
            for (int j = 0; j < 4; j++) v = (v << 8) | (i + j < b.Length ? b[i + j] : (byte)0);
            sum += v;
        }
        return sum;
    }

    private int T(string tag)
    {
        if (!_tables.TryGetValue(tag, out (int off, int len) e)) throw new InvalidDataException("Písmo nemá tabulku " + tag);
        return e.off;
    }
    /// <summary>
    /// Every multi-byte font field is read big-endian.
    /// </summary>
    private int U16(int p) => (_d[p] << 8) | _d[p + 1];
    private short S16(int p) => (short)((_d[p] << 8) | _d[p + 1]);
    private uint U32(int p) => ((uint)_d[p] << 24) | ((uint)_d[p + 1] << 16) | ((uint)_d[p + 2] << 8) | _d[p + 3];
    private static void PutU16(byte[] b, int p, int v) { b[p] = (byte)(v >> 8); b[p + 1] = (byte)v; }
    private static void PutU32(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
}
