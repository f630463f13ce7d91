using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace Backtesting;

/// <summary>Data feed ID, venue symbol and timeframe of a backtest instrument.</summary>
internal readonly record struct BacktestInstrument(
    string SourceId,
    Symbol Symbol,
    Timeframe Timeframe)
{
    /// <summary>
    /// Resolves backtest instrument requests. Requests without a symbol are
    /// skipped, and each symbol is resolved for the request's
    /// <see cref="BacktestInstrumentRequest.DataFeedId"/>.
    /// </summary>
    /// <param name="instruments">The instruments to resolve.</param>
    public static IReadOnlyList<BacktestInstrument> FromRequests(
        IEnumerable<BacktestInstrumentRequest>? instruments)
    {
        // A null sequence throws; null entries are skipped below.
        ArgumentNullException.ThrowIfNull(instruments);

        var keys = new List<BacktestInstrument>();
        foreach (var instrument in instruments)
        {
            // Requests with a null or blank symbol are dropped, so the result can be shorter than
            // the input or empty.
            if (instrument is null || string.IsNullOrWhiteSpace(instrument.Symbol))
            {
                continue;
            }

            Timeframe timeframe;
            try
            {
                // Prefer the source resolution; fall back to the data resolution.
                var timeframeText = string.IsNullOrWhiteSpace(instrument.SourceResolution)
                    ? instrument.DataResolution
                    : instrument.SourceResolution;
                timeframe = Timeframe.Parse(timeframeText);
            }
            catch (Exception exception) when (
                exception is ArgumentException or FormatException or InvalidOperationException)
            {
                // Only argument, format and invalid-operation errors fall back to one minute; any
                // other exception propagates.
                timeframe = Timeframe.Minute;
            }

            // Input order is kept and duplicates are not removed.
            keys.Add(new BacktestInstrument(
                instrument.DataFeedId,
                WELVORO.Core.LiveBroker.TradingVenueSymbolResolver.ResolveForDataFeed(
                    instrument.Symbol,
                    instrument.DataFeedId),
                timeframe));
        }

        return keys;
    }
}
