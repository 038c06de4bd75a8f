namespace JalmeTia.Data.Site;

/// <summary>A computer GT's site added as one of the shop's registers.</summary>
/// <param name="Name">The name the site gave it.</param>
/// <param name="Seat">The paid place it holds.</param>
/// <param name="ReplacedName">The register it replaced, when it replaced one.</param>
/// <param name="ReplacedStation">That register's number, when the site knew it.</param>
public sealed record SiteAddedRegister(string Name, int Seat, string? ReplacedName, int? ReplacedStation);
