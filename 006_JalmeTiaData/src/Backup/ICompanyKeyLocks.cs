/*
 * Locked company keys on the site: read their lock status, store one or fetch all under an owner's
 * code, and escrow a sealed key by its id.
 */
using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

public interface ICompanyKeyLocks
{
    Task<CompanyKeyLockStatus> CompanyKeyLockStatusAsync(CancellationToken cancellationToken = default);

    Task<DateTimeOffset> StoreCompanyKeyLockAsync(
        LockedCompanyKey locked, string ownerCode, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LockedCompanyKey>> FetchCompanyKeyLocksAsync(
        string ownerCode, CancellationToken cancellationToken = default);

    Task<bool> EscrowAsync(string keyId, string sealedKey, CancellationToken cancellationToken = default);
}
