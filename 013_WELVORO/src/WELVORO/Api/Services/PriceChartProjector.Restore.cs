using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Consolidation;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// Stored chart bars back into engine bars (consolidated to a coarser timeframe on request), and
/// engine bars projected to the chart type with the stored symbols kept.
/// </summary>
public static partial class PriceChartProjector
{
    /// <summary>
    /// The stored bars as engine bars in time order; with a timeframe, consolidated to it under the
    /// series' daily alignment. A timeframe finer than the stored one cannot be restored.
    /// </summary>
    public static List<Bar> RestoreStoredBars(IReadOnlyList<BarDto> stored, string? timeframe, string? dataFeedId = null)
    {
        var bars = new List<Bar>(stored.Count);
        foreach (var dto in stored.OrderBy(static bar => bar.Timestamp))
        {
            try
            {
                bars.Add(new Bar(Symbol.Parse(dto.Symbol), DateTime.SpecifyKind(dto.Timestamp, DateTimeKind.Utc), dto.Open, dto.High, dto.Low, dto.Close,
                    dto.Volume, Timeframe.Parse(dto.Timeframe), dto.SourceTickCount, dto.VolumeWeightedAveragePrice, null, dto.VolumeScale));
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                throw new BarRestoreException($"The stored bar of {dto.Symbol} at {dto.Timestamp:O} cannot be restored: {ex.Message}", ex);
            }
        }

        if (string.IsNullOrWhiteSpace(timeframe) || bars.Count == 0)
            return bars;
        var target = Timeframe.Parse(timeframe);
        var source = bars[0].Timeframe;
        if (target == source)
            return bars;
        if (target < source)
            throw new BarRestoreException($"Bars stored at {source} cannot be shown at the finer timeframe {target}.");

        var output = new List<Bar>();
        var consolidator = new BarConsolidator(target, ResolveStoredBarAlignment(bars[0].Symbol, dataFeedId));
        consolidator.BarConsolidated += output.Add;
        foreach (var bar in bars)
            consolidator.Update(bar);
        consolidator.Flush();
        return output;
    }

    /// <summary>The bars as the chart type shows them: candles as they are, Heikin-Ashi candles, or Renko bricks.</summary>
    public static List<BarDto> Project(List<Bar> bars, PriceChartSettings settings)
    {
        if (settings.IsRenko)
            return RenkoBarProjector.Project(bars, settings.RenkoBrickSize!.Value).Select(ToBarDto).ToList();
        var candles = bars.Select(ToBarDto).ToList();
        return settings.IsHeikinAshi ? ToHeikinAshiBars(candles) : candles;
    }

    /// <summary>The projected bars with the symbol text and instrument id of the stored bars of the same symbol.</summary>
    public static List<BarDto> PreservePersistedSymbols(List<BarDto> projected, IReadOnlyList<BarDto> persisted)
    {
        var stored = persisted
            .GroupBy(bar => Symbol.Parse(bar.Symbol))
            .ToDictionary(group => group.Key, group => group.First());
        return projected
            .Select(bar => stored.TryGetValue(Symbol.Parse(bar.Symbol), out var source)
                ? bar with { Symbol = source.Symbol, InstrumentId = source.InstrumentId }
                : bar)
            .ToList();
    }
}
