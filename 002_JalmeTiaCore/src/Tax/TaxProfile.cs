namespace JalmeTia.Core.Tax;

/// <summary>
/// What one place charges for one kind of thing, described exactly enough that
/// two people checking the same screen always agree.
/// </summary>
/// <remarks>
/// <para>
/// This is the part of JalmeTia that has to be right rather than merely
/// reasonable. A till that tags a granola bar 8% where the ordinance says 9% is
/// not buggy software, it is software that has been taught a tax that does not
/// exist and will reproduce that error at every customer it serves.
/// </para>
/// <para>
/// It describes every layer of tax at once, not one rate per place. A city sits
/// inside a county, a transit district and a state, and a basket that brushes
/// the boundary charges some of each. They are the same basket, so the layers
/// are named taxing bodies standing for one rate between them.
/// </para>
/// </remarks>
/// <param name="Rounding">
/// How the tax is rounded; per invoice unless the profile says otherwise.
/// </param>
/// <param name="NoSalesTax">
/// True for a jurisdiction with no general sales tax at all, where the correct
/// tax on any sale is zero. Such a profile needs no locations.
/// </param>
/// <param name="UnlistedCategory">
/// What an item the profile says nothing about is taken to be. Taxable is the
/// safe default for a GST regime, where the exempt list is the short one; it is
/// wrong for the many jurisdictions where only the listed items are taxed, and
/// a profile for one of those must say Exempt.
/// </param>
/// <param name="ReceiptNote">
/// The line that must appear for a zero-rated sale to be valid, where the law
/// requires one. Carried here because dropping it is a compliance failure and
/// the till has no other reason to know it exists.
/// </param>
/// <param name="Brackets">
/// Where each taxing body's displayed bands begin, for the bodies whose tax is
/// banded.
/// </param>
/// <param name="Todo">
/// What is not yet done to this profile, stated plainly.
/// </param>
public sealed record TaxProfile(
    string Id,
    string Name,
    bool Verified,
    DateOnly? Checked,
    IReadOnlyList<TaxAuthority> Authorities,
    IReadOnlyList<TaxLocation> Locations,
    IReadOnlyList<TaxCategoryRule> Categories,
    TaxRounding Rounding = TaxRounding.PerInvoice,
    bool NoSalesTax = false,
    TaxTreatment UnlistedCategory = TaxTreatment.Taxable,
    string? ReceiptNote = null,
    IReadOnlyList<TaxSource>? Sources = null,
    IReadOnlyList<string>? Todo = null,
    IReadOnlyList<TaxBracketTable>? Brackets = null)
{
    /// <summary>The displayed bands of one taxing body at one rate, or null for a
    /// body whose tax is not banded.</summary>
    public TaxBracketTable? BracketTable(string authorityId, decimal percent) =>
        Brackets?.FirstOrDefault(b =>
            string.Equals(b.Authority, authorityId, StringComparison.OrdinalIgnoreCase)
            && b.Percent == percent);

    /// <summary>The taxing body with this id, or null.</summary>
    public TaxAuthority? Authority(string id) =>
        Authorities.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The place with this id, or null.</summary>
    public TaxLocation? Location(string id) =>
        Locations.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The rule for this category, or null.</summary>
    public TaxCategoryRule? Rule(string category) =>
        Categories.FirstOrDefault(r => string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase));

    /// <summary>The name an operator is shown, flagged when it is not verified.</summary>
    public string DisplayName => Verified ? Name : $"{Name} (NOT VERIFIED)";
}

/// <summary>
/// The current profile could not be read, or described nothing coherent.
///
/// An exception rather than a result, deliberately: a till that cannot tell what
/// tax it should charge has a fault, and "here is some tax" is the failure the
/// whole of this exists to prevent.
/// </summary>
public sealed class TaxProfileException(string message, Exception? inner = null) : Exception(message, inner);
