using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// Whether a vendor may manage their mall record online, and, if so, which
/// email address they sign in with.
///
/// This is a deliberately small thing: one flag and the address a sign-in
/// code gets sent to.
/// </summary>
/// <param name="VendorId">Identity, not code -- see <see cref="JalmeTia.Core.Sales.Dealer"/>.</param>
/// <param name="VendorCode">The code on file when this was decided.</param>
/// <param name="Enabled">True to turn sign-in on, false to turn it off.</param>
/// <param name="Email">The address a sign-in code is sent to.</param>
/// <param name="InviteId">The invite this came from. Null for a direct (non-invite) dispatch.</param>
/// <param name="By">Who physically transmitted (for the local audit log).</param>
/// <param name="AdminPinEntered">Whether the transmitting signer re-typed the admin PIN.</param>
/// <param name="Register">Which terminal the request was signed and sent from.</param>
/// <param name="At">When the request was signed.</param>
public sealed record VendorPortalAccess(
    Guid VendorId,
    string VendorCode,
    bool Enabled,
    string Email,
    Guid? InviteId,
    string By,
    bool AdminPinEntered,
    int Register,
    DateTimeOffset At)
{
    /// <summary>True when granting, or re-sending an invite to a vendor who had signed out.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ResetSignIn { get; init; }

    /// <summary>
    /// The owner's signed request that authorised this access (a journal entry
    /// id). Null for invite-path grants.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnerRequestId { get; init; }

    /// <summary>
    /// The signature sequence inside <see cref="OwnerRequestId"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OwnerRequestSequence { get; init; }

    /// <summary>The signed order this change came from, when it came in by pocket card.</summary>
    [JsonIgnore]
    public EntryOrder? Order { get; init; }

    /// <summary>What this says, in the voice of the journal and the review sheet.</summary>
    public string Describe() =>
        Enabled
            ? ResetSignIn
                ? $"vendor portal sign-in reset, invited again at {Email}"
                : $"invited {Email} to the vendor portal"
            : "removed from the vendor portal";
}
