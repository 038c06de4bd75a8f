using System.Text.Json.Serialization;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Security;

/// <summary>
/// What a change to the set of people who may sign in has to prove about itself before it lands: what kind of
/// authority it was made under, and what it replaces or removes.
/// </summary>
/// <remarks>
/// Every proof names the change it replaces or removes (<see cref="Predecessor"/>, its record id, or the reserved
/// word <see cref="NewUser"/> for a change that creates one) and every signature in one covers that name.
/// </remarks>
public sealed record UserChangeProof
{
    /// <summary>An admin's approval, signed by that admin.</summary>
    public const string AdminKind = "admin";

    /// <summary>A change made while there were no signed-in admins at all.</summary>
    public const string NoAdminKind = "no-admin";

    /// <summary>A PIN reset on GT's site's word.</summary>
    public const string SitePinResetKind = "site-pin-reset";

    /// <summary>The record is a copy brought forward by a roll-back. It carries its source's proof (see
    /// <see cref="CarriedUserSource"/>).</summary>
    public const string CarriedKind = "carried";

    /// <summary>Predecessor for a change that creates a user.</summary>
    public const string NewUser = "new";

    /// <summary>What kind of authority the change was made under.</summary>
    public required string Kind { get; init; }

    /// <summary>What the change being proved replaces or removes: that user's record id (<c>users.id</c>), or
    /// <see cref="NewUser"/> for one that creates one, which is the default. It is inside the bytes an admin's
    /// signature covers.</summary>
    public string Predecessor { get; init; } = NewUser;

    /// <summary>The records the change was made on top of, or null when the proof does not say. An admin's
    /// signature covers it. Written only when there is something to enumerate.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? MadeOn { get; init; }

    /// <summary>The approving admin's id; present exactly when <see cref="Kind"/> is <see cref="AdminKind"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdminId { get; init; }

    /// <summary>The approving admin's name at the time of the approval.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdminName { get; init; }

    /// <summary>The admin's signature, present exactly when <see cref="Kind"/> is <see cref="AdminKind"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Signature { get; init; }

    /// <summary>
    /// GT's site's signed word that a tenant's PINs are to be reset; present exactly when <see cref="Kind"/> is
    /// <see cref="SitePinResetKind"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignedText? Site { get; init; }

    /// <summary>
    /// The record this one carries, present exactly when <see cref="Kind"/> is <see cref="CarriedKind"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CarriedUserSource? Source { get; init; }

    /// <summary>What an admin's signature covers: the user's own content, what the change replaces or removes, and,
    /// when given, what the change was made on top of.</summary>
    public static string SignedContent(RegisterUser user, string predecessor,
        IReadOnlyList<string>? madeOn = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Sorting with the ordinal comparer means the same set of names signs the same bytes in
        // any order; a null list adds nothing, while an empty list still adds an empty "made on"
        // line, so the two sign differently.
        return user.SignedContent() + "\npredecessor: " + predecessor +
            (madeOn is null ? "" : "\nmade on: " + string.Join(",", madeOn.Order(StringComparer.Ordinal)));
    }

    public static UserChangeProof Admin(AdminApprovalSigner signer, RegisterUser user, string predecessor,
        IReadOnlyList<string>? madeOn = null)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(user);
        return new()
        {
            Kind = AdminKind,
            AdminId = signer.AdminId,
            AdminName = signer.AdminName,
            Predecessor = predecessor,
            MadeOn = madeOn,
            Signature = signer.Sign("user-approval", SignedContent(user, predecessor, madeOn)),
        };
    }

    /// <summary>The proof a change carries while there are no signed-in admins at all.</summary>
    public static UserChangeProof NoAdmin(string predecessor)
        => NoAdmin(predecessor, null);

    /// <summary>The same, naming what the change was made on top of.</summary>
    public static UserChangeProof NoAdmin(string predecessor, IReadOnlyList<string>? madeOn) =>
        new() { Kind = NoAdminKind, Predecessor = predecessor, MadeOn = madeOn };

    /// <summary>A PIN change taken on GT's site's word alone; the word travels with the record that carries it.</summary>
    public static UserChangeProof SitePinReset(SignedText grant, string predecessor,
        IReadOnlyList<string>? madeOn = null)
    {
        ArgumentNullException.ThrowIfNull(grant);
        return new() { Kind = SitePinResetKind, Site = grant, Predecessor = predecessor, MadeOn = madeOn };
    }

    /// <summary>A carried user: it carries its source's proof (see <see cref="CarriedUserSource"/>).</summary>
    public static UserChangeProof CarriedFrom(CarriedUserSource source, string predecessor)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new() { Kind = CarriedKind, Source = source, Predecessor = predecessor };
    }

    /// <summary>Why the proof is malformed, or null when it is structurally sound.</summary>
    public string? Problem()
    {
        // The predecessor is checked before everything else, so a proof of any kind with a blank
        // predecessor is refused.
        if (string.IsNullOrWhiteSpace(Predecessor))
            return "a proof names the record it supersedes";
        // A null MadeOn skips this check; an empty list is accepted only for a new user.
        if (MadeOn is { })
        {
            // A new user is made on top of nothing; any other change names the record it supersedes among what it
            // was made on top of. Blank names are refused.
            if (MadeOn.Any(string.IsNullOrWhiteSpace)
                || (Predecessor == NewUser ? MadeOn.Count > 0 : !MadeOn.Contains(Predecessor, StringComparer.Ordinal)))
                return "a proof that says what it was made on top of names the record it supersedes among them, and" +
                       " for a new user none";
        }
        // Only the fields each kind needs are checked; fields belonging to another kind are not
        // refused here.
        return Kind switch
        {
            AdminKind => string.IsNullOrWhiteSpace(AdminId) ? "an admin's approval names the admin"
            : string.IsNullOrWhiteSpace(Signature) ? "an admin's approval carries their signature" : null,
            NoAdminKind => null,
            SitePinResetKind => Site is { Text.Length: > 0, Signature.Length: > 0 } ? null
                : "GT's word is a signed document",
            // One level only: a chain would let two rows vouch for each other, neither reaching a real proof.
            CarriedKind => Source?.Record is null || Source.Record.Proof?.Kind == CarriedKind
                ? "a carry names the record it was carried from, itself not a carry"
                : Source.Record.Proof?.Problem(),
            _ => $"'{Kind}' is not a kind of proof this program knows",
        };
    }

    /// <summary>The shop-facing description of what kind of approval this record carries.</summary>
    public string Describe() => Kind switch
    {
        AdminKind => "approved by " + (AdminName ?? AdminId),
        NoAdminKind => "made while the shop had no admin",
        SitePinResetKind => "on GT's site's word",
        CarriedKind => "carried forward by a roll-back",
        _ => Kind,
    };
}

/// <summary>
/// The exact record a carried row was carried from and its position in the log.
/// </summary>
public sealed record CarriedUserSource(RegisterUser Record, long Lamport, int Station, long Seq, Guid Id);

/// <summary>
/// Signs a change to the set of people who may sign in, as an admin.
/// </summary>
public sealed class AdminUserSigner : IUserChangeSigner
{
    /// <summary>
    /// The signer is not null-checked here; a null one fails only when Admin is called.
    /// </summary>
    private AdminApprovalSigner _signer;

    public AdminUserSigner(AdminApprovalSigner signer)
    {
        _signer = signer;
    }

    /// <summary>
    /// The user passes into the signed content, unlike FixedUserSigner, whose proofs never look at
    /// the user.
    /// </summary>
    public UserChangeProof Prove(RegisterUser user, string predecessor, IReadOnlyList<string>? madeOn = null) =>
        UserChangeProof.Admin(_signer, user, predecessor, madeOn);
}

/// <summary>
/// A user change whose proof is made without an admin's signature, from what the change replaces or removes and
/// what it was made on top of.
/// </summary>
public sealed class FixedUserSigner : IUserChangeSigner
{
    // Makes the proof from what the change replaces or removes and what it was made on top of.
    private Func<string, IReadOnlyList<string>?, UserChangeProof> _proof;

    public FixedUserSigner(Func<string, IReadOnlyList<string>?, UserChangeProof> proof)
    {
        _proof = proof;
    }

    // A proof that does not say what it was made on top of.
    public FixedUserSigner(Func<string, UserChangeProof> proof)
        : this((predecessor, _) => proof(predecessor))
    {
    }

    /// <summary>A signer whose changes are proved by GT's site's word that a tenant's PINs are reset.</summary>
    public static FixedUserSigner SitePinReset(SignedText grant) =>
        new((p, on) => UserChangeProof.SitePinReset(grant, p, on));

    /// <summary>
    /// The user is ignored; the proof depends only on what the change replaces or removes and what
    /// it was made on top of.
    /// </summary>
    public UserChangeProof Prove(RegisterUser user, string predecessor, IReadOnlyList<string>? madeOn = null) =>
        _proof(predecessor, madeOn);

    /// <summary>A signer for changes made while there are no signed-in admins at all.</summary>
    public static FixedUserSigner NoAdmin { get; } =
        new((predecessor, madeOn) => UserChangeProof.NoAdmin(predecessor, madeOn));
}
