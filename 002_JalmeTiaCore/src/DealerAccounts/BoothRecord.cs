using System.Collections.Generic;
using System.Linq;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// A booth with the people tenting in it. The booth alone is the named space - its number
/// (see <see cref="Booth"/>), its rent - and a booth with nobody in it has no sales and owes
/// no rent, but it is still a row of its own. The tenancies are the people - one row while
/// one vendor holds the booth, more when renting passes between them.
/// </summary>
public sealed record BoothRecord(Booth Booth, IReadOnlyList<BoothTenancy> Tenancies)
{
    /// <summary>Whether two records hold the same booth and the same history of it.</summary>
    public bool SameAs(BoothRecord? other) =>
        other != null && Booth == other.Booth && Tenancies.SequenceEqual(other.Tenancies);
}

/// <summary>
/// Two or more booths holding one code (see <see cref="Booth.Code"/>). They are separate
/// booths, so they are listed and nothing mixes them.
/// </summary>
public sealed record BoothDuplicate(string Code, IReadOnlyList<Booth> Booths)
{
    /// <summary>The operator's words: the code and the count.</summary>
    public string Describe() =>
        $"Booth {Code} is on the list {Booths.Count} times - the two registers each added or renamed a booth to {Code} while " +
        "they were apart. They are separate booths, each with its own rent and vendors. Give one of them another code.";
}

/// <summary>
/// How much of a month's rent a vendor owes for his time inside it. A vendor who arrives or
/// leaves mid-month holds the booth for only part of that month.
/// </summary>
public static class RentFor
{
    /// <summary>What one vendor owes for a month.</summary>
    public static decimal Month(decimal monthlyRent, BoothTenancy tenancy, BillingMonth month, RentProration proration)
    {
        // A null tenancy throws here instead of failing later inside DaysIn.
        ArgumentNullException.ThrowIfNull(tenancy);
        // The count of days in the month that the tenancy covers. Zero means the vendor was not in
        // the booth at all that month.
        var days = tenancy.DaysIn(month);
        if (days == 0)
            return 0m;
        // A full month always bills the whole rent, whatever the proration setting, so proration
        // only ever applies to part months.
        if (days == month.Days)
            return monthlyRent;
        // Multiplying before dividing keeps precision until the single rounding. For example, rent
        // 300 for 10 of 30 days gives 300 * 10 / 30 = 100 before Money.Round. FullMonth bills the
        // whole rent for any part month, and None bills nothing.
        return proration switch
        {
            RentProration.FullMonth => monthlyRent,
            RentProration.None => 0m,
            _ => Money.Round(monthlyRent * days / month.Days)
        };
    }
}
