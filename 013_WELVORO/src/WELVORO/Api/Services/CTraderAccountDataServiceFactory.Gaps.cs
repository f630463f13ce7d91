using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// The account data-service factory's construction and the configuration of an account other
/// than the configured one: the configured application credentials, that account and its
/// environment, and the credential cache of the linked cTrader identity that holds it.
/// </summary>
public sealed partial class CTraderAccountDataServiceFactory
{
    public CTraderAccountDataServiceFactory(
        IOptions<WelvoroConfiguration> options,
        ILoggerFactory loggerFactory,
        CTraderSecurityMasterRefreshService securityMasterRefreshService,
        CTraderLinkedIdentityStore linkedIdentityStore,
        CTraderConnectionRegistry? connectionRegistry = null)
    {
        _options = options;
        _loggerFactory = loggerFactory;
        _securityMasterRefreshService = securityMasterRefreshService;
        _linkedIdentityStore = linkedIdentityStore;
        _connectionRegistry = connectionRegistry!;
    }

    /// <summary>The account's service in its configured environment.</summary>
    public CTraderAccountDataServiceLease Acquire(CTraderDataService shared, long? accountId) => Acquire(shared, accountId, null);

    private CTraderConfiguration BuildAccountConfiguration(long accountId, bool isDemo)
    {
        var configured = _options.Value.CTrader ?? new CTraderApiConfiguration();
        var linked = _linkedIdentityStore.GetIdentities()
            .FirstOrDefault(identity => identity.AccountIds.Contains(accountId));
        return new CTraderConfiguration
        {
            CredentialProfileId = configured.CredentialProfileId,
            ClientId = configured.ClientId,
            ClientSecret = configured.ClientSecret,
            AccessToken = linked is null ? configured.AccessToken : string.Empty,
            RefreshToken = linked is null ? configured.RefreshToken : string.Empty,
            AccountId = accountId,
            CredentialCacheAccountId = linked?.CredentialCacheAccountId ?? (configured.AccountId > 0 ? configured.AccountId : null),
            IsDemo = isDemo,
            Host = configured.Host,
            Port = configured.Port
        };
    }
}

/// <summary>
/// A data service handed out for one account: the shared one, or one made for the account that
/// disposing the lease disposes.
/// </summary>
public sealed class CTraderAccountDataServiceLease(CTraderDataService service, bool ownsService) : IDisposable
{
    public CTraderDataService Service { get; } = service;

    public void Dispose()
    {
        if (ownsService)
            Service.Dispose();
    }
}
