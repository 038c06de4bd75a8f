/*
 * Adds a register on the site by code, naming the public key it replaces and the admin.
 */
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

public interface ISiteRegisterAdding
{
    Task<SiteAddedRegister> AddRegisterAsync(
        string code, string replacesPublicKey, string adminName,
        CancellationToken cancellationToken = default);
}
