/*
 * Job claims by key; TryClaim returns a claim or null.
 */
using JalmeTia.Core.Sync;

namespace JalmeTia.Data;

public interface IJobClaimRepository
{
    IReadOnlyList<JobClaim> All();

    JobClaim? TryClaim(string key, string stationName, DateTimeOffset at);
}
