using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Receipts;

/// <summary>
/// A receipt, held as the lines it prints rather than as printer commands. The same lines serve
/// both the preview and the printed copy, at the receipt's width.
/// </summary>
public sealed record Receipt(InvoiceNumber Number, IReadOnlyList<ReceiptLine> Lines, int Width)
{
    /// <summary>
    /// A second reference a receipt can carry. A gift card slip uses its card label and sale
    /// (<see cref="GiftCardSlip"/>); a not-recorded slip uses its time (<see cref="NotRecordedSlip"/>).
    /// </summary>
    public string? Reference { get; init; }

    /// <summary>What this receipt is called: its reference if it has one, otherwise its number.</summary>
    public string Name => Reference ?? Number.ToString();

    /// <summary>A receipt with neither a number nor a reference is a test page, not a sale.</summary>
    public bool IsTestPage => Number == default && Reference is null;

    /// <summary>The picture printed above the lines, if any.</summary>
    public ReceiptLogo? Logo { get; init; }

    /// <summary>The font the lines were measured against, if known.</summary>
    public ReceiptFont? Font { get; init; }

    /// <summary>
    /// The lines as plain text. A rule becomes a row of dashes across the width, and headings and
    /// centred lines are centred. All other lines are kept as they are.
    /// </summary>
    public string ToPlainText() =>
        string.Join(
            Environment.NewLine,
            Lines.Select(l => l.Style switch
            {
                ReceiptLineStyle.Rule => new string('-', Width),
                ReceiptLineStyle.Heading or ReceiptLineStyle.Centred => Centre(l.Text, Width),
                _ => l.Text,
            }));

    /// <summary>
    /// The text is padded only on the left, and an odd gap leaves the extra space on the right. At
    /// width 42 a 9-character text gets 16 leading spaces.
    /// </summary>
    private static string Centre(string text, int width)
    {
        // A line as wide as the slip or wider is returned unchanged rather than cut.
        if (text.Length >= width)
        {
            return text;
        }

        var padding = (width - text.Length) / 2;
        return new string(' ', padding) + text;
    }
}
