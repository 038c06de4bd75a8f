namespace JalmeTia.Core.Site;

/// <summary>GALBERIX's site's word that this register's key was withdrawn: when this register heard
/// it, and when and why the site withdrew it, where the site said.</summary>
public sealed record SiteRevocation(DateTimeOffset LearnedAt, DateTimeOffset? RevokedAt, string? RevokedWhy);
