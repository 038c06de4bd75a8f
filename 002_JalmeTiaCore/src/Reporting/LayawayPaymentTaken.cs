using JalmeTia.Core.Payments;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A down payment taken on a layaway. It is money in, tendered at a station the same way as a
/// sale's payment.
/// </summary>
/// <param name="At">When the down payment was taken.</param>
/// <param name="StationName">The station whose drawer it goes into.</param>
/// <param name="Layaway">The layaway it was taken on, by its number as printed on the receipt.</param>
/// <param name="Tender">The payment as made.</param>
/// <param name="Register">Which register's numbering it was taken on, printed on its receipt for reference.</param>
public sealed record LayawayPaymentTaken(
    DateTimeOffset At, string StationName, string Layaway, Tender Tender, int Register = 0)
{
    /// <summary>
    /// The business day its money counts under: the stamped day when there is one, otherwise
    /// the business date of <see cref="At"/> (records stored without the stamp read this way).
    /// </summary>
    public DateOnly Day => CountsOn ?? BusinessDate.Of(At);

    /// <summary>
    /// The business day whose totals this down payment counts in, when it was stamped with one;
    /// null when absent.
    /// </summary>
    public DateOnly? CountsOn { get; init; }
}
