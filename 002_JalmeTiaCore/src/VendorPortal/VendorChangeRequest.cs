using System;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// A vendor's own request to have their record corrected.
/// </summary>
/// <param name="Id">The journal record's id.</param>
/// <param name="VendorId">Identity, not code -- see <see cref="Dealer"/>.</param>
/// <param name="Asked">
/// What the vendor asked for. Nothing here is taken as a correction until
/// <see cref="After"/> has run.
/// </param>
/// <param name="CreatedAt">
/// When the request was signed -- not when this node wrote it down.
/// </param>
public sealed record VendorChangeRequest(
    string Id,
    Guid VendorId,
    VendorDetails Asked,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// The record the vendor was looking at when they edited it. Null when the
    /// form that sent this could not say which fields it had been seeing, in
    /// which case <see cref="After"/> falls back to changed-only.
    /// </summary>
    public VendorDetails? Base { get; init; }

    /// <summary>
    /// What the record would hold once this request were applied, given what it
    /// holds on file now.
    ///
    /// A part a vendor changed is what they meant. A part they left alone is left
    /// alone -- including where the mall filled it in after they opened the form.
    /// Where the form did not say what it started from, a part left blank keeps
    /// the value on file.
    /// </summary>
    public VendorDetails After(VendorDetails onFile)
    {
        ArgumentNullException.ThrowIfNull(onFile);

        // One part at a time: the form's value where it was touched, the record's
        // value everywhere else.
        //
        // With a base, a part counts as touched when it differs from the base.
        // With no base, nothing is known about what was edited, so only a
        // non-blank value that differs from what is there now counts.
        //
        // The comparison is case-sensitive, so a change of case alone is a
        // correction too.
        string? Pick(Func<VendorDetails, string?> part)
        {
            var asked = Clean(part(Asked));
            var current = Clean(part(onFile));
            // With no base, a blank asked value never counts as a change, so such a form can never
            // clear a part on file.
            var changed = Base is null
                ? asked is not null && !string.Equals(asked, current, StringComparison.Ordinal)
                : !string.Equals(asked, Clean(part(Base)), StringComparison.Ordinal);
            // An untouched part returns the value on file now, so an edit the mall made after the
            // form was opened survives.
            return changed ? asked : current;
        }

        // Every part passes through Clean, so the result is trimmed, with null for each blank
        // part.
        return new VendorDetails(
            Pick(d => d.AddressLine1),
            Pick(d => d.AddressLine2),
            Pick(d => d.City),
            Pick(d => d.State),
            Pick(d => d.Zip),
            Pick(d => d.Phone),
            Pick(d => d.Email));
    }

    /// <summary>What this would leave the vendor's record saying.</summary>
    public Dealer ApplyTo(Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // The merge is taken against the dealer passed in here, not against any copy held when the
        // request was signed.
        return After(VendorDetails.Of(dealer)).ApplyTo(dealer);
    }

    // Trimmed, so that comparisons between what the vendor typed and what is on
    // file are about the address and not about whitespace.
    //
    // A part that is blank after trimming is _nothing_.
    internal static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
