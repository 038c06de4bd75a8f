/*
 * Decides whether a register that is adding this computer may be trusted, returning refusal text
 * or null when it passes. There are two routes. On the site route, SiteRefusal checks the adder's
 * licence proof for this computer, and SeatRefusal checks that the adder appears on a seat list no
 * older than this computer's own licence. On the admin route, Refusal checks an admission approval
 * against a known admin's key or against a PIN typed here. JoinSecret holds that typed PIN in a
 * clearable array and checks it against the approval's stored key.
 */
using System.Globalization;
using System.Text.Json;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync;

/// <summary>
/// How a register decides whether the register adding it is one of the shop's.</summary>
public static class JoinTrust
{
    /// <returns>The refusal to tell another register that asks to join.</returns>
    public static string NotLicensed(string why)
        => "the register adding this computer isn't licensed on Harlowe's site for the shop this computer was activated " +
           $"for ({why}). Nothing was taken from it.";

    /// <summary>
    /// Checks the proof that the asker holds a licence from the licence site for this computer.
    /// Returns the refusal, or null when the proof is good.
    /// </summary>
    public static string? SiteRefusal(
        SignedText? proof, string? customerKey, LicenceKeySet? keys,
        string ownFingerprint, bool askedBySite)
    {
        // Only ownFingerprint is checked for blankness; a blank value throws even when a refusal
        // would otherwise be returned.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownFingerprint);

        // All three prerequisites of the site route are needed; a missing one is reported before
        // any missing proof.
        if (!askedBySite || customerKey is null || keys is null)
        {
            return "the register that added this computer gave no admin's approval, and this computer did not ask " +
                "to be added on Harlowe's site's word. It may not be one of the shop's registers.";
        }

        if (proof is null)
        {
            return "the register that added this computer gave neither an admin's approval nor Harlowe's licence for " +
                "this computer's key. It may not be one of the shop's registers.";
        }

        // Check result exposes Good and Words; Words is put into the refusal text.
        var check = Licence.Check(proof, keys, customerKey, ownFingerprint);
        if (!check.Good)
        {
            return "the register that added this computer gave no admin's approval, and what it gave as Harlowe's word " +
                $"is not this computer's licence for this shop ({check.Words}). " +
                "It may not be one of the shop's registers.";
        }

        return null;
    }

    /// <summary>
    /// The check a computer admitted on the licence site's word makes of the register that added it:
    /// its own licence must be good, and the site's list of the shop's paid-for registers, no older than
    /// that licence, must list the adder. Returns the refusal, or null.
    /// </summary>
    public static string? SeatRefusal(
        SignedText? seats, SignedText? ownLicence, LicenceKeySet keys,
        string customerKey, string ownFingerprint, string admitterFingerprint)
    {
        // Only keys is null-checked here; seats and ownLicence may be null and go straight to
        // their checks.
        ArgumentNullException.ThrowIfNull(keys);

        // The own licence comes first because its IssuedAt is the lower bound the seat list must
        // meet.
        var ownCheck = Licence.Check(ownLicence, keys, customerKey, ownFingerprint);
        if (!ownCheck.Good)
        {
            return "this computer holds no good licence of its own to judge the register that added it by " +
                $"({ownCheck.Words}). Check in with Harlowe's site and start again.";
        }

        var listCheck = SeatList.Check(seats, keys, customerKey);
        // A list issued at the same instant as the licence passes, because the comparison is
        // strict. A list issued earlier is refused, and so is a missing check result.
        if (listCheck is null || !listCheck.Good || listCheck.List.IssuedAt < ownCheck.Licence.IssuedAt)
        {
            return "this computer has no list of the shop's paid-for registers from Harlowe's site as new as its own " +
                "licence, so it cannot tell whether the register that added it on Harlowe's word is still one of the " +
                "shop's. Check in with Harlowe's site and start again.";
        }

        if (!listCheck.List.Lists(admitterFingerprint))
        {
            return "the register that added this computer on Harlowe's word isn't one of the shop's paid-for registers " +
                $"on Harlowe's site (as of {listCheck.List.Issued}). It may be a register the shop no longer has.";
        }

        return null;
    }

    public static string? Refusal(
        AdmissionApproval approval, string content, RegisterUser? knownAdmin, JoinSecret? pin,
        int iterationsAtLeast = 600_000)
    {
        ArgumentNullException.ThrowIfNull(approval);
        ArgumentNullException.ThrowIfNull(content);

        // The stored-key route is used only for an active user with the Admin role and a non-null
        // approval key; any other known user falls through to the PIN.
        if (knownAdmin is { Active: true, Role: UserRole.Admin } && knownAdmin.Approval is { } own)
        {
            // When the stored-key route applies, its verdict is final: a failed signature refuses
            // even when a PIN was also typed.
            return AdminApprovalKeys.Verify(own, "admission-approval", content, approval.Signature)
                ? null
                : $"the register that added this computer does not carry {approval.AdminName}'s approval as this " +
                    "computer knows their PIN. It may not be one of the shop's registers.";
        }

        if (pin is not null)
        {
            bool matches;
            try
            {
                // The first item of the parsed key is its round count. A key made with 100,000
                // rounds is refused against the default 600,000 before the PIN is compared.
                var iterations = AdminApprovalKeys.Parse(approval.StoredKey).Item1;
                if (iterations < iterationsAtLeast)
                {
                    // Invariant culture keeps the N0 digit grouping the same on every machine, for
                    // example "600,000".
                    return string.Create(CultureInfo.InvariantCulture,
                        $"the register that added this computer sent an approval key made with " +
                        $"{iterations:N0} rounds, fewer than the {iterationsAtLeast:N0} this program uses: this " +
                        $"computer does not check a PIN against it. " +
                        $"It may not be one of the shop's registers.");
                }

                // A FormatException from Parse or from Matches is caught below and becomes a
                // refusal.
                matches = pin.Matches(approval.StoredKey);
            }
            catch (FormatException)
            {
                return "the register that added this computer sent an approval key this computer cannot read.";
            }

            // Both checks must pass: the PIN must match the stored key, and the stored key must
            // then verify the signature over content.
            if (!matches)
                return "the admin PIN typed here is not the PIN typed on the register that added this computer. Check both, and start again.";
            return AdminApprovalKeys.Verify(
                approval.StoredKey, "admission-approval", content, approval.Signature)
                ? null
                : "the register that added this computer did not sign the admission with the admin's PIN. " +
                    "It may not be one of the shop's registers.";
        }

        // Reached with no PIN typed and no usable admin key; the wording depends on whether a user
        // was known at all.
        return knownAdmin is not null
            ? $"{approval.AdminName} is not an active admin with an approval key as this computer knows the shop's users: " +
            "type an admin's PIN of the shop here to check the admission with it."
            : "this computer cannot check that the register adding it is one of the shop's: type an admin's PIN of the shop on this computer first.";
    }
}

/// <summary>
/// Holds the PIN in an owned char array instead of a string, so it can be wiped.
/// </summary>
public sealed class JoinSecret : IDisposable
{
    private readonly char[] _pin;
    private bool _disposed;

    public JoinSecret(ReadOnlySpan<char> pin)
    {
        // An empty PIN is rejected here, so Matches never sees an empty one.
        if (pin.IsEmpty)
            throw new ArgumentException("A PIN was expected.", nameof(pin));

        // Copies the span into an array owned by this instance; Dispose clears only this copy.
        _pin = pin.ToArray();
    }

    public bool Matches(string storedApprovalKey)
    {
        // Throws once disposed, because the cleared array would no longer hold the PIN.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return AdminApprovalKeys.Matches(_pin, storedApprovalKey);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; later calls do nothing.
        if (_disposed) return;

        _disposed = true;
        // Overwrites every character of the array with zeros.
        Array.Clear(_pin);
    }
}
