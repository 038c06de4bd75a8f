/*
 * Three dealer payment terms; Standard deducts rent, charges the first month and prints checks.
 */
namespace JalmeTia.Core.DealerAccounts;

public sealed record VendorTerms(
    bool DeductRent,
    bool SkipFirstMonthRent,
    bool HoldPayout)
{
    public static VendorTerms Standard { get; } = new VendorTerms(
        DeductRent: true,
        SkipFirstMonthRent: false,
        HoldPayout: false);
}
