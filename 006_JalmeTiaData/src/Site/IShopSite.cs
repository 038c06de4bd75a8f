/*
 * Shop facts from the site, plus a fresh start flow: ask with the owner code, then check on or
 * cancel the request by its id.
 */
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

public interface IShopSite
{
    Task<ShopFacts> ShopFactsAsync(CancellationToken cancellationToken = default);

    Task<FreshStartAsked> StartFreshAsync(string ownerCode, CancellationToken cancellationToken = default);

    Task<FreshStartState> FreshStartStateAsync(string requestId, CancellationToken cancellationToken = default);

    Task<FreshStartState> CancelFreshStartAsync(string requestId, CancellationToken cancellationToken = default);
}
