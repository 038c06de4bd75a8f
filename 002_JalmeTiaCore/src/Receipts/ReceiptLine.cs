namespace JalmeTia.Core.Receipts;

/// <summary>
/// In plain text a Rule line's own text is ignored and becomes dashes across the width. Heading and
/// Centred lines both print centred.
/// </summary>
public enum ReceiptLineStyle
{
    Normal,
    Heading,
    Centred,
    Rule,
}

/// <summary>
/// One printed line, as a receipt stores it.
/// </summary>
public sealed record ReceiptLine(string Text, ReceiptLineStyle Style = ReceiptLineStyle.Normal);
