namespace JalmeTia.Core.Security;

/// <summary>What a required operation elsewhere in the till has to ask for.</summary>
public enum AccessKind
{
    Allow,
    /// <summary>Allows the action once an admin's PIN is entered.</summary>
    AdminPin,

    /// <summary>Stop: nobody could do this, not with the admin PIN.</summary>
    Deny,
}

/// <summary>
/// What the admin door decides for a permission, before anyone is asked for anything: allowed, a
/// PIN to be asked, or stop, with its reason -- as <see cref="AccessPolicy.Decide"/> returns it.
/// </summary>
public sealed record AccessDecision(AccessKind Kind, string Reason)
{
    /// <summary>
    /// Reason is the text shown to the person asked for the PIN.
    /// </summary>
    public static AccessDecision NeedsAdminPin(string reason) => new(AccessKind.AdminPin, reason);
    public static AccessDecision Denied(string reason) => new(AccessKind.Deny, reason);
    /// <summary>
    /// One shared instance with an empty reason; an allowed decision carries nothing to show.
    /// </summary>
    public static AccessDecision Allowed { get; } = new(AccessKind.Allow, string.Empty);
}
