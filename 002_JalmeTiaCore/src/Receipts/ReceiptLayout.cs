namespace JalmeTia.Core.Receipts;

/// <summary>
/// Rule is a line drawn across the receipt and carries no text.
/// </summary>
public enum ReceiptLineStyle
{
    Normal,
    Heading,
    Rule,
    Centred
}

/// <summary>
/// Text size is relative to the printer's normal font.
/// </summary>
public enum ReceiptTextSize
{
    Normal,
    Smaller,
    Larger
}
