using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Payments;

/// <summary>
/// <b>The behaviour account of a card terminal plugin: the few traits the till and the
/// reconciliation differ by, named in the plugin rather than switched on in every place that
/// needs them.</b>
/// </summary>
/// <param name="RefundsFromRegister"><c>true</c>: refunds to a card are sent from the register. <c>false</c>: they are typed into the card machine or given in cash.</param>
/// <param name="RechecksLostAnswers"><c>true</c>: a lost answer is asked about again before the next card attempt. <c>false</c>: it is settled by looking at the terminal.</param>
/// <param name="PartialApprovals">How an approval for less than the amount asked is handled.</param>
/// <param name="Fees">How a fee the terminal adds over the amount submitted is handled.</param>
/// <param name="HasTest">Whether the plugin offers a test pass against the real machine.</param>
public sealed record PaymentCapabilities(
    bool RefundsFromRegister,
    bool RechecksLostAnswers,
    PartialApprovalRule PartialApprovals,
    FeeRule Fees,
    bool HasTest)
{
    /// <summary>Whether the last card can be voided from the register.</summary>
    public bool VoidsFromRegister { get; init; }

    /// <summary>Whether the card batch can be closed with the Z report.</summary>
    public bool ClosesBatch { get; init; }

    /// <summary>The capabilities of a payment terminal plugin; <c>null</c> for any other plugin or one that states none.</summary>
    public static PaymentCapabilities? Of(IDevicePlugin plugin) =>
        plugin is IPaymentTerminalPlugin terminal && plugin.Kind == DeviceKind.PaymentTerminal ? terminal.Capabilities : null;

    /// <summary>The capabilities in words, one clause each.</summary>
    public string Describe()
    {
        // Refunds and lost answers always get a clause because each has a wording for both true
        // and false.
        var parts = new List<string>
        {
            RefundsFromRegister
                ? "Refunds to a card go from the register"
                : "Refunds to a card are not sent from the register (typed into the card machine, or given in cash)",
            RechecksLostAnswers
                ? "a lost answer is asked about again before the next card attempt"
                : "a lost answer is settled by looking at the terminal",
        };
        // Voids and batch closing are only mentioned when offered; their absence says nothing.
        if (VoidsFromRegister)
            parts.Add("the last card can be voided from the register");
        if (ClosesBatch)
            parts.Add("the card batch can be closed with the Z report");
        // Only the Voided and Kept rules are worded; any other rule, such as Never, adds no
        // clause.
        switch (PartialApprovals)
        {
            case PartialApprovalRule.Voided:
                parts.Add("an approval for less than asked is voided at once");
                break;
            case PartialApprovalRule.Kept:
                parts.Add("an approval for less than asked is kept and the rest is owed");
                break;
        }
        // Only SaidNotBooked and Booked are worded; any other fee rule, such as Never, adds no
        // clause.
        switch (Fees)
        {
            case FeeRule.SaidNotBooked:
                parts.Add("a fee the terminal adds is said and logged, not booked");
                break;
            case FeeRule.Booked:
                parts.Add("a fee the terminal adds is booked on the sale");
                break;
        }
        // The clauses are joined into one sentence: the first starts with a capital and the last
        // ends with a full stop.
        return string.Join("; ", parts) + ".";
    }

    /// <summary>No capability at all.</summary>
    public static PaymentCapabilities None { get; } = new(
        RefundsFromRegister: false,
        RechecksLostAnswers: false,
        PartialApprovals: PartialApprovalRule.Never,
        Fees: FeeRule.Never,
        HasTest: false);
}
