using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

/// <summary>
/// A receipt print path that is fixed rather than taken from the settings.
/// </summary>
public interface IFixedReceiptPath
{
    /// <summary>
    /// Used in place of the receipt print path from the settings.
    /// </summary>
    ReceiptPrintPath Path { get; }
}
