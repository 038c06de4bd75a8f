using System.Text.RegularExpressions;
using JalmeTia.Core.Payments;

namespace JalmeTia.Core.Issues;

/// <summary>
/// Takes card numbers out of every issue report before it leaves the machine.
/// </summary>
/// <remarks>
/// Log lines also lose their e-mail addresses, so the log stays legible without them.
/// </remarks>
public sealed partial class IssueScrubber
{
    /// <summary>What an address was replaced with, so a log still reads.</summary>
    public const string AddressRemoved = "[address removed]";

    /// <summary>
    /// The lookbehind stops a match starting halfway through a longer local part, and the bounded
    /// repeats keep backtracking limited on long log lines.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.%+\-])[\w.%+\-]{1,64}@[\w\-]{1,63}(?:\.[\w\-]{1,63}){1,8}", RegexOptions.CultureInvariant)]
    internal static partial Regex EmailAddressPattern();

    /// <summary>
    /// One log line: the same scrub as a report, then addresses out too.
    /// </summary>
    public string ScrubLogLine(string line) => EmailAddressPattern().Replace(Scrub(line), AddressRemoved);

    /// <summary>Line-level: card numbers out of a free-text string.</summary>
    public string Scrub(string? text) => CardNumberFilter.Redact(text);

    /// <summary>A scrubbed copy - the original is never mutated.</summary>
    public IssueReport Scrub(IssueReport report)
    {
        // Every text field gets the card pass, so a new field added to the diagnostics has to be
        // added here too or it leaves unscrubbed.
        ArgumentNullException.ThrowIfNull(report);

        var d = report.Diagnostics;
        return report with
        {
            Text = Scrub(report.Text),
            Diagnostics = d with
            {
                StationName = Scrub(d.StationName),
                WindowsUser = Scrub(d.WindowsUser),
                AppVersion = Scrub(d.AppVersion),
                Build = Scrub(d.Build),
                Screen = Scrub(d.Screen),
                OpenInvoice = d.OpenInvoice is null ? null : Scrub(d.OpenInvoice),
                ReceiptPrinter = Scrub(d.ReceiptPrinter), LastReceiptPrint = d.LastReceiptPrint is null ? null : Scrub(d.LastReceiptPrint),
                CashDrawer = Scrub(d.CashDrawer),
                CardTerminal = Scrub(d.CardTerminal),
                // Both passes for the console log: a card number out, and the addresses out after it.
                LogTail = d.LogTail.Select(ScrubLogLine).ToList(),
            },
        };
    }

    /// <summary>
    /// Each device field is rebuilt through the card pass, and a null Detail stays null.
    /// </summary>
    private DeviceSnapshot Scrub(DeviceSnapshot device) => new(
        Scrub(device.Name),
        Scrub(device.State),
        Scrub(device.Message),
        device.Detail is null ? null : Scrub(device.Detail));
}
