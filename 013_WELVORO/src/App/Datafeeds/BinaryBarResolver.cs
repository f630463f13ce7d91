/*
 * Decides whether a history request can be served from locally stored binary bar files, returning
 * Ready or a Blocked result whose message begins with the formatted feed name. Checks run in a
 * fixed order, resolution, then factory presence, then feed support, then a path comparison, and
 * the first failure decides the message.
 */
using WELVORO.Api.Services;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Backtesting;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class BinaryBarResolver(
    Func<WelvoroConfiguration> getConfig,
    InstrumentClientFactory? instrumentClientFactory)
    : FeedItem
{
    public DataSourceResult ResolveBarFileStatus(HistoryRequest subscription)
    {
        var feedName = FormatFeedName(subscription.FeedId);
        var resolution = subscription.Resolution;
        // Second and tick requests are rejected before any factory or file check, so they get the
        // resolution message even when no factory is available.
        if (resolution.IsSecond || resolution.IsTick)
        {
            return DataSourceResult.Blocked(
                feedName
                + Localization.Messages.ResolutionUnsupportedPrefix()
                + RunDataPreparationService.FormatTimeframe(subscription.Resolution, false)
                + Localization.Messages.ResolutionUnsupportedSuffix());
        }

        if (instrumentClientFactory is null)
        {
            return DataSourceResult.Blocked(feedName + Localization.Messages.InstrumentClientFactoryUnavailable());
        }

        // Reached only with a non-null factory, because the null case has already returned.
        if (!instrumentClientFactory.SupportsFeed(subscription.FeedId))
        {
            return DataSourceResult.Blocked(feedName + Localization.Messages.FeedNotSupported());
        }

        // The market follows the feed id: the BinanceFutures feed maps to Market.BinanceFutures,
        // and every other feed that passed the support check maps to Market.Binance.
        var symbol = new Symbol(
            subscription.Symbol.Ticker,
            AssetClass.Crypto,
            subscription.FeedId == FeedIds.BinanceFutures ? Market.BinanceFutures : Market.Binance,
            null);
        var dataFolder = getConfig().DataFolder;
        // Daily requests use the daily binary path and every other resolution uses the general
        // one, both built under the current data folder.
        var path = subscription.Resolution == Timeframe.Daily
            ? BinaryBarReader.GetDailyBinaryPath(dataFolder, symbol, null)
            : BinaryBarReader.GetBinaryPath(dataFolder, symbol, null);
        // Ready only when the computed location matches the path the request carries, so a request
        // pointing elsewhere is blocked even if a file exists there.
        return PathHelper.PathsEqual(path, subscription.Path)
            ? DataSourceResult.Ready
            : DataSourceResult.Blocked(
                feedName
                + Localization.Messages.NoBinaryBarsPrefix()
                + subscription.Symbol.Ticker
                + Localization.Messages.TickerSuffix());
    }
}
