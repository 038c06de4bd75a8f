namespace JalmeTia.Core.Layaways;

/// <summary>
/// The store's rules for laying goods aside. They say whether layaways are on at all and the least
/// deposit as a percent of the total. They also set how many days a customer has to pay up and
/// pick the goods up, and what happens when a layaway is cancelled, with the fee as a percent.
/// Defaults: off, a 20% least deposit, 60 days, a full refund on cancellation, and a 10% fee.
/// </summary>
public sealed record LayawaySettings(
    bool On = false,
    decimal MinimumDepositPercent = 20m,
    int Days = 60,
    LayawayCancelPolicy Cancel = LayawayCancelPolicy.Refund,
    decimal FeePercent = 10m)
{
    /// <summary>
    /// What's wrong with the settings as given, or null if nothing is. The deposit must be a
    /// percent from 0 to 100, the layaway must run from 1 to 365 days, and the fee must be a
    /// percent from 0 to 100.
    /// </summary>
    public string? Problem
    {
        get
        {
            // Each check returns at once, so only the first problem found is reported.
            if (MinimumDepositPercent is < 0 or > 100)
            {
                return "The least deposit is a percent from 0 to 100.";
            }

            // A layaway must run at least one day, so its pickup date always comes after the day
            // it is opened.
            if (Days is < 1 or > 365)
            {
                return "A layaway runs from 1 to 365 days.";
            }

            return FeePercent is < 0 or > 100 ? "The cancellation fee is a percent from 0 to 100." : null;
        }
    }

    /// <summary>The least deposit a layaway of <paramref name="total"/> will be taken with, in dollars.</summary>
    public decimal MinimumDeposit(decimal total) => Money.Percent(total, MinimumDepositPercent);
}
