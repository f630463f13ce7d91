using WELVORO.Core.LiveBroker;
using WalkForwardAudit;

namespace App.Datafeeds;

/// <summary>
/// A history source that a run's data preparation can ask whether it serves a request (Ready, or
/// the reason it does not) and, where it downloads, fetch the missing bars. Each source answers
/// under its own method name; these members hand the question to it.
/// </summary>
internal abstract class FeedItem
{
    /// <summary>The venue name the status messages give the feed.</summary>
    public string GetName(string? feedId) => this switch
    {
        AlpacaBarProvider => string.Equals(feedId, TradingVenueIds.AlpacaCrypto, StringComparison.OrdinalIgnoreCase) ? "Alpaca Crypto" : "Alpaca",
        BinanceHistoryProvider => "Binance",
        CTraderHistoryProvider => "cTrader",
        BinaryBarResolver => string.Equals(feedId, FeedIds.BinanceFutures, StringComparison.OrdinalIgnoreCase) ? "Binance Futures" : "Binance",
        MassiveBarProvider => "Massive.com",
        _ => feedId ?? GetType().Name,
    };

    /// <summary>Whether this source serves the request, and why not.</summary>
    public DataSourceResult Check(HistoryRequest request) => this switch
    {
        AlpacaBarProvider alpaca => alpaca.LoadBars(request),
        BinanceHistoryProvider binance => binance.ResolveSource(request),
        CTraderHistoryProvider cTrader => cTrader.ResolveSource(request),
        BinaryBarResolver binary => binary.ResolveBarFileStatus(request),
        MassiveBarProvider massive => massive.LoadHistory(request),
        _ => DataSourceResult.Indeterminate(GetName(request.FeedId) + " does not serve " + request.FeedId + "."),
    };

    /// <summary>Whether this source can fetch missing bars, or only tell whether its file is there.</summary>
    public bool CanDownload => this is AlpacaBarProvider or MassiveBarProvider or CTraderHistoryProvider;

    /// <summary>Fetches the request's bars of the window into its file; returns the bars written.</summary>
    public async Task<long> DownloadAsync(HistoryRequest request, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        switch (this)
        {
            case AlpacaBarProvider alpaca:
                return await alpaca.DownloadAsync(request.Symbol.Ticker, request.Resolution, fromUtc, toUtc, request, cancellationToken).ConfigureAwait(false);
            case MassiveBarProvider massive:
                return await massive.DownloadAsync(request.Symbol.Ticker, request.Resolution, fromUtc, toUtc, request, cancellationToken).ConfigureAwait(false);
            case CTraderHistoryProvider cTrader:
                // The venue session stays open for this window's download only.
                using (var source = await cTrader.OpenSourceAsync(request, cancellationToken).ConfigureAwait(false))
                    return await source.DownloadAsync(fromUtc, toUtc, request, cancellationToken).ConfigureAwait(false);
            default:
                throw new InvalidOperationException(GetName(request.FeedId) + " does not download history.");
        }
    }
}
