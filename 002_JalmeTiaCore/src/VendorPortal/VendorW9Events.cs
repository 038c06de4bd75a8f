/*
 * Defines two immutable event records for a vendor's W-9 tax certification: one carrying the
 * submitted form data and one recording whether a submission was accepted. The submitted tax ID is
 * held only in sealed form plus its last four digits. The received event can project itself onto a
 * dealer tax record, overwriting the identity and tax-ID fields and clearing the
 * other-classification text unless the classification is Other.
 */
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.VendorPortal;

public sealed record VendorW9Received(
    string SubmissionId,
    Guid VendorId,
    string VendorCode,
    string LegalName,
    string? BusinessName,
    TaxClassification Classification,
    string? OtherClassification,
    bool ForeignPartners,
    string? ExemptPayeeCode,
    string? FatcaCode,
    string Address,
    string City,
    string State,
    string Zip,
    TaxIdKind TaxIdKind,
    string SealedTaxId,
    string TaxIdLastFour,
    bool BackupWithholding,
    string Signature,
    DateOnly SignedOn,
    DateTimeOffset SubmittedAt,
    int Register,
    DateTimeOffset At)
{
    /// <summary>
    /// Built from the kind and last four digits alone, so display never touches the sealed value.
    /// </summary>
    public string MaskedTaxId => TaxId.Mask(TaxIdKind, TaxIdLastFour);

    public string AddressText => $"{Address}, {City} {State} {Zip}";

    /// <summary>Project the certification onto the dealer's tax file.</summary>
    public DealerTaxInfo ApplyTo(DealerTaxInfo? onFile, DateOnly received) =>
        (onFile ?? new DealerTaxInfo()) with
        {
            LegalName = LegalName,
            Classification = Classification,
            OtherClassification = Classification == TaxClassification.Other ? OtherClassification : null,
            TaxIdKind = TaxIdKind,
            SealedTaxId = SealedTaxId,
            TaxIdLastFour = TaxIdLastFour,
            W9Received = received,
        };

    /// <summary>
    /// Not written to JSON, so it must be assigned after deserialization if needed.
    /// </summary>
    [JsonIgnore]
    public EntryOrder Order { get; init; }
}

/// <summary>
/// Refers back to the received submission through SubmissionId and VendorId.
/// </summary>
public sealed record VendorW9Decision(
    string SubmissionId,
    Guid VendorId,
    string VendorCode,
    bool Accepted,
    string? Note,
    string By,
    bool AdminPinEntered,
    int Register,
    DateTimeOffset At);
