using System.Text.Json;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Tax;

/// <summary>
/// The register's whole tax state: which profile, where the store is, how
/// everything it sells is treated, and the settings that tune the engine.
///
/// Replacing the profile or the location means building a new one - the value
/// never changes after that.
/// </summary>
public sealed class TaxSetup
{
    /// <summary>The authority of the single rate Flat() builds.</summary>
    public const string FlatAuthorityId = "SALES";

    /// <summary>
    /// The authority id for a rate taken from the invoice rather than the profile; nothing in this
    /// file sets it.
    /// </summary>
    public const string OverrideAuthorityId = "INVOICE-RATE";

    private TaxSetup(
        TaxProfile profile, TaxLocation? location, TaxZone? zone,
        IReadOnlyList<TaxCategory> categories, string defaultCategoryId,
        bool allowExemptSales, bool allowUnverifiedProfile,
        TaxProfileStamp? stamp = null)
    {
        // Stamp is assigned before the rates and FindProblem run, because FindProblem reads it
        // first to catch a stamp this version cannot read.
        Stamp = stamp;
        Profile = profile;
        Location = location;
        Zone = zone;
        Categories = categories;
        DefaultCategoryId = defaultCategoryId;
        AllowExemptSales = allowExemptSales;
        AllowUnverifiedProfile = allowUnverifiedProfile;

        // The rates the store is taxed at: the location's own rows, with a zone's
        // rate replacing the row for the same authority. Computed once here so the
        // figures on the screen and the receipt and the stored history all name the
        // same rates.
        var rates = new List<AppliedRate>();
        // Names of authorities whose location row has no percent and no zone row to replace it.
        // They become a Problem rather than being left out of LocationRates.
        var unset = new List<string>();
        if (location != null && !profile.NoSalesTax)
        {
            foreach (var entry in location.Rates)
            {
                // A zone row with a null Percent does not win: the ?? falls back to the location's
                // own percent, so the authority counts as unset only when both are null.
                var percent = zone?.Rates
                                  .FirstOrDefault(z => Same(z.Authority, entry.Authority))
                                  ?.Percent
                              ?? entry.Percent;

                // Skipping here keeps LocationRates free of null rates. Because Problem is then
                // set, the shorter list is never used for a sale.
                if (!percent.HasValue) { unset.Add(AuthorityName(entry.Authority)); continue; }

                rates.Add(new AppliedRate(entry.Authority, AuthorityName(entry.Authority),
                    percent.Value));
            }
        }
        // Empty when there is no location or the profile has no sales tax. LocationRatePercent is
        // then 0, which is harmless because Problem or NoSalesTax decides the sale first.
        LocationRates = rates;

        // A problem the person has to fix stops the till; the warnings are only read
        // by Settings to say what the profile did to the register.
        Problem = FindProblem(unset);
        // Warnings are worked out even when Problem is set, so Settings can show both at once.
        Warnings = FindWarnings();
    }

    public TaxProfile Profile { get; }

    /// <summary>Which profile file was stamped in the settings, or null on a register
    /// with no stamp.</summary>
    public TaxProfileStamp? Stamp { get; }

    /// <summary>Where the store is, or null when the profile has no sales tax or the
    /// location has not been set yet. In the second case Problem says the register
    /// cannot take a sale.</summary>
    public TaxLocation? Location { get; }

    /// <summary>The county, city or other district inside the location, or null.</summary>
    public TaxZone? Zone { get; }

    /// <summary>Every category the till sells against, tax free categories included.</summary>
    public IReadOnlyList<TaxCategory> Categories { get; }

    /// <summary>The category an unclassified item type sells against.</summary>
    public string DefaultCategoryId { get; }

    /// <summary>True when a sale may be exempted from tax.</summary>
    public bool AllowExemptSales { get; }

    /// <summary>True when the profile is explicitly allowed to be used although it is not
    /// Verified. Off, such a profile stops the till (Problem). A profile that is not
    /// installed is never allowed through.</summary>
    public bool AllowUnverifiedProfile { get; }

    /// <summary>The rates the store is taxed at, in the order they are added.</summary>
    public IReadOnlyList<AppliedRate> LocationRates { get; }

    /// <summary>The combined percent across those rates.</summary>
    public decimal LocationRatePercent => LocationRates.Sum(r => r.Percent);

    /// <summary>The location as the transaction records it: the location's name, with
    /// the zone's name after a comma when there is one.</summary>
    public string LocationName => Location == null
        ? "(no location)"
        : Zone == null ? Location.Name : Location.Name + ", " + Zone.Name;

    /// <summary>What is wrong that must be fixed before a sale, or null when the setup can
    /// take one. It stops the till rather than taking the register down.</summary>
    public string? Problem { get; }

    /// <summary>True when the register can total a sale.</summary>
    public bool CanSell => Problem == null;

    /// <summary>The reasons this setup may be quiet rather than right: the unverified-profile
    /// override, a category the profile does not list, a rule not yet confirmed. One line
    /// each, for Settings. Problems are not here; they are in Problem and they stop the till.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Build the setup a register uses, from what its settings point at. A stamp for
    /// another profile is dropped; a stamp that cannot be read gives an empty profile
    /// whose Problem stops the till.
    /// </summary>
    public static TaxSetup Resolve(TaxSettings settings, TaxProfileCatalog? catalog = null)
    {
        // The settings are required, but a missing catalog falls back to the built-in one.
        ArgumentNullException.ThrowIfNull(settings);

        catalog ??= TaxProfileCatalog.Builtin;

        // The stamp is meaningful only against the profile the settings point at now.
        // When the person has changed which state they run, the stamped file is for
        // the old one - so the stamp is dropped here rather than left to mislabel it.
        var stamp = settings.Stamp is { } s
                    && Same(s.Read?.Id ?? StampedId(s), settings.ProfileId)
                        ? s
                        : null;

        // A stamp this register cannot read must stop the till: the setup carries an
        // empty profile, and Problem is what the cashier sees. The override flag does
        // not reach past it.
        if (stamp is { Read: null })
        {
            // The override flag is passed in but cannot clear this: FindProblem checks the
            // unreadable stamp before it looks at AllowUnverifiedProfile.
            return new TaxSetup(
                new TaxProfile(settings.ProfileId, settings.ProfileId + " (stamped file not readable)",
                    false, null,
                    Array.Empty<TaxAuthority>(),
                    Array.Empty<TaxLocation>(),
                    Array.Empty<TaxCategoryRule>(),
                    TaxRounding.PerInvoice, false,
                    TaxTreatment.Taxable,
                    null, null, null, null),
                null, null,
                settings.CategoryList, settings.DefaultCategoryId,
                settings.AllowExemptSales, settings.AllowUnverifiedProfile,
                stamp);
        }

        // A readable stamp wins over the catalog. A register keeps the stamped copy of the profile
        // even when the built-in one has a different version.
        return With(settings, stamp?.Read ?? catalog.Find(settings.ProfileId), stamp);
    }

    /// <summary>
    /// Build a setup against a given profile. Separate from Resolve so a caller can ask
    /// "what would this profile do to this register".
    /// </summary>
    public static TaxSetup With(TaxSettings settings, TaxProfile? profile,
        TaxProfileStamp? stamp = null)
    {
        // A null profile is allowed and means the profile is not installed. A null settings is not
        // allowed.
        ArgumentNullException.ThrowIfNull(settings);

        if (profile == null)
            // The profile the settings point at is not installed: an empty one, which
            // Problem reports.
            profile = new TaxProfile(settings.ProfileId, settings.ProfileId + " (not installed)",
                false, null,
                Array.Empty<TaxAuthority>(),
                Array.Empty<TaxLocation>(),
                Array.Empty<TaxCategoryRule>(),
                TaxRounding.PerInvoice, false,
                TaxTreatment.Taxable,
                null, null, null, null);

        // An unknown or null LocationId gives a null location. Problem then asks where the store
        // is, unless the profile has no sales tax.
        var location = profile.Location(settings.LocationId);
        var zone = settings.ZoneId == null
            ? null
            : location?.ZoneList.FirstOrDefault(z => Same(z.Id, settings.ZoneId));

        // The first build is kept when it already has a Problem. That lets an earlier, more basic
        // problem show instead of the location question.
        var setup = new TaxSetup(profile, location, zone,
            settings.CategoryList, settings.DefaultCategoryId,
            settings.AllowExemptSales, settings.AllowUnverifiedProfile, stamp);

        // A zone that is not in the chosen location drops the location too, so the
        // register asks where the store is rather than selling without the zone's rate.
        return settings.ZoneId != null && zone == null && setup.Problem == null
            ? new TaxSetup(profile, null, null,
                settings.CategoryList, settings.DefaultCategoryId,
                settings.AllowExemptSales, settings.AllowUnverifiedProfile, stamp)
            : setup;
    }

    /// <summary>
    /// The profile id a stamped file says it is, or null when the file is not JSON or
    /// names no id.
    /// </summary>
    private static string? StampedId(TaxProfileStamp stamp)
    {
        // Only JsonException is caught. A stamp whose Profile is null would throw from Parse
        // instead of returning null.
        try
        {
            using var document = JsonDocument.Parse(stamp.Profile);
            // Ids are compared case-insensitively by the caller, so "ca" and "CA" both keep the
            // stamp.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("id", out var id)
                   && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The original single-rate model: one rate for everything, tips untaxed. The rate
    /// is the old 0-100 percent; anything out of range is rejected.
    /// </summary>
    public static TaxSetup Flat(decimal percent, bool allowExemptSales = false)
    {
        // A rate of 0 or 100 is accepted. For example, 7.25 becomes one SALES row at 7.25 percent.
        if (percent < 0 || percent > 100)
            throw new ArgumentOutOfRangeException(nameof(percent),
                "Tax rate must be between 0 and 100 percent.");

        var authority = new TaxAuthority(FlatAuthorityId, "Sales tax", TaxAuthorityLevel.State);
        // The flat profile is marked Verified, so it never needs the override. It has no category
        // rules, and because UnlistedCategory is Taxable, every category is charged the one rate.
        var profile = new TaxProfile("flat", "Single rate", true, null,
            [authority],
            [new TaxLocation("here", "This store",
                [new TaxRateEntry(FlatAuthorityId, percent)], null, null)],
            [],
            TaxRounding.PerInvoice, false,
            TaxTreatment.Taxable,
            null, null, null, null);

        // Locations[0] is always the "here" location built just above, so the setup never reports
        // a missing location.
        return new TaxSetup(profile, profile.Locations[0], null,
            TaxCategory.Defaults, "general", allowExemptSales, allowUnverifiedProfile: false);
    }

    // ────────────────────────────────────────────────────────────────────────────
    // Categories
    // ────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The category an item type sells against. A type with no category sells
    /// against the default one.
    /// </summary>
    public string CategoryForType(ItemType type)
    {
        // A type whose tax category is whitespace counts as unclassified, the same as a null type.
        return !string.IsNullOrWhiteSpace(type?.TaxCategory)
            ? type!.TaxCategory!
            : DefaultCategoryId;
    }

    /// <summary>The named category, or a plain one carrying the id.</summary>
    public TaxCategory Category(string id)
    {
        // A null id falls back to the default category before the lookup, so callers can pass an
        // unset category.
        id ??= DefaultCategoryId;
        // An unknown id still gets a category, named after its own id, so the reason text always
        // has a name to print.
        return Categories.FirstOrDefault(c => Same(c.Id, id)) ?? new TaxCategory(id, id);
    }

    /// <summary>How a line of a category is treated in this register's profile: what
    /// applies, why, and the reason in words for the drill-down.</summary>
    public (TaxReason Reason, string Text, IReadOnlyList<AppliedRate> Rates) Treat(
        string categoryId, TaxLineFacts line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var category = Category(categoryId);

        // A state with no sales tax taxes nothing.
        if (Profile.NoSalesTax)
            return (TaxReason.NoSalesTax, "no sales tax in " + Profile.Name, []);

        // The rule is looked up by the resolved category's id. For a category not in the list,
        // that is the id that was passed in.
        var rule = Profile.Rule(category.Id);

        // A category the profile never mentions follows the profile's rule for
        // unlisted categories.
        if (rule == null)
            return Profile.UnlistedCategory == TaxTreatment.Exempt
                ? (TaxReason.CategoryExempt, category.Name + ": exempt in " + Profile.Name, [])
                : (TaxReason.Taxable, category.Name + ": taxable", LocationRates);

        // The first condition that applies wins.
        var condition    = rule.ConditionList.FirstOrDefault(c => c.AppliesTo(line));
        // A matching condition overrides the rule's own treatment and its rates. The condition's
        // rates are used even when they are null.
        var treatment    = condition?.Then ?? rule.Treatment;
        var rates        = condition == null ? rule.Rates : condition.Rates;
        // Added to the reason text only when a condition decided the outcome, for example
        // "Clothing (under 110): exempt in ...".
        var because      = condition == null ? string.Empty : " (" + condition.Describe() + ")";

        switch (treatment)
        {
            // The reason tells a rule-level exemption apart from one decided by a condition, so
            // the drill-down can show which applied.
            case TaxTreatment.Exempt:
                return (condition == null ? TaxReason.CategoryExempt : TaxReason.ConditionExempt,
                    category.Name + because + ": exempt in " + Profile.Name, []);

            case TaxTreatment.OwnRate:
                return (TaxReason.OwnRate,
                    category.Name + because + ": taxed at its own rate", Applied(rates));

            // Taxable, and any other treatment, uses the store's location rates rather than the
            // rule's rates.
            default:
                return (TaxReason.Taxable, category.Name + because + ": taxable", LocationRates);
        }
    }

    /// <summary>Turn a rule's rates into AppliedRates, naming each from its authority.</summary>
    private IReadOnlyList<AppliedRate> Applied(IReadOnlyList<TaxRateEntry>? rates) =>
        [.. (rates ?? []).Select(r => new AppliedRate(r.Authority, AuthorityName(r.Authority), r.Percent ?? 0))];

    /// <summary>
    /// An authority the profile does not define is shown by its raw id.
    /// </summary>
    private string AuthorityName(string id) => Profile.Authority(id)?.Name ?? id;

    /// <summary>
    /// The problem, if any, in a fixed order: a stamp this version cannot read, a profile
    /// that is not installed, an unverified profile without the override, no location,
    /// then rates with no number. The first problem is the one shown.
    /// </summary>
    private string? FindProblem(List<string> missingRates)
    {
        // First: a stamp this version cannot read.
        if (Stamp is { Read: null })
            return "The " + Profile.Id + " tax file stamped in the settings cannot be read by"
                + " this version of the program. Update this register.";

        // A profile that names nothing at all and is not a state with no sales tax is
        // one that was never installed.
        if (Profile.Checked == null && Profile.Authorities.Count == 0
            && Profile.Locations.Count == 0 && !Profile.NoSalesTax)
            return "The tax profile " + Profile.Id + " is not installed on this register.";

        // This check comes after the not-installed one. An empty placeholder profile is
        // unverified, so without that order it would be reported as unverified, and the override
        // could let it through.
        if (!Profile.Verified && !AllowUnverifiedProfile)
            return "The " + Profile.Name + " tax profile is not verified. Its rates and rules have"
                + " not been checked against the state's own tax site, so it cannot be used for"
                + " real sales. Settings, Item types and tax has the override.";

        // A profile with no sales tax needs no location, because Treat taxes nothing for it.
        if (!Profile.NoSalesTax && Location == null)
            return "Choose where the store is in " + Profile.Name + " (Settings, Item types and tax).";

        // A rate the location names but this register has no number for. Treating it
        // as zero would be silent.
        if (missingRates.Count > 0)
            return "The " + Profile.Name + " tax profile has no rate yet for "
                + string.Join(", ", missingRates) + ".";

        // A rule, or one of its conditions, that taxes a line at its own rate but leaves
        // a rate without a number.
        var own = Profile.Categories
            .Where(r => r.Treatment == TaxTreatment.OwnRate &&
                        (r.Rates ?? []).Any(x => x.Percent == null) ||
                        r.ConditionList.Any(c => c.Then == TaxTreatment.OwnRate &&
                                                 (c.Rates ?? []).Any(x => x.Percent == null)))
            .Select(r => Category(r.Category).Name)
            .ToList();
        // Only the first problem is returned, so a missing own rate shows up only after every
        // earlier check has passed.
        return own.Count == 0 ? null
            : "The " + Profile.Name + " tax profile has no rate yet for " + string.Join(", ", own) + ".";
    }

    /// <summary>
    /// The quiet concerns: things a register can sell through but that Settings
    /// should say out loud, so a person knows which lines to double-check.
    /// </summary>
    private List<string> FindWarnings()
    {
        // Never null. An empty list means Settings has nothing to add.
        var warnings = new List<string>();

        // The named exception to the rule that nothing sells while the profile is
        // unverified: the override is on in Settings, so it is said out loud here.
        if (!Profile.Verified && AllowUnverifiedProfile)
            warnings.Add("The " + Profile.Name + " tax profile is NOT VERIFIED and is"
                + " being used anyway because the override is on. Do not ring up real"
                + " sales on it until a person has checked it against the state's tax site.");

        // The categories the profile does not list, or lists as not yet confirmed.
        foreach (var category in Categories)
        {
            var rule = Profile.Rule(category.Id);
            // A profile with no sales tax taxes no category, so its category notes would be
            // misleading.
            if (Profile.NoSalesTax) break;

            if (rule == null)
            {
                // This wording has to match Treat's handling of unlisted categories, so the
                // warning says what a sale will actually do.
                var how = Profile.UnlistedCategory == TaxTreatment.Exempt
                    ? "not taxed." : "taxed at the store's rate.";
                warnings.Add(category.Name + ": the " + Profile.Name + " profile does not list it,"
                    + " so it is " + how);
            }
            else if (rule.Status == TaxDataStatus.Verify)
                warnings.Add((category.Name + ": not confirmed from the state's tax site - check it. "
                    + rule.Note).TrimEnd());
        }

        return warnings;
    }

    /// <summary>
    /// Every id comparison in this class ignores case. Authority and zone ids therefore match
    /// whatever case the profile files use.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
