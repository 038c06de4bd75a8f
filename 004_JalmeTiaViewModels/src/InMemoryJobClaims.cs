using JalmeTia.Core.Sync;
using JalmeTia.Data;

namespace JalmeTia.ViewModels;

/// <summary>
/// The job claims of a register with no database: each key is claimed once, by this register,
/// for as long as the register runs.
/// </summary>
public sealed class InMemoryJobClaims(int register) : IJobClaimRepository
{
    private readonly List<JobClaim> _claims = [];

    public IReadOnlyList<JobClaim> All()
    {
        lock (_claims) return [.. _claims];
    }

    public JobClaim? TryClaim(string key, string stationName, DateTimeOffset at)
    {
        if (JobClaims.KeyProblem(key) is { } problem)
        {
            throw new ArgumentException(problem, nameof(key));
        }

        lock (_claims)
        {
            if (JobClaims.Held(_claims, key))
            {
                return null;
            }

            var claim = new JobClaim(Guid.NewGuid(), key, register, stationName, at);
            _claims.Add(claim);
            return claim;
        }
    }
}
