/*
 * Hands out a cTrader data service for a requested account. It returns the shared instance when
 * the request matches the configured account, and otherwise builds a new service from a
 * per-account configuration, the data folder and the injected collaborators. Each result is
 * wrapped in a lease whose flag is true only for a newly built instance.
 */
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class CTraderAccountDataServiceFactory
{
    private readonly IOptions<WelvoroConfiguration> _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly CTraderSecurityMasterRefreshService _securityMasterRefreshService;
    private readonly CTraderLinkedIdentityStore _linkedIdentityStore;
    private readonly CTraderConnectionRegistry _connectionRegistry;

    public CTraderAccountDataServiceLease Acquire(CTraderDataService shared, long? accountId, bool? isDemo)
    {
        var configured = _options.Value.CTrader ?? new CTraderApiConfiguration();
        var resolvedIsDemo = isDemo ?? configured.IsDemo;
        // A missing, zero or negative account id always gets the shared service. For example, with
        // 100 configured as live, a request for 100 with isDemo null stays shared, while 100 with
        // isDemo true builds a new service.
        if (accountId is > 0 && (accountId != configured.AccountId || resolvedIsDemo != configured.IsDemo))
        {
            var service = new CTraderDataService(
                BuildAccountConfiguration(accountId.Value, resolvedIsDemo),
                _options.Value.DataFolder,
                _loggerFactory,
                _securityMasterRefreshService,
                _connectionRegistry);
            return new CTraderAccountDataServiceLease(service, true);
        }

        return new CTraderAccountDataServiceLease(shared, false);
    }
}
