using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;

namespace WELVORO.Screener.Data;

/// <summary>
/// Loads just the recent history a screener filter needs before it is armed: the newest
/// <c>count</c> target-timeframe bars, not a bar-history stream that grows unboundedly.
/// The source timeframe is chosen from the target timeframe (second bars, daily bars or
/// minute bars), falling back to ticks for seconds and to minutes for daily-based
/// timeframes when the loader has no history for the preferred source. A look-back window
/// sized from <c>count</c> is loaded, consolidated to the target timeframe where needed,
/// and only the newest <c>count</c> bars are kept in memory.
/// </summary>
public static class ScreenerHistoryLoader
{
    /// <summary>
    /// Returns the newest <paramref name="count"/> (target-timeframe) bars for
    /// <paramref name="symbol"/>/<paramref name="timeframe"/>, or fewer if the loader has
    /// no more history available. Throws <see cref="OperationCanceledException"/> if
    /// <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public static Task<IReadOnlyList<Bar>> GetRecentBarsAsync(IDataLoader loader, Symbol symbol, Timeframe timeframe,
        int count, CancellationToken cancellationToken = default)
    {
        return GetRecentBarsAsync(loader, symbol, timeframe, count, cancellationToken, null, null);
    }

    /// <summary>
    /// Like <see cref="GetRecentBarsAsync(IDataLoader, Symbol, Timeframe, int, CancellationToken)"/>
    /// but ignores source bars newer than the source-specific bound: minute-source bars after
    /// <paramref name="minuteSourceThroughUtc"/> and daily-source bars after
    /// <paramref name="dailySourceThroughUtc"/> (for daily-based timeframes loaded from
    /// minutes, the last minute of that day). Seconds/ticks screening keeps its normal
    /// recent lookback.
    /// </summary>
    public static async Task<IReadOnlyList<Bar>> GetRecentBarsAsync(IDataLoader loader, Symbol symbol,
        Timeframe timeframe, int count, CancellationToken cancellationToken,
        DateTime? minuteSourceThroughUtc, DateTime? dailySourceThroughUtc,
        Func<Bar, bool>? includeBar = null)
    {
        var buffer = new BarRingBuffer { Filter = includeBar, Capacity = count };
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(symbol);
        if (buffer.Capacity <= 0)
            return Array.Empty<Bar>();

        var source = GetSourceTimeframe(timeframe);
        (DateTime? loaderFirst, DateTime? loaderLast) = GetLoaderTimestampRange(loader, symbol, source);
        // Second frames fall back to ticks when there are no recorded second bars.
        if (timeframe.IsSecond && (loaderFirst == null || loaderLast == null))
        {
            source = Timeframe.Tick;
            (loaderFirst, loaderLast) = GetLoaderTimestampRange(loader, symbol, source);
        }
        // Daily-based frames fall back to minute bars when there is no daily history.
        if (source == Timeframe.Daily && (loaderFirst == null || loaderLast == null))
        {
            source = Timeframe.Minute;
            (loaderFirst, loaderLast) = GetLoaderTimestampRange(loader, symbol, source);
        }
        if (loaderFirst == null || loaderLast == null)
            return Array.Empty<Bar>();

        var first = ToUtc(loaderFirst.Value);
        var last = ToUtc(loaderLast.Value);
        // Minute sources are read to the last tick of the newest day, so that day's minutes are
        // all included; for example, a last stamp of 14:32 on day D becomes D 23:59:59.9999999.
        var end = source == Timeframe.Minute ? last.Date.AddDays(1).AddTicks(-1) : last;
        DateTime? cutoff = source == Timeframe.Daily
            ? dailySourceThroughUtc
            : source == Timeframe.Minute ? minuteSourceThroughUtc : null;
        if (source == Timeframe.Minute && GetSourceTimeframe(timeframe) == Timeframe.Daily && dailySourceThroughUtc.HasValue)
        {
            // Daily-based frames built from minutes stop at the last minute of the daily cut-off's
            // day (for example, D 15:00 becomes D 23:59), but an earlier minute cut-off still
            // wins.
            var dailyCutoff = dailySourceThroughUtc.Value.Date.AddDays(1).AddMinutes(-1);
            if (cutoff == null || cutoff > dailyCutoff)
                cutoff = dailyCutoff;
        }
        if (cutoff.HasValue && cutoff.Value < end)
            end = cutoff.Value;
        // A cut-off before the earliest data leaves nothing to load.
        if (end < first) return Array.Empty<Bar>();

        var alignment = GetAlignment(symbol);
        // The look-back is measured from the newest real data point rather than from the end of
        // the padded day.
        var start = GetSourceGap(first, end < last ? end : last, timeframe, buffer.Capacity, alignment);
        buffer.Items = new Bar[buffer.Capacity];
        buffer.Head = 0;
        buffer.Size = 0;

        // The cut-off is always null for tick sources, so this path does not filter.
        if (timeframe.IsSecond && source.IsTick)
        {
            var consolidator = new TickConsolidator(timeframe, alignment);
            // The handler is subscribed before any data is fed in, so no bar is missed.
            consolidator.BarConsolidated += buffer.OnBarConsolidated;
            await foreach (var tick in loader.LoadTicksForBarConsolidationAsync(symbol, start, end, cancellationToken).ConfigureAwait(false))
            {
                consolidator.Update(tick.Symbol, tick.Timestamp, tick.Price, tick.Size, tick.UpdatesHighLow, tick.UpdatesOpenClose, tick.UpdatesVolume, tick.SizeScale, out _);
            }
            // Flush emits the bar that is still being built from the last ticks.
            consolidator.Flush();
        }
        else if ((source == timeframe && (!timeframe.IsSecond || timeframe.ToTimeSpan() == TimeSpan.FromSeconds(1))) || timeframe.IsTick)
        {
            await foreach (var bar in LoadBarsAsync(loader, symbol, source, start, end, cancellationToken).ConfigureAwait(false))
            {
                // Source bars stamped after the cut-off are skipped even if the loader returns
                // them.
                if (cutoff.HasValue && ToUtc(bar.Timestamp) > cutoff.Value) continue;
                buffer.OnBarConsolidated(bar);
            }
        }
        else
        {
            var consolidator = new BarConsolidator(timeframe, alignment);
            consolidator.BarConsolidated += buffer.OnBarConsolidated;
            await foreach (var bar in LoadBarsAsync(loader, symbol, source, start, end, cancellationToken).ConfigureAwait(false))
            {
                if (cutoff.HasValue && ToUtc(bar.Timestamp) > cutoff.Value) continue;
                consolidator.Update(bar);
            }
            // Flush emits the final bar in progress.
            consolidator.Flush();
        }

        if (buffer.Size == 0)
            return Array.Empty<Bar>();

        var result = new List<Bar>(buffer.Size);
        // Once the buffer is full, Head points at the oldest slot, which is the next one to be
        // overwritten; before that, the oldest bar sits at index 0.
        var oldest = buffer.Size < buffer.Capacity ? 0 : buffer.Head;
        for (var i = 0; i < buffer.Size; i++)
            result.Add(buffer.Items[(oldest + i) % buffer.Capacity]);
        return result;
    }

    private static (DateTime? First, DateTime? Last) GetLoaderTimestampRange(IDataLoader loader, Symbol symbol,
        Timeframe timeframe)
    {
        if (timeframe.IsSecond || timeframe.IsTick)
        {
            // For second and tick data, the recorded range is used when the loader can report it.
            if (loader is IDataLoaderTimestampRange rangeLoader &&
                rangeLoader.TryGetRecordedTimestampRange(symbol, timeframe, out var recorded))
                return recorded;
        }

        return loader.GetAvailableDateRange(symbol, timeframe);
    }

    private static IAsyncEnumerable<Bar> LoadBarsAsync(IDataLoader loader, Symbol symbol, Timeframe timeframe, DateTime start, DateTime end, CancellationToken cancellationToken)
    {
        if (timeframe.IsSecond)
            return loader.LoadSecondBarsAsync(symbol, start, end, cancellationToken);
        if (timeframe.Unit is Timeframe.TimeframeUnit.Day or Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month)
            return loader.LoadDailyBarsAsync(symbol, start, end, cancellationToken);
        return loader.LoadMinuteBarsAsync(symbol, start, end, cancellationToken);
    }

    /// <summary>Bounded memory of the newest bars, kept as a ring buffer.</summary>
    private sealed class BarRingBuffer
    {
        public Func<Bar, bool>? Filter;
        public int Capacity;
        public Bar[] Items = null!;
        public int Head;
        public int Size;

        internal void OnBarConsolidated(Bar bar)
        {
            // Bars the filter rejects take no slot, so count means accepted bars.
            if (Filter != null && !Filter(bar)) return;
            Items[Head] = bar;
            // Capacity is above zero here, because smaller counts return early.
            Head = (Head + 1) % Capacity;
            if (Size < Capacity) Size++;
        }
    }

    private static Timeframe GetSourceTimeframe(Timeframe timeframe)
    {
        if (timeframe.Unit == Timeframe.TimeframeUnit.Second)
            return timeframe;

        return timeframe.Unit is Timeframe.TimeframeUnit.Day or Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month
            ? Timeframe.Daily
            : Timeframe.Minute;
    }

    private static BarPeriodAlignment GetAlignment(Symbol symbol)
    {
        return symbol.Market == Market.Forex
            ? BarPeriodAlignment.CTraderCalendar
            : BarPeriodAlignment.Utc;
    }

    private static DateTime ToUtc(DateTime time)
    {
        // Unspecified kinds are taken to be UTC already.
        return time.Kind switch
        {
            DateTimeKind.Utc => time,
            DateTimeKind.Local => time.ToUniversalTime(),
            _ => DateTime.SpecifyKind(time, DateTimeKind.Utc)
        };
    }

    private static DateTime GetSourceGap(DateTime earliestDataTime, DateTime end,
        Timeframe timeframe, int count, BarPeriodAlignment alignment)
    {
        // The look-back is padded for gaps in the data. For example, 100 five-minute bars give
        // 5*100*3+60 = 1560 minutes, 50 daily bars give ceil(1*50*2)+10 = 110 days, and 100 second
        // bars give 100*8+60 = 860 seconds.
        var fixedGap = timeframe.IsTick
            ? TimeSpan.FromMinutes(count * 8L + 60L)
            : timeframe.Unit is Timeframe.TimeframeUnit.Day or Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month
                ? TimeSpan.FromDays(Math.Ceiling(Math.Max(1d, timeframe.ToTimeSpan().TotalDays) * count * 2d) + 10d)
                : timeframe.IsSecond
                    ? TimeSpan.FromSeconds(count * 8L + 60L)
                    : TimeSpan.FromMinutes(Math.Ceiling(Math.Max(1d, timeframe.ToTimeSpan().TotalMinutes) * count * 3d) + 60d);
        var candidate = end - fixedGap;
        // The start is clamped to the earliest data, so short histories load everything they have.
        if (candidate < earliestDataTime) return earliestDataTime;
        // Bar starts are aligned to a period boundary so the first consolidated bar is not
        // partial, while tick starts are left as they are.
        return timeframe.IsTick ? candidate : alignment.GetPeriodStart(timeframe, candidate);
    }
}
