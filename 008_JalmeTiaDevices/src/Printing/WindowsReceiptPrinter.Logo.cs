using JalmeTia.Core.Receipts;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

public sealed partial class WindowsReceiptPrinter
{
    /// <summary>
    /// Sends the receipt down this printer's road: drawn by the driver, or encoded here into
    /// ESC/POS with the logo when <see cref="PrintsLogo"/> is on. On the raw road a logo the
    /// raster cannot take is found before anything is sent, and the receipt goes again without it
    /// (<see cref="Plain"/>), with a log line saying why.
    /// </summary>
    private async Task PrintWithLogoAsync(string what, string jobName, Receipt receipt, CancellationToken cancellationToken)
    {
        if (_path != ReceiptPrintPath.RawEscPos)
        {
            await PrintSystem.PrintReceiptAsync(Job(jobName), receipt, Paper, cancellationToken).ConfigureAwait(false);
            return;
        }

        byte[] bytes;
        try
        {
            bytes = EscPos.Encode(_printLogo ? receipt : Plain(receipt), EscPos.LogoDots(Paper));
        }
        catch (ArgumentException problem) when (_printLogo && receipt.Logo is not null)
        {
            Log.Write(LogName, $"{what}: printed without the logo - {problem.Message}");
            bytes = EscPos.Encode(Plain(receipt));
        }

        await PrintSystem.SendRawAsync(Job(jobName), bytes, cancellationToken).ConfigureAwait(false);
    }
}
