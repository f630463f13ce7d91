using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive;

/// <summary>
/// The fields of the chart page loaders and of the Massive start-up holder.
/// </summary>
public partial class Program
{
    /// <summary>A page loader over an optimization candidate's stored backtest (LoadArtifactAsync).</summary>
    private sealed partial class ArtifactLoader
    {
        public CandidateBarArtifactReader Reader = null!;
        /// <summary>The optimization id.</summary>
        public string OptimizationId = null!;
        /// <summary>The candidate's backtest id.</summary>
        public string BacktestId = null!;
        /// <summary>The instrument shown.</summary>
        public BacktestInstrumentRequest Instrument = null!;
        /// <summary>The candidate's backtest, whose run manifest the page is read under.</summary>
        public BacktestResultResponse Backtest = null!;
    }

    /// <summary>A page loader over a portfolio member's source backtest (LoadManifestArtifactAsync).</summary>
    private sealed partial class ManifestArtifactLoader
    {
        public CandidateBarArtifactReader Reader = null!;
        /// <summary>The source optimization id.</summary>
        public string SourceOptimizationId = null!;
        /// <summary>The source backtest id.</summary>
        public string SourceBacktestId = null!;
        /// <summary>The member's instrument.</summary>
        public BacktestInstrumentRequest Instrument = null!;
        /// <summary>The chart timeframe.</summary>
        public Timeframe ChartTimeframe;
        /// <summary>The member, whose stored source holds the run manifest.</summary>
        public Wrappers.PortfolioArtifactRecord Member = null!;
    }

    /// <summary>The logger and Massive service of the start-up tail marking (InitializeMassiveAsync).</summary>
    private sealed class MassiveServiceHolder
    {
        public ILogger Logger = null!;
        public MassiveDataService? Service;
        /// <summary>Set before the marking starts.</summary>
        public bool TailsMarked;

        /// <summary>The coverage identity of a symbol's history at a timeframe, as the built service names it.</summary>
        internal MarketDataCoverageIdentity GetCoverageIdentity(string symbol, Timeframe timeframe) => Service!.GetHistoryCoverageIdentity(symbol, timeframe);
    }
}
