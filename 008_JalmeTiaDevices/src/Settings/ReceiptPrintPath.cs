namespace JalmeTia.Devices.Settings;

/// <summary>
/// How receipts reach the printer.
/// </summary>
public enum ReceiptPrintPath
{
    /// <summary>The printer's Windows driver.</summary>
    WindowsDriver,
    /// <summary>Raw ESC/POS, written to the printer's queue.</summary>
    RawEscPos,
}
