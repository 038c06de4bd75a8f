namespace JalmeTia.Data.Backup;

/// <summary>
///   What GT's site holds of the shop's locked company keys.
/// </summary>
/// <param name="Held">The locked copies, by key ID.</param>
/// <param name="OwnerCanConfirm">Whether the owner has the two-step sign-in that confirms one.</param>
public sealed record CompanyKeyLockStatus(IReadOnlyDictionary<string, HeldCopy> Held, bool OwnerCanConfirm);

/// <summary>One locked copy of a company key on GT's site.</summary>
/// <param name="StoredAt">When the site stored it.</param>
/// <param name="Stale">True when it was locked with a password the owner has since changed.</param>
public sealed record HeldCopy(DateTimeOffset StoredAt, bool Stale);
