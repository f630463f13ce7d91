/*
 * Adds a positional deconstructor to the nested archive rewrite plan record and declares a nested
 * record holding a UTC timestamp, four decimal prices and a volume count.
 */
using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    private sealed partial record ArchiveRewritePlan
    {
        /// <summary>
        /// Lets callers unpack a plan positionally, as in var (version, staged, ...) = plan, and
        /// the out-parameter order fixes each tuple position, so reordering would silently swap
        /// values wherever neighbouring types match, such as FromUtc and ToUtc.
        /// </summary>
        public void Deconstruct(out int Version, out string StagedFileName, out string PreviousArchiveSha256, out ArchiveBinding Binding, out string RouteFileName, out InteractiveBrokersMarketDataRoute Route, out MarketDataCoverageIdentity CoverageIdentity, out DateTime FromUtc, out DateTime ToUtc, out long ObservationCount, out DateTime RecheckAfterUtc, out IReadOnlyList<MarketDataCoverageReceipt> RetainedCoverage)
        {
            Version = this.Version;
            StagedFileName = this.StagedFileName;
            PreviousArchiveSha256 = this.PreviousArchiveSha256;
            Binding = this.Binding;
            RouteFileName = this.RouteFileName;
            Route = this.Route;
            CoverageIdentity = this.CoverageIdentity;
            FromUtc = this.FromUtc;
            ToUtc = this.ToUtc;
            ObservationCount = this.ObservationCount;
            RecheckAfterUtc = this.RecheckAfterUtc;
            RetainedCoverage = this.RetainedCoverage;
        }
    }

    /// <summary>
    /// As a positional record it gets value equality and its own deconstructor, and its constructor
    /// stores whatever prices and volume it is given without checking them.
    /// </summary>
    internal sealed record HistoryBar(
        DateTime TimestampUtc,
        decimal Open,
        decimal High,
        decimal Low,
        decimal Close,
        long Volume);
}
