using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Payments;

/// <summary>
/// Cash is the first member, so it is the default value, and Label's fallback arm names any
/// unlisted value "Cash".
/// </summary>
public enum TenderKind
{
    /// <summary>
    /// Reordering these members changes their numeric values, and that affects anything stored or
    /// compared by number.
    /// </summary>
    Cash,
    Card,
    Check,
    /// <summary>A gift card drawn on at the counter.</summary>
    GiftCard,
    /// <summary>Applied store credit: money a customer already holds against the mall.</summary>
    StoreCredit,
    /// <summary>Money taken toward a layaway balance.</summary>
    Layaway,
}

/// <summary>
/// A single slice of how a sale was paid. A sale can be paid with more than one
/// tender, so it is split into one or more tenders rather than treated as all-cash
/// or all-card.
/// </summary>
public sealed record Tender(TenderKind Kind, decimal Amount, string? CheckNumber = null, CardPayment? Card = null)
{
    /// <summary>
    /// What a refund tender taken on a separate card machine refunds, in place of a
    /// reference to a charge this station has.
    /// </summary>
    public const string SeparateMachineKey = "separate-card-machine";

    /// <summary>A card tender taken on a separate machine for <paramref name="amount"/>.</summary>
    public static Tender OnSeparateMachine(decimal amount) =>
        new(TenderKind.Card, amount) { SeparateMachine = true };

    /// <summary>A card tender that refunds <paramref name="amount"/>, taken on a separate machine.</summary>
    public static Tender RefundOnSeparateMachine(decimal amount) =>
        new(TenderKind.Card, -amount) { SeparateMachine = true, RefundOf = SeparateMachineKey };

    /// <summary>
    /// Brand, last four, and the processor's reference for a card tender. Null for cash and check.
    /// </summary>
    public CardPayment? Card { get; init; } = Card;

    /// <summary>What this tender refunds, when it is a refund; <see cref="SeparateMachineKey"/> for one taken on a separate machine.</summary>
    public string? RefundOf { get; init; }

    /// <summary>
    /// The stored-value account a gift card or applied store credit tender was drawn on.
    /// </summary>
    public StoredValueRef? StoredValue { get; init; }

    /// <summary>True for a card tender taken on a machine other than this station's terminal. See <see cref="SeparateMachineKey"/>.</summary>
    public bool SeparateMachine { get; init; }

    /// <summary>How this tender is named on a receipt.</summary>
    public string Label => Kind switch
    {
        TenderKind.Card => SeparateMachine ? "Card - separate machine" : Card?.Masked ?? "Card",
        TenderKind.Check => CheckNumber is null ? "Check" : $"Check #{CheckNumber}",
        TenderKind.GiftCard or TenderKind.StoreCredit => StoredValue?.Label ?? "Stored value",
        TenderKind.Layaway => "Layaway payments",
        _ => "Cash",
    };

    /// <summary>
    /// How this tender is named in the log: a stored-value tender by its account's log form,
    /// everything else by its <see cref="Label"/>.
    /// </summary>
    public string LogLabel => Kind is (TenderKind.GiftCard or TenderKind.StoreCredit)
        ? StoredValue?.ForLog ?? Label
        : Label;

    /// <summary>Whether this tender is paid in cash, by card or by check, rather than from stored value or toward a layaway.</summary>
    public bool IsMoney => Kind is (TenderKind.Cash or TenderKind.Card or TenderKind.Check);
}
