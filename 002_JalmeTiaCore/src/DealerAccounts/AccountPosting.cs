namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// One entry in a dealer's account: a charge ("rent, part one, May") or a payment, with its lines.
/// </summary>
public sealed record AccountPosting(
    System.Guid Id,
    string DealerCode,
    System.DateOnly On,
    PostedBy By,
    string? Note,
    IReadOnlyList<AccountLine> Lines)
{
    /// <summary>
    /// Posting identity for idempotency. Normally long key describing the charge (for example:
    /// "rent:3C4D0A8A-6F11-4E0D-9A5E-...:EXPORTS:2026-03:1").
    /// </summary>
    public string? Key { get; init; }

    /// <summary>
    /// Refers back to the posting this one cancels.
    /// </summary>
    public System.Guid? Reverses { get; init; }

    /// <summary>
    /// The facts behind a settlement, set by the credit that hands the dealer a settlement. Null on
    /// every other posting.
    /// </summary>
    public SettlementFacts? Settlement { get; init; }

    /// <summary>
    /// The posting's place in the global order, used to merge entries from several tills; without
    /// it set, every posting holds the default order and all tie.
    /// </summary>
    public EntryOrder Order { get; init; }

    /// <summary>
    /// What this posting changes what the dealer owes by: its lines' effects added up.
    /// </summary>
    public decimal BalanceEffect => Lines.Sum(l => l.BalanceEffect);

    /// <summary>
    /// What this posting changes what a dealer holds by: its lines' effects added up.
    /// </summary>
    public decimal DepositEffect => Lines.Sum(l => l.DepositEffect);

    /// <summary>
    /// "Shop rent, May; electric, May" or what was posted if nothing.
    /// </summary>
    public string Summary =>
        Lines.Count > 0 ? string.Join("; ", Lines.Select(l => l.Description)) : Note ?? "(nothing)";

    /// <summary>
    /// A posting negating this one: every line the opposite way and marked as a reversal, on
    /// <paramref name="on"/>, keyed to this posting and referring back to it.
    /// </summary>
    public AccountPosting ReversedBy(System.Guid id, System.DateOnly on, PostedBy by, string? note) =>
        new(id, DealerCode, on, by, note, [.. Lines.Select(l => l.Negated() with
            { Description = "Reversal: " + l.Description })])
        {
            // Keyed by the reversed posting's id, so a repeated reversal of the same posting
            // carries the same key and cannot cancel it twice.
            Key = "reverse:" + Id.ToString("D"),
            Reverses = Id,
        };
}
