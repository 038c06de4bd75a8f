/*
 * Enumerations for a dealer's federal tax classification and which kind of tax ID is held.
 */
namespace JalmeTia.Core.Sales;

/// <summary>A dealer's federal tax classification.</summary>
public enum TaxClassification
{
    Individual,
    CCorporation,
    SCorporation,
    Partnership,
    TrustEstate,
    LlcC,
    LlcS,
    LlcP,
    Other
}

public enum TaxIdKind
{
    Ssn,
    Ein
}
