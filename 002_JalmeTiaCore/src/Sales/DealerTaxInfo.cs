namespace JalmeTia.Core.Sales;

/// <summary>
/// A dealer's tax details: what the dealer tells us, so we can keep the records the IRS wants.
/// These are the legal name as filed, the tax classification, and the tax identification number
/// (SSN or EIN). The number is kept sealed.
/// </summary>
/// <remarks>
/// <para>
/// The signed W-9 itself stays on paper. What the system keeps are the structured facts from it:
/// who, what classification, the tax ID and the date it was received. Those are what the 1099s
/// are worked from.
/// </para>
/// <para><b>The tax ID is sealed before it is stored.</b> <see cref="SealedTaxId"/> holds it only
/// in sealed form (see <see cref="TaxId"/>). <see cref="MaskedTaxId"/> is what a dealer sheet, a
/// worksheet pane or a log may show: the kind of number and the last four digits, never the
/// number.</para>
/// </remarks>
/// <param name="LegalName">The name as it is filed with the IRS on the W-9. For a trust, this is
/// the trust rather than a person. Null when no W-9 has come in.</param>
/// <param name="Classification">The classification ticked in box 3, as written: "C" corporation,
/// "S" corporation, "Partnership", "Trust/estate", or <see cref="TaxClassification.Other"/> with
/// <paramref name="OtherClassification"/> naming it. Null when it is unknown.</param>
/// <param name="SealedTaxId">The tax ID as the <see cref="TaxId"/> helpers seal it.</param>
/// <param name="TaxIdKind">Whether it is an SSN or an EIN. This is kept in the clear because it is
/// not a number.</param>
/// <param name="TaxIdLastFour">Its last four digits, the part that may be shown back.</param>
/// <param name="W9Received">The date the signed W-9 came back, to the day.</param>
/// <param name="SalesTaxLicense">The dealer's sales tax license number, if any.</param>
/// <param name="ExemptFrom1099">True when no 1099 is filed for this dealer, for example a
/// corporation for most services. Every rule has exceptions, so this is a fact to record rather
/// than something to infer from <paramref name="Classification"/>.</param>
/// <param name="ExemptReason">Why no 1099 is filed, as it will be written down.</param>
public sealed record DealerTaxInfo(
    string? LegalName = null,
    TaxClassification? Classification = null,
    string? OtherClassification = null,
    // ReSharper disable once InconsistentNaming
    TaxIdKind? TaxIdKind = null,
    string? SealedTaxId = null,
    string? TaxIdLastFour = null,
    DateOnly? W9Received = null,
    string? SalesTaxLicense = null,
    bool ExemptFrom1099 = false,
    string? ExemptReason = null)
{
    /// <summary>The longest sales tax license number accepted.</summary>
    public const int MaxLicenseLength = 20;

    /// <summary>Whether a tax ID is on file.</summary>
    public bool HasTaxId => SealedTaxId is { };

    /// <summary>The tax ID as it may be shown back: the kind and the last four, never the number.
    /// Null when none is on file.</summary>
    public string? MaskedTaxId => HasTaxId && TaxIdKind is { } kind && TaxIdLastFour is { } last
        ? TaxId.Mask(kind, last)
        : null;

    /// <summary>Whether anything is recorded about taxes for a dealer.</summary>
    public bool IsEmpty => !Classification.HasValue && !TaxIdKind.HasValue &&
                           SealedTaxId is not { } && TaxIdLastFour is not { } &&
                           !W9Received.HasValue && !ExemptFrom1099 &&
                           new[] { LegalName, OtherClassification, SalesTaxLicense, ExemptReason }
                               .All(string.IsNullOrWhiteSpace);

    /// <summary>The record tidied. Text is trimmed and blanks are dropped. The name of an OTHER
    /// classification is cleared unless OTHER is the classification. The license number is trimmed
    /// and upper-cased. The exemption reason is cleared when there is no exemption. Null when
    /// nothing is recorded.</summary>
    public DealerTaxInfo? Normalised()
    {
        // OtherClassification and ExemptReason are cleared when their flag is off, so a stale name
        // or reason never survives a change of classification or exemption.
        var cleaned = this with
        {
            LegalName = Dealer.Clean(LegalName),
            OtherClassification = Classification == TaxClassification.Other
                ? Dealer.Clean(OtherClassification)
                : null,
            SalesTaxLicense = Dealer.Clean(SalesTaxLicense)?.ToUpperInvariant(),
            ExemptReason = ExemptFrom1099 ? Dealer.Clean(ExemptReason) : null,
        };
        // IsEmpty is checked on the cleaned copy, so a record whose text was all blanks collapses
        // to null.
        return cleaned.IsEmpty ? null : cleaned;
    }

    /// <summary>What is wrong with these details, or null when they are consistent.</summary>
    public string? Problem()
    {
        // The sealed text is tested before the kind and last four, so an unsealed value is refused
        // even when its companions are present.
        if (SealedTaxId is { } sealedId)
        {
            if (!TaxId.LooksSealed(sealedId))
                return "A tax ID is only ever kept sealed under the company secrets key; this " +
                       "one is not, so it was not kept.";

            // Exactly four ASCII digits are required; "12a4" or a three-digit value fails, since
            // MaskedTaxId shows these digits back.
            if (TaxIdKind is null || TaxIdLastFour is not { Length: 4 } last ||
                !last.All(char.IsAsciiDigit))
            {
                return "A tax ID on file needs its kind (SSN or EIN) and its last four digits.";
            }
        }
        else if (TaxIdLastFour is { })
        {
            // Last four digits with no sealed ID would be shown by nothing and point to no number,
            // so this pairing is refused.
            return "There are last four digits of a tax ID but no tax ID.";
        }

        // Mirrors Normalised: Other needs its written name, and Normalised keeps that name only
        // under Other.
        if (Classification == TaxClassification.Other &&
            string.IsNullOrWhiteSpace(OtherClassification))
        {
            return "Say what the other tax classification is, as written on the W-9.";
        }

        // Mirrors Normalised, which drops the reason whenever there is no exemption.
        if (ExemptFrom1099 && string.IsNullOrWhiteSpace(ExemptReason))
            return "Say why no 1099 is filed for this vendor (for example: a corporation).";

        // Length and characters are judged after trimming, so surrounding spaces never count;
        // inner spaces pass here although the message names only letters, digits and dashes. A
        // 21-character licence fails.
        if (SalesTaxLicense is { } license &&
            (license.Trim().Length > MaxLicenseLength ||
             !license.Trim().All(static c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-')))
        {
            return "A sales tax license number is letters, digits and dashes, at most " +
                   $"{MaxLicenseLength}.";
        }

        // Checks run in a fixed order and only the first problem found is reported.
        return null;
    }

    /// <summary>A copy in which the sealed tax ID's text is replaced by a marker, so the copy
    /// carries no sealed value. The kind and the last four are not a number and stay.</summary>
    public DealerTaxInfo WithoutSealedText() =>
        this with { SealedTaxId = SealedTaxId is null ? null : "sealed" };

    /// <summary>Tax details as text. The tax ID is shown masked, and the sealed number is left
    /// out.</summary>
    public override string ToString() =>
        $"DealerTaxInfo {{ LegalName = {LegalName}, Classification = {Classification}, TaxId = " +
        $"{MaskedTaxId ?? "none"}, W9Received = {W9Received}, SalesTaxLicense = " +
        $"{SalesTaxLicense}, ExemptFrom1099 = {ExemptFrom1099} }}";
}
