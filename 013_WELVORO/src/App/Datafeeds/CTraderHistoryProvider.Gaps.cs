/*
 * Builds the cTrader history provider from accessor functions and settles which account a history
 * request reads.
 */
using System.Globalization;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Services;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class CTraderHistoryProvider
{
    /// <summary>
    /// Only the accessors are stored, and each is called when needed, so a later read sees the
    /// configuration and services current at that moment.
    /// </summary>
    public CTraderHistoryProvider(
        Func<WelvoroConfiguration> configurationAccessor,
        Func<CTraderDataService> dataServiceAccessor,
        Func<CTraderAccountDataServiceFactory> accountDataServiceFactoryAccessor)
    {
        _configurationAccessor = configurationAccessor;
        _dataServiceAccessor = dataServiceAccessor;
        _accountDataServiceFactoryAccessor = accountDataServiceFactoryAccessor;
    }

    /// <summary>The request's account id as a positive number, else the configured cTrader account's.</summary>
    private bool TryResolveAccountId(HistoryRequest request, out long accountId)
    {
        // Only plain digits parse, so "12345" is taken, while "-1", " 7", an empty string, null or
        // "0" fall back to the configuration.
        if (long.TryParse(request.AccountId, NumberStyles.None, CultureInfo.InvariantCulture, out accountId) && accountId > 0)
            return true;
        // A missing CTrader section or an account id of 0 returns false with accountId left at 0.
        accountId = _configurationAccessor().CTrader?.AccountId ?? 0;
        return accountId > 0;
    }
}
