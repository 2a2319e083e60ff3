/*
 * Collects PDF drawing operators for one page in a text buffer. Coordinates are taken from the
 * top-left and flipped to PDF's bottom-up space as Height minus y. Each call appends one
 * self-contained operator group that ends in a newline, setting fill (rg) or stroke (RG) color
 * itself.
 */
using System.Text;

namespace DormeLor.Reports;

/// <summary>Jedna stránka: content stream s kreslicími operátory.</summary>
internal sealed class PdfPage
{
    public readonly StringBuilder Ops = new StringBuilder();
    public readonly double Width, Height;

    public PdfPage(double w, double h) { Width = w; Height = h; }

    private static string N(double v) => PdfDocument.N(v);

    /// <summary>Text s účařím na pozici (x, yBaseline), y se měří od horního okraje.</summary>
    public void Text(PdfFont f, double size, double x, double yBaseline, string s, double[] rgb)
    {
        if (string.IsNullOrEmpty(s)) return;
        // Tm sets an absolute text position every time, so no call depends on earlier text state.
        Ops.Append("BT ").Append(C(rgb)).Append(" rg /").Append(f.ResName).Append(' ').Append(N(size))
           .Append(" Tf 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(Height - yBaseline)).Append(" Tm ")
           .Append(f.Encode(s)).Append(" Tj ET\n");
    }
    public void TextRight(PdfFont f, double size, double xRight, double yBaseline, string s, double[] rgb)
        => Text(f, size, xRight - f.Width(s, size), yBaseline, s, rgb);
    public void FillRect(double x, double y, double w, double h, double[] rgb)
        => Ops.Append(C(rgb)).Append(" rg ").Append(N(x)).Append(' ').Append(N(Height - y - h)).Append(' ')
              .Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
    public void StrokeRect(double x, double y, double w, double h, double[] rgb, double lw)
        => Ops.Append(C(rgb)).Append(" RG ").Append(N(lw)).Append(" w ").Append(N(x)).Append(' ')
              .Append(N(Height - y - h)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re S\n");
    public void Line(double x1, double y1, double x2, double y2, double[] rgb, double lw)
        => Ops.Append(C(rgb)).Append(" RG ").Append(N(lw)).Append(" w ").Append(N(x1)).Append(' ')
              .Append(N(Height - y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(Height - y2)).Append(" l S\n");
    public void Raw(string ops) => Ops.Append(ops).Append('\n');

    /// <summary>
    /// rgb must hold at least three components, which PDF color operators read in the range 0 to 1.
    /// </summary>
    private static string C(double[] rgb) => N(rgb[0]) + " " + N(rgb[1]) + " " + N(rgb[2]);
}
