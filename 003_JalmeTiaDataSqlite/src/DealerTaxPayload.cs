using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What a dealer entry carries of the dealer's tax details. The tax ID travels only sealed, as
/// the dealer's record holds it.
/// </summary>
internal sealed record DealerTaxPayload(
    string? LegalName,
    TaxClassification? Classification,
    string? OtherClassification,
    TaxIdKind? TaxIdKind,
    string? SealedTaxId,
    string? TaxIdLastFour,
    DateOnly? W9Received,
    string? SalesTaxLicense,
    bool ExemptFrom1099,
    string? ExemptReason)
{
    public static DealerTaxPayload From(DealerTaxInfo t) =>
        new(t.LegalName, t.Classification, t.OtherClassification, t.TaxIdKind, t.SealedTaxId, t.TaxIdLastFour,
            t.W9Received, t.SalesTaxLicense, t.ExemptFrom1099, t.ExemptReason);

    public DealerTaxInfo ToTax() =>
        new(LegalName, Classification, OtherClassification, TaxIdKind, SealedTaxId, TaxIdLastFour,
            W9Received, SalesTaxLicense, ExemptFrom1099, ExemptReason);
}
