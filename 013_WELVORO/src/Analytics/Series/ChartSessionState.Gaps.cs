using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Services;

namespace Analytics.Series;

/// <summary>
/// The chart state's locks, the recent bars and projections the chart is drawn from, the live
/// quote and pending bars, and the helpers that trim, merge and filter bars.
/// </summary>
internal sealed partial class ChartSessionState
{
    /// <summary>Guards the seed and live quotes.</summary>
    public object QuoteLock { get; } = new();

    /// <summary>Guards the recent bars and the projections.</summary>
    public object BarLock { get; } = new();

    /// <summary>The newest bars in timestamp order, as many as the chart's window.</summary>
    public ConcurrentQueue<BarDto> RecentBars { get; } = new();

    /// <summary>The Renko or Heikin-Ashi bars projected from the recent bars.</summary>
    public List<BarDto> ProjectedBarsCache { get; set; } = [];

    /// <summary>The chart settings the projections were built for.</summary>
    public PriceChartSettings ProjectedBarsSettings { get; set; }

    public List<ChartIndicatorSeriesDto> LatestIndicatorSeries { get; set; } = [];

    public RenkoBarBuilder? ProjectedBarBuilder { get => _projectedBarBuilder; set => _projectedBarBuilder = value; }

    public HeikinAshiBarBuilder? HeikinAshiBuilder { get => _heikinAshiBuilder; set => _heikinAshiBuilder = value; }

    public bool UseTickBasedRenko { get => _useTickBasedRenko; set => _useTickBasedRenko = value; }

    public Backtesting.LiveBarBuilder? LiveConsolidator { get => _liveConsolidator; set => _liveConsolidator = value; }

    public ChartMarketHours? MarketHours { get => _marketHours; set => _marketHours = value; }

    public PendingBarState? PendingMinuteBar { get => _pendingMinuteBar; set => _pendingMinuteBar = value; }

    public PendingBarState? PendingSecondBar { get => _pendingSecondBar; set => _pendingSecondBar = value; }

    public decimal? SeedBid { get => _seedBid; set => _seedBid = value; }

    public decimal? SeedAsk { get => _seedAsk; set => _seedAsk = value; }

    public decimal? LastBid { get => _lastBid; set => _lastBid = value; }

    public decimal? LastAsk { get; set; }

    /// <summary>The close of the newest live bar.</summary>
    public decimal? LastPrice { get; set; }

    /// <summary>The timestamp of the last minute bar the session's engine or consolidator took.</summary>
    public DateTime LastProcessedMinuteBarTimestamp { get; set; }

    /// <summary>The bid the chart shows: the live one, else the seeded one.</summary>
    public decimal? DisplayBid => LastBid ?? SeedBid;

    /// <summary>The ask the chart shows: the live one, else the seeded one.</summary>
    public decimal? DisplayAsk => LastAsk ?? SeedAsk;

    /// <summary>Drops the seeded quote once a live quote replaces it.</summary>
    public void ResetEditorQuote()
    {
        SeedBid = null;
        SeedAsk = null;
    }

    /// <summary>The stored bars without the pending live bar, in timestamp order.</summary>
    private List<BarDto> GetStoredChartBars()
    {
        lock (BarLock)
            return RecentBars.ToArray().OrderBy(bar => bar.Timestamp).ToList();
    }

    /// <summary>The newest windowMinutes bars (at least one) of bars in timestamp order.</summary>
    private static List<BarDto> TrimProjectedBars(int windowMinutes, List<BarDto> bars)
    {
        var window = Math.Max(1, windowMinutes);
        return bars.Count <= window ? bars : bars.Skip(bars.Count - window).ToList();
    }

    /// <summary>Puts the bar in the list, replacing the bar at its timestamp.</summary>
    private static void UpsertBar(List<BarDto> bars, BarDto bar)
    {
        var index = bars.FindIndex(existing => existing.Timestamp == bar.Timestamp);
        if (index >= 0)
            bars[index] = bar;
        else
            bars.Add(bar);
    }

    /// <summary>A bar can be drawn when its prices are positive and its high and low hold the open and close.</summary>
    private static bool IsRenderable(BarDto bar)
        => bar.Open > 0m && bar.High > 0m && bar.Low > 0m && bar.Close > 0m
            && bar.High >= Math.Max(bar.Open, bar.Close)
            && bar.Low <= Math.Min(bar.Open, bar.Close);

    /// <summary>
    /// The caller's bar with the projected one at the same time: a working bar is taken as the
    /// projection shows it; a completed bar keeps the caller's open and widens to both ranges.
    /// </summary>
    private static BarDto MergeBar(BarDto existing, BarDto projected, bool isWorkingBar)
    {
        if (isWorkingBar)
            return projected;

        return existing with
        {
            High = Math.Max(existing.High, projected.High),
            Low = Math.Min(existing.Low, projected.Low),
            Close = projected.Close,
            Volume = Math.Max(existing.Volume, projected.Volume),
        };
    }

    /// <summary>The bar a stored chart bar came from.</summary>
    private static WELVORO.Core.Models.Bar ToSourceBar(BarDto bar)
        => new(
            WELVORO.Core.Models.Symbol.Parse(bar.Symbol),
            bar.Timestamp,
            bar.Open,
            bar.High,
            bar.Low,
            bar.Close,
            bar.Volume,
            string.IsNullOrWhiteSpace(bar.Timeframe) ? null : WELVORO.Core.Models.Timeframe.Parse(bar.Timeframe),
            bar.SourceTickCount,
            bar.VolumeWeightedAveragePrice,
            null,
            bar.VolumeScale)
        {
            VolumeKind = bar.VolumeKind,
        };
}
