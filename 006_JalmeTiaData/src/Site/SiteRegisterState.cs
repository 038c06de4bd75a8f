using System;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>
/// A site's register list together with the moment it was reconciled.
/// </summary>
public sealed record SiteRegisterState(
	DateTimeOffset ReconciledAt,
	SiteRegisterList Site);
