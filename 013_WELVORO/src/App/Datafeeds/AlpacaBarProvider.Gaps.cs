using WELVORO.Alpaca;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class AlpacaBarProvider
{
    /// <summary>The label the messages name the feed by: Alpaca, or Alpaca Crypto for the crypto feed.</summary>
    private static string NormalizeFeedLabel(string? feedId) =>
        string.Equals(feedId, TradingVenueIds.AlpacaCrypto, StringComparison.OrdinalIgnoreCase) ? "Alpaca Crypto" : "Alpaca";

    /// <summary>Ticks are quote or trade ticks as the request says; daily stays daily; every other bar is built from minutes.</summary>
    private static AlpacaDownloadResolution ToAlpacaTimeframe(HistoryRequest instrument) =>
        instrument.Resolution.IsTick
            ? instrument.QuoteTicks ? AlpacaDownloadResolution.QuoteTick : AlpacaDownloadResolution.Tick
            : instrument.Resolution == Timeframe.Daily
                ? AlpacaDownloadResolution.Daily
                : AlpacaDownloadResolution.Minute;
}
