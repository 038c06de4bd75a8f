using JalmeTia.Core.Sales;
namespace JalmeTia.Core.DealerAccounts;
/// <summary>
/// The booths and stands in the mall, and who rents them on which day. Read-only.
///
/// A booth has one tenant at a time, but the tenant can change from one day
/// to the next. Which booths a dealer holds on a day is derived from the
/// rentals: nothing is stored twice.
/// </summary>
public sealed record BoothList(IReadOnlyList<Booth> Booths, IReadOnlyList<BoothTenancy> Tenancies)
{
    /// <summary>No booths, and nobody holds one.</summary>
    public static BoothList Empty { get; } = new([], []);

    /// <summary>The visible booth or stand code, ignoring case.</summary>
    public Booth? Find(string? code)
        => Booths.Where(b => Booth.CodeComparer.Equals(b.Code, code?.Trim())).OrderBy(b => b.Id).FirstOrDefault();

    /// <summary>The booth with that stable id.</summary>
    public Booth? ById(Guid id) => Booths.FirstOrDefault(b => b.Id == id);

    /// <summary>The visible code for a booth id.</summary>
    public string CodeOf(Guid boothId) => ById(boothId)?.Code is { } code ? Booth.NormaliseCode(code) : "?";

    /// <summary>Versions by id, carried over by edits and normalising.</summary>
    public IReadOnlyDictionary<Guid, Guid> Versions { get; init; } = new Dictionary<Guid, Guid>();

    /// <summary>Every rental this dealer held, earliest first.</summary>
    public IReadOnlyList<BoothTenancy> For(string dealerCode)
        => [.. Tenancies
            .Where(t => Dealer.CodeComparer.Equals(t.DealerCode, dealerCode))
            .OrderBy(t => t.MoveIn)
            .ThenBy(t => CodeOf(t.BoothId), StringComparer.Ordinal)];

    /// <summary>The booths a dealer rents on that day.</summary>
    public IReadOnlyList<Booth> Of(string dealerCode, DateOnly day)
        => [.. For(dealerCode)
            .Where(t => t.Covers(day))
            .Select(t => ById(t.BoothId))
            .OfType<Booth>()];

    /// <summary>Who holds this booth on that day, if anyone.</summary>
    public BoothTenancy? TenantOn(Guid boothId, DateOnly day)
        => Tenancies.FirstOrDefault(t => t.BoothId == boothId && t.Covers(day));

    /// <summary>
    /// Who holds any booth whose code starts with the given text, on a day.
    ///
    /// A booth code names a place, not a dealer: one place can be rented by
    /// several dealers, so this gives the dealers who rent there.
    /// </summary>
    public IReadOnlySet<string> RentersOf(string? boothText, DateOnly day)
    {
        // Blank text gives an empty set on purpose, because StartsWith with an empty prefix would
        // match every booth and return every renter.
        var at = boothText?.Trim() ?? string.Empty;
        return at.Length == 0
            ? new HashSet<string>(Dealer.CodeComparer)
            : Booths.Where(b => b.Code.StartsWith(at, StringComparison.OrdinalIgnoreCase))
                .Select(b => TenantOn(b.Id, day)?.DealerCode)
                .OfType<string>()
                .ToHashSet(Dealer.CodeComparer);
    }

    /// <summary>Who holds a booth by code, on a day, if anyone.</summary>
    public BoothTenancy? TenantOn(string? boothCode, DateOnly day)
        => Find(boothCode) is { } booth ? TenantOn(booth.Id, day) : null;

    /// <summary>Every booth paired with its rentals, booth code first.</summary>
    public IReadOnlyList<BoothRecord> Records()
    {
        // Records come out normalised so that SameAs can compare rentals position by position and
        // get the same answer for the same data.
        var norm = Normalised();
        var byBooth = norm.Tenancies.ToLookup(t => t.BoothId);
        return [.. norm.Booths
            .Select(b => new BoothRecord(b, [.. byBooth[b.Id]]))];
    }

    /// <summary>Builds a booth list out of edited booths and their rentals.</summary>
    public static BoothList FromRecords(IEnumerable<BoothRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var byId = new Dictionary<Guid, BoothRecord>();
        // A later record with the same booth id replaces an earlier one. This is how With lets
        // edited records win over the current ones.
        foreach (var r in records) byId[r.Booth.Id] = r;
        return new BoothList(
            [.. byId.Values.Select(r => r.Booth)],
            [.. byId.Values.SelectMany(r => r.Tenancies.Select(t => t with { BoothId = r.Booth.Id }))]
        ).Normalised();
    }

    /// <summary>Booths whose record is new or changed since `before`.</summary>
    public IReadOnlyList<BoothRecord> ChangesFrom(BoothList before)
    {
        ArgumentNullException.ThrowIfNull(before);
        // ToDictionary throws if before holds the same booth id twice. Problem reports such lists,
        // so they should not reach this point.
        var was = before.Records().ToDictionary(r => r.Booth.Id);
        return [.. Records()
            .Where(r => !r.SameAs(was.GetValueOrDefault(r.Booth.Id)))];
    }

    /// <summary>Edited booths applied over the current ones (keeps versions).</summary>
    public BoothList With(IEnumerable<BoothRecord> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // FromRecords builds a new list without Versions, so they are copied across here.
        // Otherwise they would be lost on every edit.
        return FromRecords(Records().Concat(changes)) with { Versions = Versions };
    }

    /// <summary>Codes normalised, blank descriptions dropped, booths and rentals in a stable order.</summary>
    public BoothList Normalised()
    {
        var booths = Booths
            .Select(b => b with
            {
                Code = Booth.NormaliseCode(b.Code),
                Description = string.IsNullOrWhiteSpace(b.Description) ? null : b.Description.Trim(),
            })
            .OrderBy(b => b.Code, StringComparer.Ordinal).ThenBy(b => b.Id).ToList();
        // Grouping by id first stops ToDictionary throwing when an id appears twice. Problem
        // reports that case instead.
        var code = booths.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First().Code);
        IReadOnlyList<BoothTenancy> tenancies = [.. Tenancies
            .Select(t => t with { DealerCode = Dealer.NormaliseCode(t.DealerCode) })
            .OrderBy(t => code.GetValueOrDefault(t.BoothId, string.Empty), StringComparer.Ordinal)
            .ThenBy(t => t.BoothId).ThenBy(t => t.MoveIn).ThenBy(t => t.Id)];
        return new BoothList(booths, tenancies) { Versions = Versions };
    }

    /// <summary>Booth codes held by more than one booth once normalised.</summary>
    public IReadOnlyList<BoothDuplicate> Duplicates()
        => [.. Normalised().Booths
            .GroupBy(b => b.Code, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => new BoothDuplicate(g.Key, [.. g.OrderBy(b => b.Id)]))];

    /// <summary>
    /// The first booth code that `changes` names for one booth and another already
    /// holds, else null.
    ///
    /// Booths can be saved from more than one register and are merged record by
    /// record, so two different booths saved with one code would otherwise both
    /// be kept.
    /// </summary>
    public string? CodeClash(IEnumerable<BoothRecord> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // The changes are enumerated twice, in With and in the loop below, so they are read into a
        // collection once.
        var saving = changes as IReadOnlyCollection<BoothRecord>
            ?? [.. changes];
        var merged = With(saving).Booths;
        foreach (var booth in saving.Select(c => c.Booth))
        {
            var code = Booth.NormaliseCode(booth.Code);
            var was = ById(booth.Id);
            // A booth that keeps the code it already had is never blamed. Any clash it is part of
            // was not written by this save.
            if (was is not null && Booth.NormaliseCode(was.Code) == code) continue;
            // The merged list is normalised, so its codes compare directly with the normalised
            // code here.
            if (merged.Any(b => b.Id != booth.Id && b.Code == code))
                return $"There is already a booth {code} (it may have come from the other register). Give this one another code.";
        }
        return null;
    }

    /// <summary>
    /// Why this list is not coherent, or null if it is.
    ///
    /// With `before` (what it was edited from), a code held twice that was
    /// already held twice before is let stand: a clash is refused only if
    /// this save would write one. Ids must still be present and distinct.
    /// </summary>
    public string? Problem(BoothList? before = null)
    {
        var n = Normalised();
        // An all-empty id cannot tell booths apart, so it is refused before the duplicate-id
        // check.
        if (n.Booths.Any(b => b.Id == Guid.Empty))
            return "A booth has no id. Add it with Alt-A in Settings > Booths/Stands.";
        var sameId = n.Booths.GroupBy(b => b.Id).FirstOrDefault(g => g.Count() > 1);
        if (sameId is not null)
            return $"Booth {sameId.First().Code} is on the list twice.";
        foreach (var codeGroup in n.Booths.GroupBy(b => b.Code))
        {
            if (codeGroup.Key.Length == 0)
                return "Every booth needs a code.";
            if (codeGroup.Count() > 1)
            {
                // A duplicate code is let stand only if every booth holding it existed before with
                // that same code. One new or renamed holder makes the save write the clash.
                if (before is not null && !codeGroup.Any(b =>
                {
                    var was = before.ById(b.Id);
                    return was is null || Booth.NormaliseCode(was.Code) != b.Code;
                }))
                    continue;
                return $"Booth {codeGroup.Key} is on the list twice. Give one of them another code.";
            }
        }
        foreach (var booth in n.Booths)
            if (booth.MonthlyRent < 0 || booth.MonthlyRent != Money.Round(booth.MonthlyRent))
                return $"Booth {booth.Code}: the rent must be an amount in whole cents, not below zero.";
        foreach (var t in n.Tenancies)
        {
            if (n.ById(t.BoothId) is not { } booth)
                return $"There is no booth for {t.DealerCode} to be in.";
            if (t.DealerCode.Length == 0)
                return $"Booth {booth.Code}: a rental needs a vendor.";
            if (t.MoveOut is { } out_ && out_ < t.MoveIn)
                return $"Booth {booth.Code}: {t.DealerCode} moves out before they move in.";
        }
        foreach (var g in n.Tenancies.GroupBy(t => t.BoothId))
        {
            // Rentals are ordered by move-in, so checking each one against the one before it is
            // enough to find any overlap.
            var rentals = g.OrderBy(t => t.MoveIn).ToList();
            for (var i = 1; i < rentals.Count; i++)
            {
                var earlier = rentals[i - 1];
                // Move-out is inclusive, so a rental with no move-out overlaps every later one.
                // For example, moving out on the 5th clashes with a move-in on the 5th, but not
                // with one on the 6th.
                if (earlier.MoveOut is not { } out_ || out_ >= rentals[i].MoveIn)
                    return $"Booth {n.CodeOf(g.Key)} has {earlier.DealerCode} and {rentals[i].DealerCode} at the same time. " +
                        $"Give {earlier.DealerCode} a move-out day before {rentals[i].DealerCode} moves in.";
            }
        }
        // Rental ids must be unique across all booths, not only within one booth.
        var dup = n.Tenancies.GroupBy(t => t.Id).FirstOrDefault(g => g.Count() > 1);
        return dup is null ? null : $"A rental of booth {n.CodeOf(dup.First().BoothId)} is on the list twice.";
    }

    /// <summary>
    /// Every rental must name a dealer that exists, and a rental this edit
    /// adds must not be in a closed booth.
    /// `before` is what this edit started from.
    /// </summary>
    public string? ProblemFor(BoothList before, Func<string, bool> isDealer)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(isDealer);
        var n = Normalised();
        // Unknown dealers are reported before structural faults, so a blank or mistyped vendor is
        // named directly.
        foreach (var t in n.Tenancies)
            if (!isDealer(t.DealerCode))
                return $"Booth {n.CodeOf(t.BoothId)}: there is no vendor {(t.DealerCode.Length == 0 ? "(blank)" : t.DealerCode)}.";
        var structural = Problem(before);
        if (structural is not null) return structural;
        // Only rentals this edit adds are checked against closed booths. Rentals that already
        // existed can stay in a booth after it is closed.
        var known = before.Tenancies.Select(t => t.Id).ToHashSet();
        foreach (var t in n.Tenancies.Where(t => !known.Contains(t.Id)))
            if (n.ById(t.BoothId) is { Active: false } closed)
                return $"Booth {closed.Code} is closed. Open it for rent before moving {t.DealerCode} in.";
        return null;
    }

    /// <summary>
    /// Puts a dealer into a booth from a day on: the move-in half of moving
    /// them. The previous tenancy is NOT touched: deciding its last day is
    /// the other half (MoveOut). Fails if the booth is already taken that
    /// day or later, or closed.
    /// </summary>
    public (BoothList? List, string? Fault) MoveIn(Guid boothId, string? dealerCode, DateOnly day, Guid id)
    {
        var dealer = Dealer.NormaliseCode(dealerCode ?? string.Empty);
        if (ById(boothId) is not { } booth)
            return (null, "That booth is not on the list any more.");
        var code = Booth.NormaliseCode(booth.Code);
        if (!booth.Active)
            return (null, $"Booth {code} is closed. Open it for rent in Settings > Booths/Stands first.");
        // Any rental still running on the day, or starting later, blocks the move-in. A new rental
        // has no move-out, so it would overlap that rental.
        var taken = Tenancies
            .Where(t => t.BoothId == boothId && (t.MoveOut is not { } out_ || out_ >= day))
            .OrderBy(t => t.MoveIn)
            .FirstOrDefault();
        if (taken is not null)
        {
            // Two messages: one when the booth is rented on the day itself, with the first free
            // day if that rental has an end, and one when a future rental is in the way.
            var fault = taken.Covers(day)
                ? $"Booth {code} is rented to {taken.DealerCode} on {BoothTenancy.Day(day)}" +
                    (taken.MoveOut is { } until ? $" (until {BoothTenancy.Day(until)}): it is free from {BoothTenancy.Day(until.AddDays(1))}." : ".")
                : $"Booth {code} is taken by {taken.DealerCode} from {BoothTenancy.Day(taken.MoveIn)}.";
            return (null, fault);
        }
        var next = this with
        {
            Tenancies = Tenancies.Concat([new BoothTenancy(id, boothId, dealer, day, null)]).ToArray(),
        };
        // Checking against this list lets duplicate codes that already existed stand, so they do
        // not block an unrelated move-in.
        var problem = next.Problem(this);
        return problem is null ? (next, null) : (null, problem);
    }

    /// <summary>The move-in, found by the booth's visible code.</summary>
    public (BoothList? List, string? Fault) MoveIn(string? boothCode, string? dealerCode, DateOnly day, Guid id)
        => Find(boothCode) is { } booth
            ? MoveIn(booth.Id, dealerCode, day, id)
            : (null, $"There is no booth {Booth.NormaliseCode(boothCode ?? "")}.");

    /// <summary>
    /// Gives a rental its last day, so the same (or another) dealer can take
    /// the booth on the day after: the move-out half of moving a dealer.
    /// </summary>
    public (BoothList? List, string? Fault) MoveOut(Guid tenancyId, DateOnly lastDay)
    {
        if (Tenancies.FirstOrDefault(t => t.Id == tenancyId) is not { } t)
            return (null, "That rental is not on the list any more.");
        // A last day equal to the move-in day is allowed, which makes a one-day rental.
        if (lastDay < t.MoveIn)
            return (null, $"{t.DealerCode} moved into {CodeOf(t.BoothId)} on {BoothTenancy.Day(t.MoveIn)}: the last day " +
                "cannot be before that.");
        var next = this with
        {
            Tenancies = Tenancies
                .Select(x => x.Id == tenancyId ? x with { MoveOut = lastDay } : x)
                .ToArray(),
        };
        // Moving out can still fail here, for example if this list already had an overlap
        // somewhere else.
        var fault = next.Problem(this);
        return fault is null ? (next, null) : (null, fault);
    }
}
