using System.Text.Json.Serialization;
namespace JalmeTia.Core.Security;
/// <summary>
/// Approval is left out of the JSON when null, so a record without one serialises exactly as it
/// would if the field did not exist.
/// </summary>
public sealed record RegisterUser(string Id, string Name, UserRole Role, string Pin, bool Active,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Approval = null)
{
    public const string SharedAdminId = "admin-shared";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UserChangeProof? Proof { get; init; }
    /// The record as it is signed: this record without its own proof.
    public string SignedContent() => System.Text.Json.JsonSerializer
        .Serialize(this with { Proof = null }, RecordCanonical.Options);
    /// Whether the other record is this same user record, whatever proof each carries.
    public bool SameAs(RegisterUser? other) => other is not null
        && this with { Proof = null } == other with { Proof = null };
    /// <summary>Whether this is the shared admin account.</summary>
    public bool IsShared => Id == SharedAdminId;
    /// <summary>
    /// The PIN is kept out of this text so that logging a user does not show it.
    /// </summary>
    public override string ToString() => $"RegisterUser {Id} {Name} {Role}";
}
/// <summary>How a user appears on the admin screen.</summary>
public sealed record UserInfo(string Id, string Name, UserRole Role, bool Active)
{
    public Operator ToOperator() => Role == UserRole.Admin
        ? Operator.Admin(Id, Name)
        : Operator.Cashier(Id, Name);
    /// <summary>Who else uses the same PIN as this user, when someone does.</summary>
    public string? SharesPinWith { get; init; }
    /// <summary>Whether this user's stored PIN could not be read when this computer last read it.</summary>
    public bool PinUnreadable { get; init; }
    /// <summary>The version of the stored record this row was read from.</summary>
    public Guid? Version { get; init; }
    /// <summary>What was changed apart on two computers for this user, when anything was.</summary>
    public string? ChangedApart { get; init; }
    public string Status
    {
        get
        {
            // A cashier has no role word, so "(turned off)" then goes without a leading space; an
            // admin reads "admin (turned off)".
            var state = (Role == UserRole.Admin ? "admin" : "")
                + (Active ? "" : Role == UserRole.Admin ? " (turned off)" : "(turned off)");
            // The dash only gets a space before it when there is a state to separate it from.
            var gap = state.Length > 0 ? " " : "";
            // A change made apart on two computers outranks a shared PIN, and a shared PIN
            // outranks an unreadable one; only the first applies.
            if (ChangedApart is { } changedApart)
                return $"{state}{gap}- {changedApart}";
            if (SharesPinWith is { } shared)
                return $"{state}{gap}- same PIN as {shared}: give one of them a new PIN (Alt-N)";
            return PinUnreadable
                ? $"{state}{gap}- stored PIN unreadable: give them a new PIN (Alt-N)"
                : state;
        }
    }
}
/// <summary>
///   The user record was changed by another save after this computer's screen showed it, so this
///   save was not made.
/// </summary>
public sealed class UserChangedMeanwhileException : InvalidOperationException
{
    public UserChangedMeanwhileException(string name)
        : base($"{name} was changed on another register after this screen showed them. Nothing was saved: look at {name} again, then make the change again.")
        => Name = name;
    public string Name { get; }
}
public interface IUserRepository
{
    IReadOnlyList<RegisterUser> All();
    /// <summary>
    /// Does not check the version; callers that must refuse stale edits use the overload that takes
    /// the version shown.
    /// </summary>
    void Save(RegisterUser user, IUserChangeSigner? proof = null);
    bool Durable { get; }
    /// <summary>
    ///   Saves a change to a user record unless the record is no longer the version this
    ///   computer's screen showed. A repository that keeps no versions simply saves it.
    /// </summary>
    /// <param name="shown">
    ///   The version of the record this computer's screen showed the admin.
    /// </param>
    void Save(RegisterUser user, IUserChangeSigner? proof, Guid? shown)
        => Save(user, proof);
    /// <summary>The current version of each user's record, by id. None are known by default.</summary>
    IReadOnlyDictionary<string, Guid> Versions() => new Dictionary<string, Guid>();
    /// <summary>
    ///   Users whose record was changed apart on two computers, shown for the admin to settle.
    ///   None by default.
    /// </summary>
    IReadOnlyList<UserApart> Apart() => [];
    /// <summary>
    ///   Settles a user record that two registers changed apart, signed with the admin's approval.
    ///   A register on its own has nothing to settle.
    /// </summary>
    void SettleDispute(UserDisputeSettlement settlement, AdminApprovalSigner approval)
        => throw new NotSupportedException("A register on its own has no change to a user" +
            " from another register to settle.");
    /// <summary>
    ///   Whether saving a change to a user has to be signed with an admin's approval. A register
    ///   on its own has no admin to ask.
    /// </summary>
    bool RequiresProof => false;
}
public sealed class InMemoryUserRepository : IUserRepository
{
    public bool Durable => false;
    public IReadOnlyList<RegisterUser> All()
    {
        // All and Versions hand out copies taken under the lock, so callers never see a list that
        // is changing.
        lock (_gate)
            return [.. _users];
    }
    public IReadOnlyDictionary<string, Guid> Versions()
    {
        lock (_gate)
            return new Dictionary<string, Guid>(_versions, StringComparer.Ordinal);
    }
    /// <summary>
    /// Passing no version means this save never checks for a change made meanwhile.
    /// </summary>
    public void Save(RegisterUser user, IUserChangeSigner? proof = null) => Save(user, proof, null);
    public void Save(RegisterUser user, IUserChangeSigner? proof, Guid? shown)
    {
        ArgumentNullException.ThrowIfNull(user);
        lock (_gate)
        {
            // What this computer's screen showed is no longer what is here: nothing is written.
            if (shown is { } seen && _versions.TryGetValue(user.Id, out var current) && current != seen)
                throw new UserChangedMeanwhileException(_users.First(u => u.Id == user.Id).Name);
            // Any earlier record for the same id is replaced, so each id appears only once.
            _users.RemoveAll(u => u.Id == user.Id);
            // The proof is dropped before storing, so records read back from here never carry one.
            _users.Add(user with { Proof = null });
            // Every save gets a fresh version, even when the content is unchanged, so any screen
            // that showed the old one is then refused.
            _versions[user.Id] = Guid.NewGuid();
        }
    }
    private readonly Lock _gate = new();
    private readonly List<RegisterUser> _users = [];
    /// <summary>
    /// Ids are compared ordinally, matching the id equality used in Save.
    /// </summary>
    private readonly Dictionary<string, Guid> _versions = new(StringComparer.Ordinal);
}
/// <summary>
///   Users for the steps that may only look: they can read every record, but nothing is saved
///   before the register has opened.
/// </summary>
public sealed class LookOnlyUsers(IUserRepository users) : IUserRepository
{
    public const string Refused = "Nothing about a user is saved before the register has opened.";
    /// <summary>
    /// Reports whether the wrapped repository needs approval, although this one refuses every save.
    /// </summary>
    public bool RequiresProof => users.RequiresProof;
    /// <summary>
    /// Nothing is ever written through this wrapper, so it never counts as durable.
    /// </summary>
    public bool Durable => false;
    public IReadOnlyList<RegisterUser> All() => users.All();
    /// <summary>
    /// Only this overload is needed; the versioned Save calls into it by default, so it refuses as
    /// well.
    /// </summary>
    public void Save(RegisterUser user, IUserChangeSigner? proof = null)
        => throw new InvalidOperationException(Refused);
}
