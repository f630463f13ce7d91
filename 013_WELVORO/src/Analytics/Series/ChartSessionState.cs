/*
 * Keeps one chart's rolling window of recent bars and turns it into what the chart shows. That is
 * either plain bars with the in-progress live bar laid over them, or Heikin-Ashi and Renko
 * projections held in a cache together with the builder that made them. Bars enter through
 * AppendRecentBar, MergeRecentBar, RebuildFromBars or ReplaceHistory, and changes to the window
 * here are made while holding BarLock. Live data extends the projection cache one step at a time
 * through ProjectLiveBar, ProjectPricePoint and ProjectHeikinAshiBar, while ApplySettings throws
 * the cache away and replays the whole window. Quote seeding is guarded separately by QuoteLock.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Services;

namespace Analytics.Series;
internal sealed partial class ChartSessionState
{
    private decimal? _seedBid;
    private decimal? _seedAsk;
    private decimal? _lastBid;
    private DateTime? RenkoPriceTimestamp;
    private DateTime? RenkoBarTimestamp;
    private int RenkoStartupPendingTicks;
    private int RenkoStartupGuardTicks;
    private Backtesting.LiveBarBuilder? _liveConsolidator;
    private ChartMarketHours? _marketHours;
    private PendingBarState? _pendingMinuteBar;
    private PendingBarState? _pendingSecondBar;
    private RenkoBarBuilder? _projectedBarBuilder;
    private HeikinAshiBarBuilder? _heikinAshiBuilder;
    private bool _useTickBasedRenko = true;
    /// <summary>
    /// Marked volatile so that a read on one thread sees the latest write from another without
    /// taking a lock.
    /// </summary>
    private volatile bool ChartWindowComplete;
    private decimal? MinimumPrice;
    private decimal? MaximumPrice;

    /// <summary>
    /// Seeds quotes only while nothing has been quoted yet and the window is not complete. It
    /// returns false, without calling promote, once LastBid or LastAsk is set.
    /// </summary>
    public bool TrySeedQuotes(decimal bid, decimal ask, Action promote)
    {
        ArgumentNullException.ThrowIfNull(promote);

        lock (QuoteLock)
        {
            if (ChartWindowComplete || LastBid is not null || LastAsk is not null)
                return false;

            SeedBid = bid;
            SeedAsk = ask;
            // Runs while QuoteLock is still held, so no other seeding call can interleave before
            // promote finishes.
            promote();
            return true;
        }
    }

    public void AppendRecentBar(WELVORO.Core.Models.Bar bar, int windowMinutes)
    {
        // A null MarketHours keeps every bar; only an explicit false from Keeps drops it.
        if (MarketHours?.Keeps(bar) == false)
            return;

        BarDto projected = PriceChartProjector.ToBarDto(bar);
        lock (BarLock)
        {
            BarDto[] recentBars = RecentBars.ToArray();
            // Walks the snapshot from newest to oldest and stops at the first older timestamp,
            // which relies on the queue being in ascending order. A bar with an equal timestamp
            // replaces the stored one only if its volume is strictly larger; otherwise the
            // incoming bar is dropped.
            for (int index = recentBars.Length - 1; index >= 0; index--)
            {
                if (recentBars[index].Timestamp == projected.Timestamp)
                {
                    if (projected.QuantityVolume > recentBars[index].QuantityVolume)
                        UpsertRecentBar(projected, windowMinutes);
                    return;
                }

                if (recentBars[index].Timestamp < projected.Timestamp)
                    break;
            }

            // The new bar goes on the tail without re-deriving projections, unlike the upsert
            // path. Example with windowMinutes 3: a queue of 3 grows to 4, and then the oldest is
            // dequeued. A windowMinutes of zero or less empties the queue.
            RecentBars.Enqueue(projected);
            while (RecentBars.Count > windowMinutes && RecentBars.TryDequeue(out _))
            {
            }
        }
    }

    public bool MergeRecentBar(WELVORO.Core.Models.Bar bar, int windowMinutes)
    {
        if (MarketHours?.Keeps(bar) == false)
            return false;

        BarDto projected = PriceChartProjector.ToBarDto(bar);
        lock (BarLock)
        {
            foreach (BarDto existing in RecentBars)
            {
                // The opposite tie rule from AppendRecentBar: equal volume still replaces, and
                // only a strictly smaller volume is rejected.
                if (existing.Timestamp == projected.Timestamp && projected.QuantityVolume < existing.QuantityVolume)
                    return false;
            }

            UpsertRecentBar(projected, windowMinutes);
            return true;
        }
    }

    public void RebuildFromBars(IReadOnlyList<WELVORO.Core.Models.Bar> bars, int windowMinutes)
    {
        ChartMarketHours? marketHours = MarketHours;
        if (marketHours is not null)
            bars = marketHours.Filter(bars);

        // An empty input, or one emptied by the market-hours filter, leaves the current window and
        // projections untouched.
        if (bars.Count == 0)
            return;

        lock (BarLock)
        {
            // GroupBy keeps input order within each group, so for duplicate timestamps the last
            // bar supplied wins.
            List<WELVORO.Core.Models.Bar> ordered = bars
                .GroupBy(bar => bar.Timestamp)
                .Select(group => group.Last())
                .OrderBy(bar => bar.Timestamp)
                .ToList();
            Dictionary<DateTime, WELVORO.Core.Models.Bar> merged = ordered.ToDictionary(bar => bar.Timestamp);
            DateTime latestTimestamp = ordered[ordered.Count - 1].Timestamp;

            // Recent bars newer than the newest incoming bar are kept on top of the history. For
            // example, history ending at 10:05 plus recent bars at 10:06 and 10:07 yields a window
            // that ends at 10:07.
            foreach (BarDto recent in RecentBars.Where(recent => recent.Timestamp > latestTimestamp).OrderBy(recent => recent.Timestamp))
                merged[recent.Timestamp] = ToSourceBar(recent);

            List<BarDto> window = merged.Values
                .OrderBy(bar => bar.Timestamp)
                .TakeLast(Math.Max(1, windowMinutes))
                .Select(PriceChartProjector.ToBarDto)
                .ToList();

            RecentBars.Clear();
            foreach (BarDto bar in window)
                RecentBars.Enqueue(bar);

            // The projections came from the replaced bars, so they are rebuilt from the new window.
            ApplySettings(ProjectedBarsSettings, window, windowMinutes);
        }
    }

    /// <summary>
    /// Returns the window sorted by time. With preserveBars it returns the raw bars. For Renko and
    /// Heikin-Ashi it returns a copy of the projection cache, rebuilt first if the settings
    /// changed. Otherwise it returns raw bars with the live bar merged in.
    /// </summary>
    public List<BarDto> GetChartBars(bool preserveBars, PriceChartSettings settings, int windowMinutes)
    {
        lock (BarLock)
        {
            List<BarDto> bars = RecentBars.ToArray().OrderBy(bar => bar.Timestamp).ToList();
            if (preserveBars)
                return TrimProjectedBars(windowMinutes, bars);

            if (settings.IsRenko || settings.IsHeikinAshi)
            {
                if (ProjectedBarsSettings != settings)
                    ApplySettings(settings, bars, windowMinutes);

                return TrimProjectedBars(windowMinutes, ProjectedBarsCache.ToList());
            }

            // A pending second bar takes precedence over a pending minute bar as the freshest live
            // data.
            WELVORO.Core.Models.Bar? liveBar = PendingSecondBar?.ToSourceBar() ?? PendingMinuteBar?.ToSourceBar();
            if (LiveConsolidator is not null)
            {
                if (liveBar is not null)
                {
                    WELVORO.Core.Models.Bar? workingBar = LiveConsolidator.WorkingBar;
                    WELVORO.Core.Models.Bar? previewBar = LiveConsolidator.PreviewMerge(liveBar);
                    if (previewBar is not null)
                    {
                        // When the preview lands in a new period, the consolidator's current
                        // working bar is first added to the list, so that period still shows
                        // before the preview replaces it as the live bar.
                        if (workingBar is not null && previewBar.Timestamp != workingBar.Timestamp)
                            UpsertBar(bars, PriceChartProjector.ToBarDto(workingBar));

                        liveBar = previewBar;
                    }
                }
                else if (LiveConsolidator.WorkingBar is not null)
                {
                    liveBar = LiveConsolidator.WorkingBar;
                }
            }

            if (liveBar is not null && (MarketHours?.Keeps(liveBar) ?? true))
                UpsertBar(bars, PriceChartProjector.ToBarDto(liveBar));

            return TrimProjectedBars(windowMinutes, bars.OrderBy(bar => bar.Timestamp).ToList());
        }
    }

    /// <summary>
    /// Overlays this session's bars on the caller's bars by timestamp. updateRawBars chooses
    /// between freshly computed bars and the stored ones, and abridge keeps any timestamp the
    /// caller already has.
    /// </summary>
    public List<BarDto> ProjectChartBars(IReadOnlyList<BarDto> bars, bool preserveRawBars, PriceChartSettings settings, int windowMinutes, bool updateRawBars = true, bool abridge = false)
    {
        List<BarDto> projected = (updateRawBars) ? GetChartBars(preserveRawBars, settings, windowMinutes) : GetStoredChartBars();
        if (projected.Count == 0)
            return bars.ToList();

        if (bars.Count == 0)
            return projected.OrderBy(bar => bar.Timestamp).ToList();

        Dictionary<DateTime, BarDto> merged = [];
        foreach (BarDto bar in bars)
            merged[bar.Timestamp] = bar;

        DateTime? workingTimestamp = null;
        // The last projected bar counts as the working bar only when live state exists, and
        // MergeBar is told which bar that is.
        if (updateRawBars && projected.Count > 0 && (PendingSecondBar.HasValue || PendingMinuteBar.HasValue || LiveConsolidator?.WorkingBar is not null))
            workingTimestamp = projected[projected.Count - 1].Timestamp;

        foreach (BarDto bar in projected)
        {
            if (abridge && merged.ContainsKey(bar.Timestamp))
                continue;

            // Caller and session bars are merged only for the default chart type without
            // preserveRawBars; in every other case the session bar replaces the caller's bar
            // outright.
            if (!preserveRawBars && settings.ChartType == default && merged.TryGetValue(bar.Timestamp, out BarDto? existing))
                merged[bar.Timestamp] = MergeBar(existing, bar, workingTimestamp == bar.Timestamp);
            else
                merged[bar.Timestamp] = bar;
        }

        return merged.Values
            .Where(IsRenderable)
            .OrderBy(bar => bar.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Builds with local builders and never touches the cache. The since filter runs after
    /// building, so bars before since still warm up the Heikin-Ashi or Renko state even though they
    /// are left out of the result.
    /// </summary>
    public List<BarDto> BuildProjectedBars(IReadOnlyList<WELVORO.Core.Models.Bar> bars, DateTime since, PriceChartSettings settings)
    {
        if (bars.Count == 0)
            return [];

        List<BarDto> projected;
        if (settings.IsHeikinAshi)
        {
            HeikinAshiBarBuilder builder = new();
            projected = new(bars.Count);
            foreach (WELVORO.Core.Models.Bar sourceBar in bars.OrderBy(bar => bar.Timestamp))
                projected.Add(PriceChartProjector.ToBarDto(builder.AddSourceBar(sourceBar)));
        }
        else if (settings.IsRenko)
        {
            // A missing RenkoBrickSize throws here, because .Value on an empty nullable raises
            // InvalidOperationException.
            RenkoBarBuilder builder = new(settings.RenkoBrickSize!.Value);
            projected = [];
            foreach (WELVORO.Core.Models.Bar sourceBar in bars.OrderBy(bar => bar.Timestamp))
                projected.AddRange(MergeProjectedBars(builder.AddSourceBar(sourceBar), projected));
        }
        else
        {
            projected = bars
                .Select(PriceChartProjector.ToBarDto)
                .OrderBy(bar => bar.Timestamp)
                .ToList();
        }

        return projected
            .Where(bar => bar.Timestamp >= since)
            .Where(IsRenderable)
            .OrderBy(bar => bar.Timestamp)
            .ToList();
    }

    public void ResetProjectedBars(bool preserveBars, PriceChartSettings settings, int windowMinutes)
    {
        lock (BarLock)
        {
            List<BarDto> bars = RecentBars.ToArray().OrderBy(bar => bar.Timestamp).ToList();
            if (preserveBars)
            {
                ProjectedBarsCache = bars;
                ProjectedBarBuilder = null;
                HeikinAshiBuilder = null;
                ProjectedBarsSettings = settings;
                return;
            }

            if (settings.IsRenko || settings.IsHeikinAshi)
            {
                // Switching off tick-based Renko lets later upserts rebuild Renko projections from
                // bars again.
                UseTickBasedRenko = false;
                ApplySettings(settings, bars, windowMinutes);
                return;
            }

            ProjectedBarsCache = [];
            ProjectedBarBuilder = null;
            HeikinAshiBuilder = null;
            ProjectedBarsSettings = settings;
            UseTickBasedRenko = false;
        }
    }

    /// <summary>
    /// Feeds one bar into the long-lived Renko builder and returns only the new bricks. The cache
    /// and builder start over if the settings differ from those the cache was built with.
    /// </summary>
    public List<BarDto> ProjectLiveBar(bool preserveBars, WELVORO.Core.Models.Bar sourceBar, PriceChartSettings settings, int windowMinutes)
    {
        if (preserveBars || !settings.IsRenko)
            return [];

        lock (BarLock)
        {
            if (ProjectedBarsSettings != settings)
            {
                ProjectedBarsSettings = settings;
                ProjectedBarsCache = [];
                ProjectedBarBuilder = null;
            }

            ProjectedBarBuilder ??= new RenkoBarBuilder(settings.RenkoBrickSize!.Value);
            List<BarDto> projected = MergeProjectedBars(ProjectedBarBuilder.AddSourceBar(sourceBar), ProjectedBarsCache);
            if (projected.Count == 0)
                return projected;

            // The cache grows by the new bricks and is trimmed to the window, while the caller
            // receives only the additions.
            ProjectedBarsCache = TrimProjectedBars(windowMinutes, [.. ProjectedBarsCache, .. projected]);
            return projected;
        }
    }

    public List<BarDto> ProjectPricePoint(bool preserveBars, WELVORO.Core.Models.Symbol symbol, WELVORO.Core.Models.Timeframe timeframe, PriceChartSettings settings, decimal price, DateTime timestamp, int windowMinutes)
    {
        // Like ProjectLiveBar, but it feeds a single price at a timestamp instead of a whole bar.
        if (preserveBars || !settings.IsRenko)
            return [];

        lock (BarLock)
        {
            if (ProjectedBarsSettings != settings)
            {
                ProjectedBarsCache = [];
                ProjectedBarBuilder = null;
            }

            ProjectedBarsSettings = settings;
            ProjectedBarBuilder ??= new RenkoBarBuilder(settings.RenkoBrickSize!.Value);
            List<BarDto> projected = MergeProjectedBars(ProjectedBarBuilder.AddPricePoint(symbol, timestamp, price, 0, timeframe), ProjectedBarsCache);
            if (projected.Count > 0)
                ProjectedBarsCache = TrimProjectedBars(windowMinutes, [.. ProjectedBarsCache, .. projected]);

            return projected;
        }
    }

    /// <summary>
    /// Adds exactly one Heikin-Ashi bar per source bar, continuing from the builder's previous
    /// state.
    /// </summary>
    public List<BarDto> ProjectHeikinAshiBar(bool preserveBars, WELVORO.Core.Models.Bar sourceBar, PriceChartSettings settings, int windowMinutes)
    {
        if (preserveBars || !settings.IsHeikinAshi)
            return [];

        lock (BarLock)
        {
            if (ProjectedBarsSettings != settings)
            {
                ProjectedBarsCache = [];
                HeikinAshiBuilder = null;
            }

            ProjectedBarsSettings = settings;
            HeikinAshiBuilder ??= new HeikinAshiBarBuilder();
            BarDto projected = PriceChartProjector.ToBarDto(HeikinAshiBuilder.AddSourceBar(sourceBar));
            ProjectedBarsCache = TrimProjectedBars(windowMinutes, [.. ProjectedBarsCache, projected]);
            return [projected];
        }
    }

    public void ReplaceHistory(IEnumerable<BarDto> bars, IEnumerable<ChartIndicatorSeriesDto> indicatorSeries, PriceChartSettings settings, int windowMinutes)
    {
        // Trimming runs on the caller's bars before the lock is taken.
        List<BarDto> ordered = TrimProjectedBars(windowMinutes, bars.OrderBy(bar => bar.Timestamp).ToList());
        lock (BarLock)
        {
            LatestIndicatorSeries = indicatorSeries.ToList();
            RecentBars.Clear();
            foreach (BarDto bar in ordered)
                RecentBars.Enqueue(bar);

            ProjectedBarsCache = ordered.ToList();
            // Pending live bars and builders are cleared. The next incremental projection
            // therefore starts a fresh builder with no memory of bars before this history.
            PendingMinuteBar = null;
            PendingSecondBar = null;
            ProjectedBarBuilder = null;
            HeikinAshiBuilder = null;
            ProjectedBarsSettings = settings;
        }
    }

    /// <summary>
    /// Does not lock by itself; every call in this class is made while BarLock is held. It keeps
    /// the builder used for the replay so that incremental calls can continue from the last
    /// replayed bar.
    /// </summary>
    public void ApplySettings(PriceChartSettings settings, List<BarDto> bars, int windowMinutes)
    {
        ProjectedBarsSettings = settings;
        ProjectedBarsCache = [];
        ProjectedBarBuilder = null;
        HeikinAshiBuilder = null;
        // With no bars the cache stays empty but the new settings are still recorded.
        if (bars.Count == 0)
            return;

        if (settings.IsHeikinAshi)
        {
            HeikinAshiBarBuilder builder = new();
            List<BarDto> bars1 = new(bars.Count);
            foreach (BarDto bar in bars)
                bars1.Add(PriceChartProjector.ToBarDto(builder.AddSourceBar(ToSourceBar(bar))));
            HeikinAshiBuilder = builder;
            ProjectedBarsCache = TrimProjectedBars(windowMinutes, bars1);
            return;
        }

        if (!settings.IsRenko)
            return;

        decimal brickSize = settings.RenkoBrickSize!.Value;
        RenkoBarBuilder renkoBuilder = new(brickSize);
        List<BarDto> bars2 = [];
        foreach (BarDto bar in bars)
            bars2.AddRange(MergeProjectedBars(renkoBuilder.AddSourceBar(ToSourceBar(bar)), bars2));
        ProjectedBarBuilder = renkoBuilder;
        ProjectedBarsCache = TrimProjectedBars(windowMinutes, bars2);
    }

    /// <summary>
    /// Replaces any bar with the same timestamp, re-sorts and keeps the newest windowMinutes bars,
    /// then brings the projections into line. Callers must hold BarLock.
    /// </summary>
    private void UpsertRecentBar(BarDto bar, int windowMinutes)
    {
        List<BarDto> ordered = RecentBars.ToArray()
            .Where(existing => existing.Timestamp != bar.Timestamp)
            .Append(bar)
            .OrderBy(static existing => existing.Timestamp)
            .ToList();

        if (ordered.Count > windowMinutes)
            ordered = ordered.Skip(ordered.Count - windowMinutes).ToList();

        RecentBars.Clear();
        foreach (BarDto existing in ordered)
            RecentBars.Enqueue(existing);

        // Heikin-Ashi and bar-based Renko are replayed from the new window. Tick-based Renko keeps
        // its cache, and any other chart type has its cache cleared.
        if (ProjectedBarsSettings.IsHeikinAshi || (ProjectedBarsSettings.IsRenko && !UseTickBasedRenko))
        {
            ApplySettings(ProjectedBarsSettings, ordered, windowMinutes);
            return;
        }

        if (!ProjectedBarsSettings.IsRenko)
        {
            ProjectedBarsCache = [];
            ProjectedBarBuilder = null;
            HeikinAshiBuilder = null;
        }
    }

    /// <summary>
    /// Makes bricks strictly later than the cached tail at millisecond precision. For example, with
    /// the cache ending at 10:00:00.000 and two bricks stamped 10:00:00.000, the bricks become
    /// 10:00:00.001 and 10:00:00.002.
    /// </summary>
    private static List<BarDto> MergeProjectedBars(List<WELVORO.Core.Models.Bar> projected, List<BarDto> cached)
    {
        if (projected.Count == 0)
            return [];

        List<BarDto> result = new(projected.Count);
        DateTime? latestTimestamp = cached.LastOrDefault()?.Timestamp;
        foreach (WELVORO.Core.Models.Bar bar in projected)
        {
            DateTime timestamp = bar.Timestamp;
            if (latestTimestamp is not null && timestamp.Ticks / TimeSpan.TicksPerMillisecond <= latestTimestamp.Value.Ticks / TimeSpan.TicksPerMillisecond)
                timestamp = latestTimestamp.Value.AddMilliseconds(1);

            // Rebuilds the bar with the adjusted timestamp and carries VolumeKind across through
            // the initializer.
            result.Add(PriceChartProjector.ToBarDto(new WELVORO.Core.Models.Bar(bar.Symbol, timestamp, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, bar.Timeframe, bar.SourceTickCount, bar.VolumeWeightedAveragePrice, bar.SourceBidAsk, bar.VolumeScale) { VolumeKind = bar.VolumeKind }));
            latestTimestamp = timestamp;
        }

        return result;
    }
}
