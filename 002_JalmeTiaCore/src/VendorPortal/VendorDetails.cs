using System;
using System.Linq;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// The part of a vendor record the vendor is allowed to edit: their address,
/// and the phone and email the vendor would rather be reached on.
///
/// Everything else on <see cref="Dealer"/> stays with the merchant.
/// </summary>
public sealed record VendorDetails(
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? City = null,
    string? State = null,
    string? Zip = null,
    string? Phone = null,
    string? Email = null)
{
    /// <summary>The editable part of a vendor record as it stands.</summary>
    public static VendorDetails Of(Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        return new(dealer.AddressLine1, dealer.AddressLine2, dealer.City, dealer.State, dealer.Zip, dealer.Phone, dealer.Email);
    }

    /// <summary>This detail set written onto a vendor record.</summary>
    public Dealer ApplyTo(Dealer dealer)
    {
        // A blank or whitespace-only part is stored as null, and any other part is trimmed, so a
        // cleared field empties the record instead of keeping spaces.
        string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        ArgumentNullException.ThrowIfNull(dealer);
        return dealer with
        {
            AddressLine1 = Clean(AddressLine1),
            AddressLine2 = Clean(AddressLine2),
            City = Clean(City),
            State = Clean(State),
            Zip = Clean(Zip),
            Phone = Clean(Phone),
            Email = Clean(Email),
        };
    }

    /// <summary>What this says, in the voice of the journal and the review sheet.</summary>
    public string Describe()
    {
        // City, state and zip share one space-joined piece, so "Springfield", null, "62704" reads
        // "Springfield 62704".
        var city = string.Join(" ", new[] { City, State, Zip }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Blank parts are dropped before joining, so a missing second line leaves no empty ", , "
        // gap.
        var place = string.Join(", ", new[] { AddressLine1, AddressLine2, city }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // With nothing filled in at all, this returns an empty string.
        return string.Join("; ", new[] { place, Phone, Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
