using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>A page of a stored backtest's bars, with the series' total, its identity and its last bar's time in UTC ticks.</summary>
public sealed record CandidateBarBatch(int TotalCount, IReadOnlyList<BarDto> Bars, string ArtifactIdentity, long? SourceEndUtcTicks);

/// <summary>
/// Pages of a candidate backtest's stored bars at a chart timeframe, as the candidate chart loaders
/// read them (ArtifactLoader and ManifestArtifactLoader, the candidate chart's
/// indicator cache).
/// </summary>
public sealed class CandidateBarArtifactReader(OptimizationResultSerializer serializer)
{
    /// <summary>
    /// count bars from offset of the backtest's stored bars, restored to the timeframe (blank: as
    /// stored); null when the backtest is not stored. Every call reads the stored file, so a forced
    /// refresh reads what any other read does.
    /// </summary>
    internal async Task<CandidateBarBatch?> LoadBatchAsync(string optimizationId, string backtestId, bool forceRefresh, string instrumentId,
        string? timeframe, int offset, int count, BacktestRunManifest? manifest)
    {
        var stored = await serializer.LoadBacktestBarsAsync(optimizationId, backtestId, manifest!).ConfigureAwait(false);
        if (stored is null)
            return null;
        var bars = PriceChartProjector.RestoreStoredBars(stored, timeframe).Select(PriceChartProjector.ToBarDto).ToList();
        return new CandidateBarBatch(
            bars.Count,
            bars.Skip(Math.Max(0, offset)).Take(Math.Max(0, count)).ToList(),
            string.Join('|', optimizationId, backtestId, instrumentId, timeframe ?? string.Empty),
            bars.Count == 0 ? null : bars[^1].Timestamp.Ticks);
    }
}
