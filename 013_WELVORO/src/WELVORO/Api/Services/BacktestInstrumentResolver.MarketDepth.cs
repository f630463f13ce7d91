using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Data.MarketDepth;

namespace Backtesting
{
    internal sealed partial class BacktestInstrumentResolver
    {
        /// <summary>
        /// The recorded depth files of each instrument that replays market depth, planned over the
        /// window, by instrument id; they lie in the data folder's market-depth layout of the symbol.
        /// </summary>
        internal static Dictionary<string, IPlannedMarketDepthReplaySource> PlanMarketDepthSources(
            string dataFolder,
            IReadOnlyList<(BacktestInstrumentRequest Instrument, Symbol Symbol)> instruments,
            DateTime startUtc,
            DateTime endUtc)
        {
            var sources = new Dictionary<string, IPlannedMarketDepthReplaySource>(StringComparer.Ordinal);
            foreach (var (instrument, symbol) in instruments)
            {
                if (!instrument.ReplayMarketDepth)
                    continue;
                sources[instrument.Id] = FileMarketDepthReplaySource.Plan(
                    MarketDepthRecordingPaths.GetSymbolDirectory(dataFolder, symbol),
                    (instrument.DataFeedId ?? string.Empty) + ":" + symbol.Ticker,
                    startUtc,
                    endUtc);
            }
            return sources;
        }
    }
}
