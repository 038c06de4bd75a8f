namespace JalmeTia.Core.Sales;

/// <summary>
/// A dealer's rent preferences and one payout pause. These are the rent rules the monthly run
/// reads, and the hold put on a dealer's payment until the paperwork is done.
/// </summary>
/// <remarks>
/// <b>Empty is not "no"</b>: every flag is null to mean <i>nothing is recorded</i>, and the
/// caller falls back to its own default.
/// </remarks>
/// <param name="AlwaysDeductRent">Charge the rent in any month of the year.</param>
/// <param name="SkipFirstMonthRent">Waive the first month's rent.</param>
/// <param name="HoldPayout">Set the dealer's payout aside, for example while a W-9 or an ID from a
/// new seller is missing.</param>
public sealed record DealerOptions(
    bool? AlwaysDeductRent = null,
    bool? SkipFirstMonthRent = null,
    bool? HoldPayout = null)
{
    /// <summary>No option flag recorded at all.</summary>
    public bool IsEmpty => AlwaysDeductRent is null && SkipFirstMonthRent is null &&
                           HoldPayout is null;

    /// <summary>The flags as written: null when nothing is recorded, otherwise the record as it
    /// is.</summary>
    public DealerOptions? Normalised() => IsEmpty ? null : this;
}
