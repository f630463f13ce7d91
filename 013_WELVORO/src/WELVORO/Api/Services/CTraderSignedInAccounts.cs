/*
 * Builds the accounts usable for execution. The list is empty when the live broker catalog is
 * disabled. Otherwise the configured API account comes first when it is configured with a positive
 * id, followed by the accounts of linked identities on the same network, with each account id
 * listed once.
 */
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Lists the cTrader trading accounts available for execution: the configured API account
/// plus the accounts of linked cTrader identities on the same network.
/// </summary>
public static class CTraderSignedInAccounts
{
    public static IReadOnlyList<CTraderSignedInAccount> List(CTraderApiConfiguration config, CTraderLinkedIdentityStore? linkedIdentities)
    {
        ArgumentNullException.ThrowIfNull(config);

        var accounts = new List<CTraderSignedInAccount>();
        if (!LiveBrokerAccountCatalogService.IsEnabled(config))
            return accounts;

        // Deduplicates across the configured account and every linked identity, so the first
        // occurrence keeps its demo flag and its credential owner.
        var seen = new HashSet<long>();

        if (LiveBrokerAccountCatalogService.IsConfigured(config) &&
            config.AccountId > 0)
        {
            accounts.Add(new CTraderSignedInAccount(config.AccountId, config.IsDemo, null));
            seen.Add(config.AccountId);
        }

        if (linkedIdentities is null)
            return accounts;

        var linkedAccounts = linkedIdentities.GetIdentities();
        foreach (var linked in linkedAccounts)
        {
            // Identities whose credential cache account equals the configured id are skipped
            // entirely, even when the configured account was not added above.
            if (linked.CredentialCacheAccountId == config.AccountId)
                continue;

            if (!LiveBrokerAccountCatalogService.IdentityMatchesNetwork(config, linked))
                continue;

            // Ascending order keeps the output stable; for example, ids {9, 3} with 3 already seen
            // add only 9.
            foreach (var accountId in linked.AccountIds.Order())
            {
                if (!seen.Add(accountId))
                    continue;

                // An account with no demo entry is treated as live.
                var isDemo = linked.AccountIsDemo.TryGetValue(accountId, out var demo) && demo;
                accounts.Add(new CTraderSignedInAccount(accountId, isDemo, linked.CredentialCacheAccountId));
            }
        }

        return accounts;
    }
}
