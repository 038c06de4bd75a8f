using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// The seam where a peer's licence meets this machine's grace, so the rule is testable
/// without a filesystem. <see cref="Problem"/> is the one question that matters.
/// </summary>
public sealed record PeerLicenceVerdict(bool Accepted, LicenceStanding Standing, LicenceProblem Problem, Licence? Licence, string Why)
{
    /// <summary>No peer at all, so there is no licence to hold it to: accepted.</summary>
    public static PeerLicenceVerdict NotJudged { get; } =
        new(true, LicenceStanding.Selling, LicenceProblem.None, null, string.Empty);
}
