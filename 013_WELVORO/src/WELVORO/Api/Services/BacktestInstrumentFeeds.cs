using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>The data feed an instrument reads when its request names none of its own.</summary>
internal static class BacktestInstrumentFeeds
{
    /// <summary>
    /// An Alpaca instrument with no feed account reads the selected stock feed (the saved
    /// selection, else the configured default); every other instrument is kept as it is.
    /// </summary>
    public static List<BacktestInstrumentRequest> ApplyFeedDefaults(
        List<BacktestInstrumentRequest> instruments,
        string dataFolder,
        string? defaultMarketDataFeed) =>
        instruments
            .Select(instrument => TradingVenueIds.TryNormalize(instrument.DataFeedId, out var venue) && venue == TradingVenueIds.Alpaca
                                  && string.IsNullOrWhiteSpace(instrument.DataFeedAccountId)
                ? instrument with { DataFeedAccountId = AlpacaStockFeeds.ResolveSelectedFeed(dataFolder, defaultMarketDataFeed) }
                : instrument)
            .ToList();
}
