using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class LiveBrokerAccountCatalogService
{
    /// <summary>
    /// The currency and balance of the account's cached profile, stale or not; null when no
    /// profile of the account is cached.
    /// </summary>
    internal (string, decimal?)? GetCachedBalance(CTraderApiConfiguration configuration, long accountId, bool isDemo)
    {
        lock (_provisionalAccountCacheGate)
        {
            return _provisionalCTraderProfiles.TryGetValue(BuildProvisionalAccountKey(configuration, accountId, isDemo), out var cached)
                ? (cached.Profile.Currency, cached.Profile.Balance)
                : null;
        }
    }
}
