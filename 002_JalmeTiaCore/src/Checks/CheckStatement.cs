using JalmeTia.Core.DealerAccounts;
namespace JalmeTia.Core.Checks;
/// <summary>
///     What was taken from the dealer's sales and what the check to them is FOR: gross sales of
///     their products, the mall's commission, the net the dealer is owed, the card fees and other
///     deductions, and the check itself with what is still owed after it.
/// </summary>
/// <param name="StoreName">The store's name, as on every other document.</param>
/// <param name="Month">Which month this is a report of.</param>
/// <param name="Part">Which part of the month the statement covers.</param>
/// <param name="GrossSales">What the register recorded at the dealer's products' prices, before the commission.</param>
/// <param name="Commission">The mall's cut of <see cref="GrossSales" />.</param>
/// <param name="NetSales">
///     What the dealer is owed - <see cref="GrossSales" /> less the commission: the base the card
///     fees come off.
/// </param>
/// <param name="CardFee">What the terminals took of the card part of that.</param>
/// <param name="Deducted">What else was deducted from this month's check.</param>
/// <param name="Check">The amount to write.</param>
/// <param name="StillOwed">
///     What the books still say is due to the dealer for this month after the check.
/// </param>
public sealed record CheckStatement(
    string StoreName,
    BillingMonth Month,
    int Part,
    decimal GrossSales,
    decimal Commission,
    decimal NetSales,
    decimal CardFee,
    decimal Deducted,
    decimal Check,
    decimal StillOwed)
{
    /// <summary><c>true</c> for a check before the month has ended - an advance on the sales.</summary>
    public bool Advance { get; init; }
}
