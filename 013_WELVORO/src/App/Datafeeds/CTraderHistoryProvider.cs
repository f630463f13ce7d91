/*
 * Checks whether a cTrader history request can be served, and opens a download-backed source for
 * it. ResolveSource runs its checks in order: no second bars, a resolvable account id, non-blank
 * client credentials, both service accessors returning instances, and a request path equal to the
 * one built from data folder, symbol and the account's venue folder. The first failure returns
 * Indeterminate with a localized reason. OpenSourceAsync repeats the account and service checks as
 * exceptions, connects a per-account session, and hands a download delegate and the session's
 * disposal to the returned source.
 */
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Services;
using WELVORO.Data.Loading;
using WELVORO.Api.Models;
using Localization;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class CTraderHistoryProvider : FeedItem
{
    private readonly Func<WelvoroConfiguration> _configurationAccessor;
    private readonly Func<CTraderDataService> _dataServiceAccessor;
    private readonly Func<CTraderAccountDataServiceFactory> _accountDataServiceFactoryAccessor;

    public DataSourceResult ResolveSource(HistoryRequest request)
    {
        Timeframe resolution = request.Resolution;
        if (resolution.IsSecond)
            return DataSourceResult.Indeterminate(Messages.CTraderSecondBarsUnsupported());

        if (!TryResolveAccountId(request, out long accountId))
            return DataSourceResult.Indeterminate(Messages.CTraderAccountUnresolved());

        CTraderApiConfiguration cTraderApiConfiguration = _configurationAccessor().CTrader;
        if (cTraderApiConfiguration is null ||
            string.IsNullOrWhiteSpace(cTraderApiConfiguration.ClientId) ||
            string.IsNullOrWhiteSpace(cTraderApiConfiguration.ClientSecret))
        {
            return DataSourceResult.Indeterminate(Messages.CTraderCredentialsMissing());
        }

        if (_dataServiceAccessor() is null)
            return DataSourceResult.Indeterminate(Messages.CTraderServicesUnavailable());

        if (_accountDataServiceFactoryAccessor() is null)
            return DataSourceResult.Indeterminate(Messages.CTraderServicesUnavailable());

        string dataFolder = _configurationAccessor().DataFolder;
        Symbol symbol = Symbol.Parse(request.Symbol.Ticker);
        string folder = CTraderVenueSupport.ResolveHistoricalMarketFolder(accountId);

        // Daily is tested before tick, so a daily request never gets the tick path; every
        // remaining resolution uses GetBinaryPath.
        string path = request.Resolution == Timeframe.Daily
            ? BinaryBarReader.GetDailyBinaryPath(dataFolder, symbol, folder)
            : resolution.IsTick
                ? BinaryBarReader.GetTickBinaryPath(dataFolder, symbol, folder)
                : BinaryBarReader.GetBinaryPath(dataFolder, symbol, folder);

        // A request pointing at a file other than the derived one is rejected even when symbol and
        // account resolve.
        if (!PathHelper.PathsEqual(path, request.Path))
        {
            return DataSourceResult.Indeterminate(Messages.CTraderPathMismatchPrefix() + request.Symbol.Ticker + Messages.CTraderPathMismatchSuffix());
        }

        return DataSourceResult.Ready;
    }

    public async Task<HistorySource> OpenSourceAsync(HistoryRequest request, CancellationToken cancellationToken)
    {
        // Failures here throw instead of returning Indeterminate, because no source can be built
        // without an account and both services.
        if (!TryResolveAccountId(request, out long accountId))
            throw new InvalidOperationException(Messages.CTraderDownloadAccountUnresolved());

        CTraderDataService dataService = _dataServiceAccessor()
            ?? throw new InvalidOperationException(Messages.CTraderDownloadServicesUnavailable());
        CTraderAccountDataServiceFactory accountDataServiceFactory = _accountDataServiceFactoryAccessor()
            ?? throw new InvalidOperationException(Messages.CTraderDownloadServicesUnavailable());

        var session = accountDataServiceFactory.Acquire(dataService, accountId);
        // A failed or throwing connect disposes the session before rethrowing; on success the
        // returned source takes ownership and disposes it.
        try
        {
            if (!await session.Service.ConnectAsync(cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException($"{Messages.CTraderConnectFailed()}{accountId}");
        }
        catch
        {
            session.Dispose();
            throw;
        }

        // Matches the path choice above: daily first, then tick, and everything else downloads as
        // minute data.
        DownloadResolution downloadResolution = request.Resolution == Timeframe.Daily
            ? DownloadResolution.Daily
            : request.Resolution.IsTick
                ? DownloadResolution.Tick
                : DownloadResolution.Minute;

        return new DataSourceDelegatedCoverage(
            async (fromDate, toDate, _, downloadCancellationToken) =>
            {
                // Each call downloads only this request's ticker over the given range, resumes
                // where possible, and uses the per-call token, not the one passed to
                // OpenSourceAsync.
                var result = await session.Service.DownloadAsync(
                    new DownloadRequest
                    {
                        Symbols = [request.Symbol.Ticker],
                        Resolution = downloadResolution,
                        FromDate = fromDate,
                        ToDate = toDate,
                        ResumeIfPossible = true
                    },
                    cancellationToken: downloadCancellationToken).ConfigureAwait(false);

                // A failed download throws with its errors joined to a localized fallback; a
                // successful one reports its total bar count.
                if (!result.Success)
                    throw new InvalidOperationException(PathHelper.JoinErrors(result.Errors, Messages.CTraderDownloadFailed()));

                return result.TotalBars;
            },
            session.Dispose,
            null);
    }
}
