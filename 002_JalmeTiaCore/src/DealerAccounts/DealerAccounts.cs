using JalmeTia.Core.Checks;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>Late fees on overdue accounts.</summary>
public sealed record LateFeeSettings(
    bool On = false,
    decimal Amount = 10m,
    int GraceDays = 10,
    DateOnly? From = null);

/// <summary>The things the owner changes about running the list.</summary>
public sealed record DealerAccountSettings(int RentDay = 1, RentProration Proration = RentProration.ByDays)
{
    /// <summary>31 in the rent-day box — the last day of each month.</summary>
    public const int LastDayOfMonth = 31;

    /// <summary>The day of the month rent falls due (1–28, or 31 for the last day).</summary>
    public int RentDay { get; init; } = RentDay;

    /// <summary>How the rent for a part month is worked out.</summary>
    public RentProration Proration { get; init; } = Proration;

    /// <summary>Late fees on overdue accounts.</summary>
    public LateFeeSettings LateFees { get; init; } = new();

    /// <summary>Whether bank charges and other odd sums may be put straight on the ledger.</summary>
    public bool OneOffCharges { get; init; }

    /// <summary>Whether security deposits are tracked.</summary>
    public bool Deposits { get; init; }

    /// <summary>
    /// Defaults to the shared default vendor options when a file sets none.
    /// </summary>
    public VendorOptionSettings VendorOptions { get; init; } = VendorOptionSettings.Default;

    /// <summary>Whether advances are tracked.</summary>
    public bool Advances { get; init; }

    /// <summary>The firm's cheque books, as saved.</summary>
    public IReadOnlyList<CheckBook> CheckBooks { get; init; } = [];

    /// <summary>The cheque books in use, as <see cref="CheckBook.Of"/> makes them from <see cref="CheckBooks"/>.</summary>
    public IReadOnlyList<CheckBook> Books => CheckBook.Of(CheckBooks);

    /// <summary>The date late fees are worked out from; the earliest date when none is set.</summary>
    public DateOnly LateFeesFrom => LateFees.From ?? DateOnly.MinValue;

    /// <summary>How the firm's 1099s, from the year-end run, read.</summary>
    public Form1099Settings Form1099 { get; init; } = new();

    /// <summary>The first thing to correct before the settings are saved, or null when there is none.</summary>
    public string? Problem
    {
        // Checks run in a fixed order and stop at the first failure, so the owner corrects one
        // thing at a time.
        get
        {
            // 29 to 30 are refused because not every month has them, so the due date would shift;
            // 31 alone stands for the last day, so February rent falls on the 28th or 29th.
            if (RentDay is < 1 or > 28 and not LastDayOfMonth)
                return "Rent day must be from 1 to 28 (every month has those days), or the last day of the month.";
            // A fee with a fraction of a cent, such as 10.005, fails because it differs from its
            // rounded value, and so does a negative one; zero passes.
            if (LateFees.Amount < 0 || LateFees.Amount != Money.Round(LateFees.Amount))
                return "The late fee must be an amount in whole cents.";
            if (LateFees.GraceDays is < 0 or > 60)
                return "Grace days must be from 0 to 60.";
            // Form 1099 settings are checked before the cheque books, so only the first problem
            // shows and a later one appears after the earlier is corrected.
            return Form1099.Problem ?? CheckBook.Problem(Books);
        }
    }

    /// <summary>The settings a new file starts with.</summary>
    public static DealerAccountSettings Default { get; } = new();
}
