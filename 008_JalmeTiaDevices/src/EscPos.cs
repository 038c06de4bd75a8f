using System.Text;

using JalmeTia.Core.Receipts;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices;

/// <summary>Turns a <see cref="Receipt"/> into the bytes a thermal printer
/// understands (ESC/POS, Epson's command set).</summary>
public static class EscPos
{
    /// <summary>Rows of dots per <c>GS v 0</c> command. A long logo is sent in
    /// strips, because a printer's buffer is not guaranteed to hold a whole image.</summary>
    public const int RasterBand = 255;

    private const byte Esc = 27;
    private const byte Gs = 29;
    private const byte Lf = 10;

    /// <summary>Bytes for <paramref name="receipt"/>. <paramref name="dots"/>, when
    /// given, is the width of the logo in dots.</summary>
    public static byte[] Encode(Receipt receipt, int? dots = null)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        List<byte> bytes = [Esc, (byte)'@']; // initialise, put the font back

        if (receipt.Font?.Size == ReceiptTextSize.Smaller)
        {
            // Font B, the smaller one.
            bytes.AddRange([Esc, (byte)'M', 1]);
        }

        // The logo prints centred and in its own strip, ahead of everything.
        if (receipt.Logo is { } logo)
        {
            // An explicit dots argument wins; otherwise the logo takes the paper's full character
            // width, twelve dots per character.
            byte[] picture = Raster(logo, dots ?? LogoDots(OfficeReceipt.PaperFor(receipt)));
            bytes.AddRange([Esc, (byte)'a', 1]);
            bytes.AddRange(picture);
            // Alignment persists on the printer, so it is reset here or every following line would
            // print centred.
            bytes.AddRange([Esc, (byte)'a', 0, Lf]); // and the text back to the left
        }

        foreach (ReceiptLine line in receipt.Lines)
        {
            switch (line.Style)
            {
                case ReceiptLineStyle.Heading:
                    // Centre and bold are both switched off again after the line so the next line
                    // starts plain and left-aligned.
                    bytes.AddRange([Esc, (byte)'a', 1, Esc, (byte)'E', 1]);
                    bytes.AddRange(Ascii(line.Text));
                    bytes.AddRange([Lf, Esc, (byte)'E', 0, Esc, (byte)'a', 0]);
                    break;
                case ReceiptLineStyle.Centred:
                    bytes.AddRange([Esc, (byte)'a', 1]);
                    bytes.AddRange(Ascii(line.Text));
                    bytes.AddRange([Lf, Esc, (byte)'a', 0]);
                    break;
                case ReceiptLineStyle.Rule:
                    // A divider is as many dashes as the receipt is characters wide, so it spans
                    // the paper whatever the text says.
                    bytes.AddRange(Ascii(new string('-', receipt.Width)));
                    bytes.Add(Lf);
                    break;
                default:
                    bytes.AddRange(Ascii(line.Text));
                    bytes.Add(Lf);
                    break;
            }
        }

        // Three line feeds carry the last line past the cutter; GS V 66 0 then feeds nothing more
        // before cutting.
        bytes.AddRange([Lf, Lf, Lf, Gs, (byte)'V', 66, 0]); // feed past the cutter and cut
        return bytes.ToArray();
    }

    /// <summary>How many dots wide the logo is printed on this paper: twelve
    /// for every character a line of it holds.</summary>
    public static int LogoDots(ReceiptPaper paper)
    {
        ArgumentNullException.ThrowIfNull(paper);
        return paper.Characters * 12;
    }

    /// <summary>A receipt's logo as a <c>GS v 0</c> raster image: one
    /// command per at most <see cref="RasterBand"/> rows, width taken in
    /// bytes with the picture centred in them and any spare dots left white,
    /// and a 1 bit printing a dot.</summary>
    /// <remarks>The image is first fitted to <paramref name="dots"/>
    /// (<see cref="ReceiptLogo.FittedTo"/>).</remarks>
    public static byte[] Raster(ReceiptLogo logo, int dots)
    {
        ArgumentNullException.ThrowIfNull(logo);

        if (logo.Problem is { } problem)
        {
            throw new ArgumentException(problem, nameof(logo));
        }
        if (dots < 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(dots), dots, "The paper is narrower than one byte of dots.");
        }

        ReceiptLogo fitted = logo.FittedTo(dots);
        // Width is rounded up to whole bytes: a 300-dot logo takes 38 bytes (304 dots), leaving 4
        // spare.
        int rowBytes = (fitted.Width + 7) / 8;
        // The spare dots are split to centre the picture; with 4 spare it starts 2 dots in, and an
        // odd spare puts the extra dot on the right.
        int indent = (rowBytes * 8 - fitted.Width) / 2;
        var bytes = new List<byte>();

        // An image taller than RasterBand is cut into strips: 600 rows become commands of 255, 255
        // and 90 rows.
        for (int first = 0; first < fitted.Height; first += RasterBand)
        {
            int rows = Math.Min(RasterBand, fitted.Height - first);
            // Width in bytes and height in rows are each sent low byte first, then high byte, as
            // GS v 0 expects.
            bytes.AddRange(new byte[] { Gs, (byte)'v', 0x30, 0, (byte)(rowBytes % 256), (byte)(rowBytes / 256), (byte)(rows % 256), (byte)(rows / 256) });

            for (int y = first; y < first + rows; y++)
            {
                var row = new byte[rowBytes];

                for (int x = 0; x < fitted.Width; x++)
                {
                    if (fitted.IsBlack(x, y))
                    {
                        int dot = indent + x;
                        // The leftmost dot of each byte is its high bit, so dot 10 sets bit 0x20
                        // of byte 1.
                        row[dot / 8] |= (byte)(0x80 >> (dot % 8));
                    }
                }

                bytes.AddRange(row);
            }
        }

        return bytes.ToArray();
    }

    /// <summary>What <paramref name="bytes"/> say, one command per line, for
    /// the event log.</summary>
    /// <remarks>Only what this class writes is recognised; an unknown escape
    /// is listed as unknown and any other byte as text, so nothing vanishes
    /// from the record.</remarks>
    public static string Describe(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var text = new StringBuilder();
        var pending = new StringBuilder();

        // Plain text is gathered until a command interrupts it, so a run of characters becomes one
        // log line.
        void Flush()
        {
            if (pending.Length > 0)
            {
                text.Append("text \"").Append(pending).AppendLine("\"");
                pending.Clear();
            }
        }

        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];

            // A lone ESC as the last byte has no command after it and falls through to be logged
            // as text.
            if (b == Esc && i + 1 < bytes.Length)
            {
                Flush();
                char c = (char)bytes[i + 1];

                if (c == '@')
                {
                    text.AppendLine("ESC @      initialise");
                    i++;
                }
                else if (i + 2 < bytes.Length && c == 'M')
                {
                    // Only 1 is named font B; any other value is logged as font A.
                    text.AppendLine($"ESC M {bytes[i + 2]}    font {(bytes[i + 2] == 1 ? "B (smaller)" : "A")}");
                    i += 2;
                }
                else if (i + 2 < bytes.Length && (c == 'E' || c == 'a'))
                {
                    byte v = bytes[i + 2];
                    text.AppendLine(c == 'E'
                        ? $"ESC E {v}    bold {(v == 1 ? "on" : "off")}"
                        : $"ESC a {v}    align {(v == 1 ? "centre" : v == 2 ? "right" : "left")}");
                    i += 2;
                }
                else
                {
                    text.AppendLine($"ESC {c}      (unknown)");
                    i++;
                }
            }
            else if (b == Gs && i + 7 < bytes.Length && bytes[i + 1] == 'v' && bytes[i + 2] == 0x30)
            {
                Flush();
                int rowBytes = bytes[i + 4] + bytes[i + 5] * 256;
                int rows = bytes[i + 6] + bytes[i + 7] * 256;
                text.AppendLine($"GS v 0     logo, {rowBytes * 8} x {rows} dots");
                // The image's row bytes are skipped so the picture is never read as text; a short
                // or truncated image simply ends the loop.
                i += 7 + rowBytes * rows;
            }
            else if (b == Gs && i + 3 < bytes.Length && bytes[i + 1] == 'V')
            {
                Flush();
                text.AppendLine($"GS V {bytes[i + 2]} {bytes[i + 3]}  feed and cut");
                i += 3;
            }
            else if (b == Lf)
            {
                Flush();
                text.AppendLine("LF         new line");
            }
            else
            {
                // Each byte becomes one char, so non-ASCII bytes show as Latin-1 characters rather
                // than being decoded.
                pending.Append((char)b);
            }
        }

        Flush();
        return text.ToString();
    }

    /// <summary>ASCII, with anything printable-but-not-ASCII replaced: an
    /// ESC/POS printer whose code page does not match the text prints
    /// rubbish, so keep the receipt to characters that cannot go wrong.</summary>
    private static byte[] Ascii(string text) =>
        text.Select(c => c is >= (char)32 and <= (char)126 ? (byte)c : (byte)'?').ToArray();
}
