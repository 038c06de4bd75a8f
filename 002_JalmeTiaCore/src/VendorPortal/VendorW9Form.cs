using System.Globalization;
using System.Text.Json;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// A W-9 a vendor has sent the store, in the only shape the IRS's W-9
/// is printed in: <b>the boxes, with what is written in each one.</b>
/// <i>Fidelity is the design.</i>
///
/// <para>The checks are about shape. The form's own shape is one W-9 box
/// per line, a state written in two capitals, and a ZIP code the post
/// office writes. The TIN's own shape is nine digits, an SSN the SSA
/// could issue, or an EIN that starts with a campus prefix that exists.
/// Its text never shows the TIN.</para>
/// </summary>
public sealed record VendorW9Form(
    Guid VendorId,
    string? Name,
    string? BusinessName,
    string? Classification,
    string? OtherClassification,
    bool ForeignPartners,
    string? ExemptPayeeCode,
    string? FatcaCode,
    string? Address,
    string? City,
    string? State,
    string? Zip,
    string? TinKind,
    string? Tin,
    bool Certified,
    bool BackupWithholding,
    string? Signature,
    string? SignedOn)
{
    /// <summary>The W-9's own box list - the vendor's own words in, the
    /// form's own go back out.</summary>
    public static IReadOnlyDictionary<string, TaxClassification> Classifications { get; } =
        new Dictionary<string, TaxClassification>(StringComparer.Ordinal)
        {
            ["individual"] = TaxClassification.Individual,
            ["c-corporation"] = TaxClassification.CCorporation,
            ["s-corporation"] = TaxClassification.SCorporation,
            ["partnership"] = TaxClassification.Partnership,
            ["trust-estate"] = TaxClassification.TrustEstate,
            ["llc-c"] = TaxClassification.LlcC,
            ["llc-s"] = TaxClassification.LlcS,
            ["llc-p"] = TaxClassification.LlcP,
            ["other"] = TaxClassification.Other,
        };

    /// <summary>The form's text. It leaves the tax ID out.</summary>
    public override string ToString() => "W-9 of " + Name + " (tax ID withheld)";

    /// <summary>
    /// Says why the form cannot be taken as filed for <paramref name="vendorId"/>
    /// on <paramref name="submittedOn"/>. Returns null when it can be taken.
    /// </summary>
    public string? Problem(Guid vendorId, DateOnly submittedOn)
    {
        // This comes first, so a form filed under the wrong vendor is refused before any of its
        // boxes are looked at.
        if (VendorId != vendorId) return "It was filed for another vendor than the one it came under.";

        // The two lines the name may be on. Line 1 is required and line 2
        // is not. Each one has a length limit.
        if (BadLine(Name, 120, true) || BadLine(BusinessName, 120))
        {
            return "The name (line 1 or 2) is missing or too long.";
        }

        // A missing classification is looked up as an empty key, which the map never holds, so it
        // fails here; the match is ordinal, so "Individual" fails too.
        if (!Classifications.TryGetValue(Classification ?? string.Empty, out TaxClassification kind))
        {
            return "The tax classification (line 3a) is not one of the W-9's.";
        }

        // Only Other has a written classification, and Other must have one.
        if (kind == TaxClassification.Other ? BadLine(OtherClassification, 60, true) : OtherClassification is { Length: > 0 })
        {
            return "Line 3a's Other needs what it is - and only Other has it.";
        }

        // The code is a plain number from 1 to 13. It has no sign and no
        // leading zeros.
        if (ExemptPayeeCode is { Length: > 0 } payee
            && (!int.TryParse(payee, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
                || code is < 1 or > 13
                || payee != code.ToString(CultureInfo.InvariantCulture)))
        {
            return "The exempt payee code (line 4) is a number from 1 to 13.";
        }

        // One capital letter from A to M.
        if (FatcaCode is { Length: > 0 } fatca
            && (fatca.Length != 1 || fatca[0] is < 'A' or > 'M'))
        {
            return "The FATCA exemption code (line 4) is a letter from A to M.";
        }

        // State must be exactly two ASCII capitals and Zip five digits or ten characters as
        // 12345-6789; the digit test skips index 5 so the hyphen is checked alone, and a
        // five-character Zip has no index 5 to skip.
        if (BadLine(Address, 120, true) || BadLine(City, 80, true) || State is not { Length: 2 }
            || State!.Any(c => !char.IsAsciiLetterUpper(c))
            || Zip is not ({ Length: 5 } or { Length: 10 })
            || Zip.Where((_, i) => i != 5).Any(c => !char.IsAsciiDigit(c))
            || (Zip.Length == 10 && Zip[5] != '-'))
        {
            return "The address (lines 5 and 6) is missing, or the state or ZIP code is not written as the post office writes it.";
        }

        // The TIN is nine digits and a kind, and the shape tells the rest. An
        // SSN the SSA never issued mails a 1099 to a number nobody holds, so
        // this proves what it can by arithmetic. The kind must match the shape,
        // and an EIN must start the way an EIN starts.
        if (Kind is not { } tinKind
            || Tin is not { Length: 9 }
            || !Tin.All(char.IsAsciiDigit))
        {
            return "The tax ID (Part I) is not nine digits with its kind.";
        }

        // An EIN is judged only by its first two digits against EinPrefixes, compared as text so
        // "01" is not read as 1; every other kind goes to TaxId.Problem, and any message it
        // returns is swapped for the form's own.
        if (tinKind == TaxIdKind.Ein
                ? !EinPrefixes.Contains(Tin[..2])
                : TaxId.Problem(tinKind, Tin) is not null)
        {
            return tinKind == TaxIdKind.Ein
                ? "The EIN (Part I) does not start the way an EIN does."
                : "The Social Security number (Part I) is not one the SSA issues.";
        }

        // A ticked box with a blank or whitespace signature fails, the same as an unticked one.
        if (!Certified || BadLine(Signature, 120, true))
            return "The certification (Part II) is not ticked and signed.";

        // The date of signing is the date the W-9 was <i>made</i>, which
        // <i>is</i> the day it goes to the store. The clocks of the store
        // and the vendor may differ, so the date may be up to two days
        // before the day it was sent or one day after it.
        if (Signed is not { } signedOn
            || signedOn < submittedOn.AddDays(-2)
            || signedOn > submittedOn.AddDays(1))
        {
            return "The date beside the signature is not the day it was sent.";
        }
        // Every box has passed; BackupWithholding and ForeignPartners are not checked and may hold
        // either value.
        return null;
    }

    /// <summary>
    /// Whether a box's text is too long for the box, or missing or blank
    /// where the box is required.
    /// </summary>
    internal static bool BadLine(string? s, int max, bool required = false) =>
        s is null ? required : s.Length > max || required && s.Trim().Length == 0;

    /// <summary>
    /// The kind of tax ID in Part I, or nothing when the box reads one it
    /// does not have.
    /// </summary>
    public TaxIdKind? Kind => TinKind switch
    {
        "ssn" => TaxIdKind.Ssn,
        "ein" => TaxIdKind.Ein,
        _ => null,
    };

    /// <summary>
    /// The date beside the signature in the file's own shape - a date
    /// or nothing.
    /// </summary>
    public DateOnly? Signed =>
        DateOnly.TryParseExact(SignedOn, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                               DateTimeStyles.None, out DateOnly signed) ? signed : null;

    /// <summary>
    /// The two-digit campus prefixes that EINs may start with. They are kept
    /// as written text and compared ordinally.
    /// </summary>
    public static IReadOnlySet<string> EinPrefixes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "01", "02", "03", "04", "05", "06", "10", "11", "12", "13", "14", "15", "16", "20",
        "21", "22", "23", "24", "25", "26", "27", "30", "31", "32", "33", "34", "35", "36",
        "37", "38", "39", "40", "41", "42", "43", "44", "45", "46", "47", "48", "50", "51",
        "52", "53", "54", "55", "56", "57", "58", "59", "60", "61", "62", "63", "64", "65",
        "66", "67", "68", "71", "72", "73", "74", "75", "76", "77", "80", "81", "82", "83",
        "84", "85", "86", "87", "88", "90", "91", "92", "93", "94", "95", "98", "99",
    };

    /// <summary>
    /// How a submission is read back out of the store's file - the
    /// file's own JSON, by the property names this record was built
    /// under. Unmapped members are refused rather than skipped, so a file
    /// from a different shape of program reads as no W-9.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>The form as the file's JSON reads it: a file from a different shape of program reads as no W-9.</summary>
    public static VendorW9Form? Read(byte[] json)
    {
        // A member the record does not have, or JSON that is not a W-9 at all, throws
        // JsonException and reads as null. Options uses the web defaults, so property names match
        // without regard to case.
        try { return JsonSerializer.Deserialize<VendorW9Form>(json, Options); }
        catch (JsonException) { return null; }
    }
}
