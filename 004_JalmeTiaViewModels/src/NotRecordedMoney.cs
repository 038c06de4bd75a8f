using JalmeTia.Core.Receipts;
using JalmeTia.Data;

namespace JalmeTia.ViewModels;

/// <summary>
/// What a counter is told, printed and logged about card money that moved but could not be recorded.
/// </summary>
public static class NotRecordedMoney
{
    /// <summary>What a person is told when a recorded charge has been lost: charged once already, do not charge
    /// it again.</summary>
    public const string CardCharged =
        "Do not charge the card again. Where another register takes cards on the separate card machine, take it"
        + " there by card and press Enter at the amount without running the card; otherwise give the slip to the office.";

    /// <summary>What a person is told when a refund whose money moved has been lost: never credit the card again.</summary>
    public const string CardRefunded =
        "Do not refund the card again: no register can record a card refunded on another, so give the slip to the office.";

    /// <summary>
    /// What a person is told when the register stopped before the given thing could be recorded.
    /// </summary>
    public static string NotRecorded(RegisterRetiredException refused, string what)
    {
        ArgumentNullException.ThrowIfNull(refused);
        return $"NOT RECORDED. This register {refused.Cause.Happened} before this {what} could be recorded, so nothing was recorded here.";
    }

    /// <summary>
    /// Prints the slip that goes with the money, and says what happened and whether it needs attention.
    /// </summary>
    public static async Task<(string Message, bool Attention)> PrintAsync(RegisterServices services, Receipt slip)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(slip);
        // No printer means no slip, so the cashier is told to copy the screen and the result needs
        // attention.
        if (services.Devices.ReceiptPrinter.Status.State == JalmeTia.Devices.DeviceState.NotConfigured)
        {
            return ("No receipt printer is set up on this register, so no slip printed: write down what"
                + " is shown before you close this screen.", true);
        }

        JalmeTia.Devices.DeviceResult printed;
        try
        {
            printed = await services.Devices.ReceiptPrinter.PrintAsync(slip);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            printed = JalmeTia.Devices.DeviceResult.Failed("The printer failed unexpectedly (" + ex.Message + ").");
        }

        // The log line shows whether the print worked, with the slip's name and the printer's
        // message.
        services.Log.Write("Receipt printer", slip.Name + ": " + printed.Message, printed.Succeeded);
        // Attention is true only when the slip did not print.
        return printed.Succeeded
            ? ("The NOT RECORDED slip printed. Alt-P prints it again.", false)
            : ("The NOT RECORDED slip did not print: " + printed.Message + " Alt-P tries again; or write down what is shown.", true);
    }

    /// <summary>
    /// Leaves three tracks: the log with the refusal, the computer's security file, and the error log with what
    /// was handed over.
    /// </summary>
    public static void Record(RegisterServices services, string source, string line, string where, string said, Exception refused)
    {
        ArgumentNullException.ThrowIfNull(services);
        // All three tracks get the same line; the error log is skipped when the host has none.
        services.Log.Write(source, line, succeeded: false);
        services.RecordSecurity(line);
        services.Errors?.Write(where, said, refused);
    }
}
