/*
 * Resolves each dealer's vendor terms from settings-wide defaults plus optional per-dealer
 * overrides. A VendorOption pairs a default with an On flag, and VendorOptionSettings holds three
 * of them, each seeded from VendorTerms.Standard. Its init setters swap any switched-off option
 * for one at the standard term. For reads the dealer's overrides into a VendorTerms, and
 * Differences labels where that dealer departs from the defaults.
 */
namespace JalmeTia.Core.DealerAccounts;

public sealed record VendorOption(bool Default)
{
    public bool On { get; init; } = true;

    /// <summary>
    /// A dealer's own setting wins; null, whether the dealer or its override is missing, falls back
    /// to Default.
    /// </summary>
    public bool For(bool? vendor) => vendor ?? Default;
}

public sealed record VendorOptionSettings
{
    /// Every option at the standard vendor terms.
    public static VendorOptionSettings Default { get; } = new();

    private readonly VendorOption _alwaysDeductRent = new(VendorTerms.Standard.DeductRent);
    private readonly VendorOption _skipFirstMonthRent = new(VendorTerms.Standard.SkipFirstMonthRent);
    private readonly VendorOption _holdPayout = new(VendorTerms.Standard.HoldPayout);

    public VendorOption AlwaysDeductRent
    {
        get => _alwaysDeductRent;
        // Options can be set only at construction, so a switched-off option is replaced before any
        // getter can return it.
        init => _alwaysDeductRent = Current(value, VendorTerms.Standard.DeductRent);
    }

    public VendorOption SkipFirstMonthRent
    {
        get => _skipFirstMonthRent;
        init => _skipFirstMonthRent = Current(value, VendorTerms.Standard.SkipFirstMonthRent);
    }

    public VendorOption HoldPayout
    {
        get => _holdPayout;
        init => _holdPayout = Current(value, VendorTerms.Standard.HoldPayout);
    }

    public VendorTerms For(Sales.Dealer? dealer) => new(
        AlwaysDeductRent.For(dealer?.Options?.AlwaysDeductRent),
        SkipFirstMonthRent.For(dealer?.Options?.SkipFirstMonthRent),
        HoldPayout.For(dealer?.Options?.HoldPayout));

    /// <summary>
    /// The baseline is For(null), the settings' defaults rather than VendorTerms.Standard, so a
    /// site-wide change produces no label; an empty list means no difference.
    /// </summary>
    public IReadOnlyList<string> Differences(Sales.Dealer? dealer)
    {
        VendorTerms terms = For(dealer);
        VendorTerms standard = For(null);
        var result = new List<string>();
        if (terms.DeductRent != standard.DeductRent) result.Add(terms.DeductRent ? "rent deducted" : "pays rent at register");
        if (terms.SkipFirstMonthRent != standard.SkipFirstMonthRent) result.Add(terms.SkipFirstMonthRent ? "1st month free" : "1st month charged");
        if (terms.HoldPayout != standard.HoldPayout) result.Add(terms.HoldPayout ? "payouts held" : "checks printed");
        return result;
    }

    /// An option that is switched off falls back to the standard term.
    private static VendorOption Current(VendorOption value, bool standard)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value.On ? value : new VendorOption(standard);
    }
}
