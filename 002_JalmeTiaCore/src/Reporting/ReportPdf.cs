/*
 * Turns laid-out report pages into the bytes of a PDF file. Write fixes the object numbers up
 * front and has PdfFile append each object while recording its byte offset. Contents builds each
 * page's drawing commands in points, with the origin at the bottom. Text reaches the PDF only
 * through Literal, which maps it to single WinAnsi bytes and escapes it. Finish must come last,
 * since it writes the cross-reference table from the recorded offsets.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace JalmeTia.Core.Reporting;

/// <summary>Flatten layout to PDF.</summary>
public static class ReportPdf {
    /// <summary>
    /// Layout units (dips) are scaled by 0.75 to get PDF points, so a 1056-dip page height becomes
    /// 792 points.
    /// </summary>
    const double Points = .75;
    /// <summary>
    /// Advance widths in thousandths of the font size, indexed by character code minus 32 for space
    /// through tilde; Width uses 556 for any other character.
    /// </summary>
    static readonly int[] HelveticaWidths = [278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584];

    public static byte[] Write(ReportPages pages) {
        ArgumentNullException.ThrowIfNull(pages);
        var g = pages.Geometry;
        string title = pages.Pages.Count > 0 ? pages.Pages[0].Title : string.Empty;
        using var file = new PdfFile();
        // Fixed numbering: 1 is the catalog, 2 the page tree, 3 to 5 the fonts and 6 the info.
        // Page i takes 7 + 2i and its content stream takes the next number, so three pages use 7
        // to 12.
        const int first = 7, bold = 3, mono = 4, hel = 5;
        var pageRefs = string.Join(" ", pages.Pages.Select((_, i) => FormattableString.Invariant($"{first + 2 * i} 0 R")));
        file.Object(1, "<< /Type /Catalog /Pages 2 0 R >>");
        file.Object(2, FormattableString.Invariant($"<< /Type /Pages /Kids [{pageRefs}] /Count {pages.Pages.Count} /MediaBox [0 0 {N(g.Width * Points)} {N(g.Height * Points)}] >>"));
        file.Object(bold, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        file.Object(mono, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
        file.Object(hel, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        file.Object(6, $"<< /Title {Literal(title)} /Producer {Literal("GT-Mall-Manager")} >>");
        // Courier-Bold is added only when some line is bold, numbered just after the last content
        // stream (13 for three pages); 0 means absent and keeps /F4 out of the font list.
        int semiBold = pages.Pages.Any(p => p.Lines.Any(l => l.Bold)) ? first + 2 * pages.Pages.Count : 0;
        string fonts = "/F1 3 0 R /F2 4 0 R /F3 5 0 R" + (semiBold > 0 ? FormattableString.Invariant($" /F4 {semiBold} 0 R") : string.Empty);
        for (int i = 0; i < pages.Pages.Count; i++) {
            int page = first + 2 * i;
            file.Object(page, FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /Resources << /Font << {fonts} >> >> /Contents {page + 1} 0 R >>"));
            file.Stream(page + 1, Contents(pages.Pages[i], g));
        }
        if (semiBold > 0) file.Object(semiBold, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>");
        return file.Finish(1, 6);
    }

    /// <summary>
    /// Builds a download name from the title and day: characters outside the allowed set become
    /// spaces, so "Stock / Returns" gives "Stock Returns" plus the yyyy-MM-dd day and ".pdf". The
    /// name is cut to 80 characters, and an empty result becomes "Report".
    /// </summary>
    public static string FileName(string title, DateOnly day) {
        var safe = new StringBuilder();
        foreach (char c in title ?? string.Empty) safe.Append(char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '&' or '\'' or ',' or '(' or ')' ? c : ' ');
        var words = string.Join(' ', safe.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');
        if (words.Length > 80) words = words[..80].TrimEnd(' ', '.');
        return (words.Length == 0 ? "Report" : words) + " " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf";
    }

    static byte[] Contents(ReportPage page, PageGeometry g) {
        double height = g.Height * Points;
        // Flips layout y, which grows downward, into PDF y, which grows upward from the bottom
        // edge.
        double Y(double dips) => height - dips * Points;
        double left = g.Margin * Points;
        double right = (g.Width - g.Margin) * Points;
        var s = new StringBuilder();
        double titleSize = g.FontSize * 1.35 * Points;
        // The title uses F1 (Helvetica-Bold) but is measured with the regular widths scaled by
        // 1.06, then shortened with an ellipsis to fit between the margins.
        Text(s, "F1", titleSize, left, Y(g.Margin) - titleSize * .9, Fit(page.Title, titleSize * 1.06, right - left));
        double dividerY = Y(g.Margin + g.HeaderHeight - 6);
        Rule(s, left, right, dividerY);
        double size = g.FontSize * Points;
        for (int i = 0; i < page.Lines.Count; i++) {
            string line = page.Lines[i].Text;
            // Blank lines emit nothing but still use their index, so the next line keeps its slot
            // one LineHeight further down.
            if (line.Length > 0) Text(s, page.Lines[i].Bold ? "F4" : "F2", size, left, Y(g.Margin + g.HeaderHeight + i * g.LineHeight) - size * .8, line);
        }
        double footerTopDips = g.Height - g.Margin - g.FooterHeight + 4;
        Rule(s, left, right, Y(footerTopDips));
        double footerSize = g.FontSize * .9 * Points;
        // Right-aligns the footer by starting it its measured width to the left of the right
        // margin.
        Text(s, "F3", footerSize, right - Width(page.Footer) * footerSize, Y(footerTopDips + 5) - footerSize * .9, page.Footer);
        return Encoding.ASCII.GetBytes(s.ToString());
    }
    static void Text(StringBuilder s, string font, double size, double x, double y, string text) => s.Append(FormattableString.Invariant($"BT /{font} {N(size)} Tf {N(x)} {N(y)} Td {Literal(text)} Tj ET\n"));
    static void Rule(StringBuilder s, double from, double to, double y) => s.Append(FormattableString.Invariant($"{N(.75 * Points)} w {N(from)} {N(y)} m {N(to)} {N(y)} l S\n"));
    /// <summary>
    /// Uses at most two decimals and the invariant culture, and drops trailing zeros: 12.5 gives
    /// "12.5" and 3.0 gives "3".
    /// </summary>
    static string N(double value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
    static double Width(string text) => text.Sum(c => c is >= ' ' and <= '~' ? HelveticaWidths[c - 32] : 556) / 1000.0;
    static string Fit(string text, double size, double room) {
        if (Width(text) * size <= room) return text;
        string s = text;
        while (s.Length > 0 && (Width(s) + Width("...")) * size > room) s = s[..^1];
        return s.TrimEnd() + "...";
    }
    static string Literal(string text) {
        var s = new StringBuilder("(");
        foreach (char c in text) {
            byte b = WinAnsi(c);
            // Parentheses and backslash are escaped; other bytes outside 32 to 126 become
            // three-digit octal, so € (128) is written as \200.
            if (b is (byte)'(' or (byte)')' or (byte)'\\') s.Append('\\').Append((char)b);
            else if (b is < 32 or > 126) s.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else s.Append((char)b);
        }
        return s.Append(')').ToString();
    }
    /// <summary>
    /// Tab becomes a space, and other control or unmapped characters become '?'. ASCII and 160 to
    /// 255 keep their code, and a few typographic marks get their WinAnsi slots.
    /// </summary>
    static byte WinAnsi(char c) => c switch {
        < ' ' => c == '\t' ? (byte)' ' : (byte)'?', <= '~' => (byte)c, >= (char)160 and <= (char)255 => (byte)c,
        '€' => 128, '…' => 133, '‘' => 145, '’' => 146, '“' => 147, '”' => 148, '•' => 149, '–' => 150, '—' => 151, '™' => 153, _ => (byte)'?'
    };

    sealed class PdfFile : IDisposable {
        readonly MemoryStream _out = new();
        readonly SortedDictionary<int, long> _offsets = [];
        public PdfFile() { Ascii("%PDF-1.4\n"); _out.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); }
        /// <summary>
        /// Records where each object starts so Finish can list byte offsets; writing the same
        /// number twice keeps the later offset.
        /// </summary>
        public void Object(int number, string body) { _offsets[number] = _out.Position; Ascii(FormattableString.Invariant($"{number} 0 obj\n{body}\nendobj\n")); }
        public void Stream(int number, byte[] content) {
            byte[] compressed;
            // ZLibStream produces the zlib format that /FlateDecode expects; it is disposed before
            // ToArray so all compressed bytes are flushed, and leaveOpen keeps gz readable.
            using (var gz = new MemoryStream()) { using (var z = new ZLibStream(gz, CompressionLevel.Optimal, true)) z.Write(content); compressed = gz.ToArray(); }
            _offsets[number] = _out.Position;
            Ascii(FormattableString.Invariant($"{number} 0 obj\n<< /Length {compressed.Length} /Filter /FlateDecode >>\nstream\n"));
            _out.Write(compressed);
            Ascii("\nendstream\nendobj\n");
        }
        public byte[] Finish(int rootObject, int infoObject) {
            // The table covers 0 up to the highest number used; numbers never written get free
            // entries, so entries stay aligned with object numbers.
            int size = _offsets.Keys.Max() + 1;
            long xref = _out.Position;
            var x = new StringBuilder();
            x.Append(FormattableString.Invariant($"xref\n0 {size}\n0000000000 65535 f \n"));
            for (int i = 1; i < size; i++) x.Append(_offsets.TryGetValue(i, out long o) ? FormattableString.Invariant($"{o:D10} 00000 n \n") : "0000000000 65535 f \n");
            x.Append(FormattableString.Invariant($"trailer\n<< /Size {size} /Root {rootObject} 0 R /Info {infoObject} 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
            Ascii(x.ToString()); return _out.ToArray();
        }
        public void Dispose() => _out.Dispose();
        void Ascii(string text) => _out.Write(Encoding.ASCII.GetBytes(text));
    }
}
