using System.Globalization;
using System.Linq;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One copy of a 1099 as it was printed, put on record, so a later copy can be reprinted or
/// corrected however the data has changed since. Stamped with the issuer's station and user:
/// who printed the form and where.
///
/// <para>Only the last four digits of the tax ID are kept, together with the tax ID's kind: four
/// digits with no kind don't say which number they belong to.</para>
/// </summary>
/// <param name="Form">Which form was printed.</param>
/// <param name="VendorId">The vendor's card, when there is one.</param>
/// <param name="VendorCode">The account the statement was printed for.</param>
/// <param name="By">Who printed the form.</param>
/// <param name="AdminPinEntered">Whether the admin pin was entered for the print.</param>
/// <param name="Register">The station that printed the form.</param>
/// <param name="At">When the form was printed - the recipient copy's date.</param>
public sealed record Form1099Issued(Guid Id, int Year, Form1099Kind Form, Guid? VendorId,
    string VendorCode, decimal Amount, string LegalName, string? SecondName,
    TaxIdKind? TinKind, string? TinLastFour, IReadOnlyList<string> Address, bool Corrected,
    string How, string By, bool AdminPinEntered, int Register, DateTimeOffset At)
{
    /// <summary>The day the form was printed - the date of the recipient copy.</summary>
    public DateOnly On => DateOnly.FromDateTime(At.DateTime);

    /// <summary>Why this issue can't be put on record, or null when it can.</summary>
    public string? Problem => TinLastFour is { } digits && (digits.Length != 4 || !digits.All(char.IsAsciiDigit))
            ? "A 1099 issued keeps only the last four digits of the tax ID."
            : TinLastFour is null != TinKind is null
                ? "A 1099 issued keeps the tax ID's kind with its last four digits."
                : Year is < 2000 or > 2999 || string.IsNullOrWhiteSpace(VendorCode)
                        ? "A 1099 issued needs its year and the vendor."
                        : null;

    /// <summary>Put a form's issue on record, with a version-seven identifier taken from
    /// <paramref name="at"/>. The address is copied off the statement.</summary>
    public static Form1099Issued Of(Form1099Statement statement, Guid? vendorId, string how,
        string by, bool adminPinEntered, int register, DateTimeOffset at)
    {
        // A null statement would fail on its first member read below; throwing here names the
        // argument instead.
        ArgumentNullException.ThrowIfNull(statement);

        // The address is copied into a new list so the record keeps the lines as printed, whatever
        // later happens to the statement's own list. The identifier's time part comes from the
        // print time, so identifiers sort by when the copies were printed.
        return new(
            Guid.CreateVersion7(at), statement.Year, statement.Form.Kind, vendorId, statement.Account,
            statement.Amount, statement.LegalName, statement.SecondName, statement.TinKind,
            statement.TinLastFour, [.. statement.Address], statement.Corrected,
            how, by, adminPinEntered, register, at);
    }

    /// <summary>This issue, as it is read back - "[CORRECTED ]M/d/yyyy $amount".</summary>
    public string Said => (Corrected ? "CORRECTED " : string.Empty) + On.ToString("M/d/yyyy", CultureInfo.InvariantCulture) + ' ' + Money.Format(Amount);
}
