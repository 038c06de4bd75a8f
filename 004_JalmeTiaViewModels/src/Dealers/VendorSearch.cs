using JalmeTia.Core;
using JalmeTia.Core.Sales;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// Dealer lookup that also finds a vendor by where they trade from: the dealer library holds the
/// vendors, the booth register holds who trades from a space.
/// </summary>
public static class VendorSearch
{
    /// <summary>
    /// Matches are ordered exact dealers first, then the rest sorted by code ignoring case; a
    /// dealer appears at most once, since exact codes are dropped from the second group.
    /// </summary>
    public static IReadOnlyList<Dealer> Find(RegisterServices services, string text)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Null text is treated as blank, and blank text returns the library's own search result
        // unchanged, with no booth lookup.
        string trimmed = text?.Trim() ?? string.Empty;
        IReadOnlyList<Dealer> direct = services.Dealers.Search(trimmed);
        if (trimmed.Length == 0)
        {
            return direct;
        }
        // Renters come from today's booth register, so the same text can match a different vendor
        // on another business day.
        IReadOnlySet<string> renters = services.Booths.Current().RentersOf(trimmed, BusinessDate.Today(services.Clock));
        // Direct matches are remembered so a renter already found by name is not added a second
        // time.
        HashSet<string> seen = direct.Select(d => d.Code).ToHashSet(Dealer.CodeComparer);
        // An exact dealer name or code always outranks a partial one: typing a vendor's full name commits
        // them.
        IReadOnlyList<Dealer> exact = Exactly(services, trimmed);
        HashSet<string> exactCodes = exact.Select(d => d.Code).ToHashSet(Dealer.CodeComparer);
        List<Dealer> ordered = [];
        ordered.AddRange(exact);
        // the renters of a matching space join the direct matches even when their own name does not match
        ordered.AddRange(direct.Concat(services.Dealers.Search(string.Empty).Where(d => renters.Contains(d.Code)
                 && !seen.Contains(d.Code)))
            .Where(d => !exactCodes.Contains(d.Code))
            .OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// The dealers that answer this text outright: whole identifier matches (the dealer name or code),
    /// plus the renter of a booth named *exactly*, so the renter can be found by where they trade.
    /// A partial booth code commits no one; it is only a spelling in progress.
    /// </summary>
    public static IReadOnlyList<Dealer> Exactly(RegisterServices services, string text)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The booth renter counts as an exact match only when the text names the booth in full; a
        // partial booth code gives null here.
        return Dealer.NamedExactly(services.Dealers.Search(string.Empty), text, BoothRenter(services, text));
    }

    /// <summary>
    /// The code of the dealer renting the booth named exactly <paramref name="text"/> today, or null when
    /// the text is blank or no dealer rents such a booth.
    /// </summary>
    public static string? BoothRenter(RegisterServices services, string text)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // The text is trimmed here as well because this method is public and may be called without
        // going through Find.
        return services.Booths.Current().TenantOn(text.Trim(), BusinessDate.Today(services.Clock))?.DealerCode;
    }
}
