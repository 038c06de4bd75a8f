using JalmeTia.Core.Receipts;

namespace JalmeTia.Devices;

/// <summary>
/// A receipt printer sized by columns; the defaults below suit a 42-column device that prints
/// logos.
/// </summary>
public interface IReceiptPrinter : IDevice
{
    /// <summary>
    /// Failure is reported in the result, so a caller can offer the office-printer fallback.
    /// </summary>
    Task<DeviceResult> PrintAsync(Receipt receipt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Printable columns across at the reference text size.
    /// </summary>
    int CharactersPerLine => 42;

    /// <summary>The printable column count of <paramref name="size"/> on this
    /// device.</summary>
    int CharactersFor(ReceiptTextSize size) => ReceiptFont.Characters(CharactersPerLine, size, true);

    /// <summary>
    /// True when this printer prints a receipt's logo.
    /// </summary>
    bool PrintsLogo => true;
}
