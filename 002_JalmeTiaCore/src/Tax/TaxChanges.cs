namespace JalmeTia.Core.Tax;

using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One time the tax settings were saved, on this register.
/// </summary>
/// <param name="Tax">
/// What was saved - the <b>settings</b>: which list is in use, the store's rates, the default
/// setup, every override.
/// </param>
/// <remarks>
/// <para>TAKE CARE: this is a log, not a gate. It records that a person saved new tax settings;
/// it does not and cannot record whether the state was right.</para>
/// </remarks>
public sealed record TaxSettingsSaved(DateTimeOffset At, int Register, TaxSettings Tax);

/// <summary>
/// One published rate change, recorded with where it was taken from.
/// </summary>
/// <remarks>
/// <para><see cref="From"/> is the old rate, <see cref="To"/> the new one, and
/// <see cref="File"/> the file it was taken from, when known.</para>
/// </remarks>
public sealed record TaxRateChange(
    DateTimeOffset At, int Register, string State, string? From, string To, string? File = null)
{
    /// <summary>One line in the settings and update windows.</summary>
    public string Describe() => string.Create(
        CultureInfo.InvariantCulture,
        $"{At.ToLocalTime():ddd d MMM yyyy h:mm tt}, register {Register}: {(From is null ? "set to " + To : From + " -> " + To)}" +
        $"{(File is null ? string.Empty : "; " + File)}");
}

/// <summary>
/// The tax file that was in use when the settings were saved, kept as its canonical text, with
/// when, by whom and why it was stamped.
/// </summary>
public sealed record TaxProfileStamp(string Profile, DateTimeOffset At, string By, TaxStampReason Reason = TaxStampReason.Chosen)
{
    /// <summary>
    /// Keyed by the stamped text with ordinal comparison, so every stamp with the same text shares
    /// one parse, including a failed one. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaxProfile?> Parsed = new(StringComparer.Ordinal);

    /// <summary>A stamp holding the canonical text of <paramref name="profile"/>.</summary>
    public static TaxProfileStamp Of(TaxProfile profile, DateTimeOffset at, string by, TaxStampReason reason) =>
        new(TaxProfileCatalog.Canonical(profile), at, by, reason);

    /// <summary>The stamped file, or null when its text cannot be read or is not well formed.</summary>
    [JsonIgnore]
    public TaxProfile? Read => Parsed.GetOrAdd(Profile, static text =>
    {
        // A file that parses but fails the structure check is cached as null too, so a stamp of a
        // file this program cannot use reads the same as one it cannot parse.
        try
        {
            var profile = TaxProfileCatalog.Parse(text);
            return TaxProfileCatalog.Structure(profile) is null ? profile : null;
        }
        catch (TaxProfileException)
        {
            return null;
        }
    });

    /// <summary>The stamped file's fingerprint, or "" when it cannot be read.</summary>
    [JsonIgnore]
    public string Fingerprint => Read is { } profile ? TaxProfileCatalog.Fingerprint(profile) : string.Empty;

    /// <summary>Whether this stamp holds exactly <paramref name="profile"/>.</summary>
    public bool Holds(TaxProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var read = Read;
        // Both sides are compared as canonical text, so two files that differ only in layout count
        // as the same file.
        return read is not null &&
               string.Equals(TaxProfileCatalog.Canonical(read), TaxProfileCatalog.Canonical(profile), StringComparison.Ordinal);
    }

    /// <summary>One line naming the file, when it was stamped and by whom.</summary>
    public string Describe()
    {
        // The name and date come from the parsed file; when it cannot be read the line still gives
        // when and by whom it was stamped.
        var what = Read is { } profile
            ? "the " + profile.Name + " tax file" + Checked(profile)
            : "a tax file this program cannot read";
        return string.Create(CultureInfo.InvariantCulture, $"{what}, stamped {At.ToLocalTime():ddd d MMM yyyy h:mm tt} by {By}");
    }

    /// <summary>" checked" and the file's date, or "" when it has none.</summary>
    public static string Checked(TaxProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.Checked is { } date
            ? " checked " + date.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : string.Empty;
    }
}

/// <summary>
/// An update that published a newer file for a state than the one in this store's settings.
/// </summary>
/// <remarks>
/// <para>The update never changes what a sale is taxed at: this program applies nothing, and the
/// settings stand until an admin applies the file in Settings.</para>
/// <para>A file for a different state than the one in this store's settings is NOT offered.</para>
/// </remarks>
public sealed record TaxProfileOffer(TaxProfile InUse, TaxProfile Offered, IReadOnlyList<string> Changes)
{
    /// <summary>The card's line: the offered file and its date, and the date of the one in use.</summary>
    public string Headline =>
        "A program update brought a newer " + Offered.Name + " tax file" + TaxProfileStamp.Checked(Offered) +
        "; the one in use was" + (InUse.Checked is null ? " not dated" : TaxProfileStamp.Checked(InUse)) + ".";
}

/// <summary>
/// What the state's newest file means for the store's settings: the differences, and the offer
/// when the update brought a newer file.
/// </summary>
public static class TaxProfileUpdates
{
    /// <summary>
    /// A different file for the store's state that is not older than the one in use, or null when
    /// there is nothing new for it.
    /// </summary>
    /// <param name="settings">The store's settings.</param>
    /// <param name="catalog">The in-use state file, when the caller has already loaded it.</param>
    public static TaxProfileOffer? Offer(TaxSettings settings, TaxProfileCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        catalog ??= TaxProfileCatalog.Builtin;
        var used = settings.Stamp?.Read;
        // The stamped file must be the state the settings name, in whatever case it is spelled.
        if (used is null || !string.Equals(used.Id, settings.ProfileId, StringComparison.OrdinalIgnoreCase)) return null;
        // A stamp holding exactly the catalog's file means the settings already use it, so there
        // is nothing to offer.
        if (catalog.Find(settings.ProfileId) is not { } offered || settings.Stamp!.Holds(offered)) return null;
        // A file with no date counts as the earliest possible, so an undated offered file is
        // skipped when the one in use is dated, and two undated files are still offered.
        if ((offered.Checked ?? DateOnly.MinValue) < (used.Checked ?? DateOnly.MinValue)) return null;
        return new TaxProfileOffer(used, offered, Differences(settings, used, offered));
    }

    /// <summary>The status bar's line of the update window (which shows them all), or "" for none.</summary>
    public static string StatusBar(TaxSettings settings, TaxProfileCatalog? catalog = null)
    {
        // The status bar line is built from the same offer as the window, so it appears exactly
        // when the window has an offer to show.
        var offer = Offer(settings, catalog);
        return offer is null
            ? string.Empty
            : "Tax: a program update brought a newer " + offer.Offered.Name +
              " tax file. It is not in use until an admin applies it in Settings (F12), Item types and tax.";
    }

    /// <summary>
    /// How the two tax files change what this store's sales are written with: the store's own rate,
    /// the rounding, the verification, and each category's treatment or rule.
    /// </summary>
    public static IReadOnlyList<string> Differences(TaxSettings settings, TaxProfile from, TaxProfile to)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        var before = TaxSetup.With(settings, from);
        var after = TaxSetup.With(settings, to);
        var lines = new List<string>();
        // Losing the store's place is reported instead of a rate change, because the rate after
        // would read as "no rate". A file with no sales tax needs no place, so it falls through to
        // the rate line.
        if (before.Location is not null && after.Location is null && !to.NoSalesTax)
            lines.Add("The new file has no " + before.LocationName + ": choose where the store is again after applying it.");
        else if (Rate(before) != Rate(after))
            lines.Add($"Sales tax at {after.LocationName}: {Rate(before)} -> {Rate(after)}.");
        if (from.Rounding != to.Rounding)
            lines.Add($"Rounding: {Words(from.Rounding)} -> {Words(to.Rounding)}.");
        else if (to.Rounding == TaxRounding.BracketTable && Json(from.Brackets) != Json(to.Brackets))
            lines.Add("The state's published tax table changed.");
        if (from.Verified != to.Verified)
            lines.Add(to.Verified ? "The new file is verified against the state's tax site." : "The new file is NOT VERIFIED.");
        foreach (var category in settings.CategoryList)
        {
            // Each category is treated with the same fixed line facts before and after, so any
            // difference comes from the files and not from the sale.
            var treated = before.Treat(category.Id, new TaxLineFacts(1, 0, 0)).Item2;
            var now = after.Treat(category.Id, new TaxLineFacts(1, 0, 0)).Item2;
            // A change in treatment is reported first; the rule is compared only when the
            // treatment stays the same, so one category gives at most one line.
            if (treated != now) lines.Add($"{treated} -> {now}.");
            else if (Json(from.Rule(category.Id)) != Json(to.Rule(category.Id)))
                lines.Add($"{category.Name}: its rule changed ({to.Rule(category.Id)?.Note ?? "see the file"}).");
        }

        // The list is never empty, so the window always has a line to show under the headline.
        if (lines.Count == 0) lines.Add("Nothing changes for this store's rates or rules - only notes, sources or other places in the state.");
        return lines;
    }

    /// <summary>
    /// Percent is written with up to four decimals and no trailing zeros: 7.25 reads as "7.25%",
    /// and 6.0 as "6%".
    /// </summary>
    private static string Rate(TaxSetup setup) => setup.Profile.NoSalesTax
        ? "no sales tax"
        : setup.LocationRates.Count == 0
            ? "no rate"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{setup.LocationRatePercent:0.####}% ({string.Join(" + ", setup.LocationRates.Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.AuthorityName} {r.Percent:0.####}%")))})");

    /// <summary>
    /// Any rounding other than these two named values is worded as rounding once on the sale.
    /// </summary>
    private static string Words(TaxRounding rounding) => rounding switch
    {
        TaxRounding.PerLine => "each line",
        TaxRounding.BracketTable => "the state's tax table",
        _ => "once on the sale",
    };

    private static string Json<T>(T value) => JsonSerializer.Serialize(value, TaxProfileCatalog.CanonicalOptions);
}
