/*
 * Compares two booth lists, both normalised first, and returns one readable line per difference:
 * booths in the newer list are matched to older ones by Id, then tenancies by Id, then tenancies
 * found only in the older list are reported as taken off.
 */
namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// Changes between two versions of the booth list, in plain words.
/// </summary>
public static class BoothChanges
{
    public static IReadOnlyList<string> Between(BoothList before, BoothList after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var was = before.Normalised();
        var now = after.Normalised();

        var changed = new List<string>();
        foreach (var booth in now.Booths)
        {
            var old = was.ById(booth.Id);
            if (old is null)
            {
                changed.Add(
                    $"booth {booth.Code} added, {Money.Format(booth.MonthlyRent)}/month" +
                    (booth.Active ? string.Empty : ", closed"));
                continue;
            }
            // The rename line names both codes; every later line for this booth uses the new code.
            if (old.Code != booth.Code)
                changed.Add($"booth {old.Code} renamed {booth.Code}");
            if (old.MonthlyRent != booth.MonthlyRent)
                changed.Add(
                    $"booth {booth.Code} rent {Money.Format(old.MonthlyRent)} to " +
                    $"{Money.Format(booth.MonthlyRent)}/month");
            if (old.Active != booth.Active)
                changed.Add($"booth {booth.Code} {(booth.Active ? "opened for rent" : "closed")}");
            if (old.Description != booth.Description)
                changed.Add($"booth {booth.Code} description changed");
        }

        // ToDictionary throws if two earlier tenancies share an Id.
        var oldById = was.Tenancies.ToDictionary(t => t.Id);
        foreach (var tenancy in now.Tenancies)
        {
            // Booth codes come from the newer list, so a tenancy moved to another booth is named
            // by its new booth.
            var stall = now.CodeOf(tenancy.BoothId);
            if (!oldById.TryGetValue(tenancy.Id, out var old))
            {
                changed.Add(
                    $"{tenancy.DealerCode} moves into {stall} from {BoothTenancy.Day(tenancy.MoveIn)}" +
                    (tenancy.MoveOut is { } out_ ? $", last day {BoothTenancy.Day(out_)}" : string.Empty));
                continue;
            }
            // A change of dealer, booth or move-in is reported as one replacement line showing
            // both date ranges, and the move-out comparison is skipped.
            if (old.DealerCode != tenancy.DealerCode || old.BoothId != tenancy.BoothId ||
                old.MoveIn != tenancy.MoveIn)
            {
                changed.Add(
                    $"{stall} rental changed from {old.DealerCode} {old.Dates} to " +
                    $"{tenancy.DealerCode} {tenancy.Dates}");
                continue;
            }
            // Only the move-out differs here: a new or changed date reads as moving out, a cleared
            // one as the move-out taken back.
            if (old.MoveOut != tenancy.MoveOut)
                changed.Add(
                    tenancy.MoveOut is { } out_
                    ? $"{tenancy.DealerCode} moves out of {stall}, last day {BoothTenancy.Day(out_)}"
                    : $"{tenancy.DealerCode}'s move-out from {stall} taken back");
        }
        foreach (var old in was.Tenancies
                               .Where(t => now.Tenancies.All(n => n.Id != t.Id)))
        {
            // The booth code is looked up in the older list, since the tenancy's booth may be gone
            // from the newer one.
            changed.Add($"{was.CodeOf(old.BoothId)} rental of {old.DealerCode} {old.Dates} taken off the list");
        }

        return changed;
    }
}
