/*
 * Converts managed bars to native bar records for consolidation, and drives the streaming backtest
 * loop. ConvertToNativeRecords flattens Bar values, including optional bid/ask sides, into
 * NativeAmmbBarRecord entries. ConsolidateNativeRecords passes those entries to
 * NativeEngine.ConsolidateAmmbBars, either in one pass or split into runs that share a
 * session-open offset, and ConvertNativeRecordToBar maps records back into Bar objects.
 * RunStreamingBacktest walks the feed bars in order: it fills intraday gaps, releases matured
 * events and updates history, then either emits each bar at once or batches bars that share an end
 * time. IsMarketOpen and GetRegularHoursSchedule read the same per-symbol schedule lookup.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Segment boundaries are computed on sourceBars and then used to slice records, so the two
    /// must be index-aligned, with records built from the same bars. Time and Range targets go to
    /// the native consolidator in one UTC-aligned call, and all other units are consolidated one
    /// session segment at a time.
    /// </summary>
    private static NativeAmmbBarRecord[] ConsolidateNativeRecords(
        NativeAmmbBarRecord[] records,
        IReadOnlyList<Bar> sourceBars,
        Timeframe target,
        BarPeriodAlignment alignment,
        DateTime algorithmStartUtc,
        Symbol symbol)
    {
        // For Time and Range units the alignment, sourceBars and symbol arguments go unused, and
        // bars are bucketed from UTC with a zero offset.
        if (target.Unit is Timeframe.TimeframeUnit.Time or Timeframe.TimeframeUnit.Range)
        {
            return NativeEngine.ConsolidateAmmbBars(
                records,
                target.Unit,
                target.Value,
                NativeBarPeriodAlignmentMode.Utc,
                TimeSpan.Zero,
                algorithmStartUtc);
        }

        var alignedSegments = new List<NativeAmmbBarRecord>();
        var segmentStart = 0;

        // Splits sourceBars into maximal runs that share one session-open UTC offset, so any
        // change in offset starts a new segment. For example, offsets [+9h, +9h, +8h] give the
        // segments [0,2) and [2,3).
        while (segmentStart < sourceBars.Count)
        {
            var segmentOffset = alignment.GetSessionOpenUtcOffset(sourceBars[segmentStart].Timestamp);
            var segmentEnd = segmentStart + 1;

            while (segmentEnd < sourceBars.Count
                && alignment.GetSessionOpenUtcOffset(sourceBars[segmentEnd].Timestamp) == segmentOffset)
            {
                segmentEnd++;
            }

            // Each segment is consolidated on its own with SessionOpen alignment at that segment's
            // offset. AsSpan slices records by the same indices, so it throws if records is
            // shorter than sourceBars.
            var consolidatedSegment = NativeEngine.ConsolidateAmmbBars(
                records.AsSpan(segmentStart, segmentEnd - segmentStart),
                target.Unit,
                target.Value,
                NativeBarPeriodAlignmentMode.SessionOpen,
                segmentOffset,
                algorithmStartUtc);

            // Checks continuity across segments: the first bar of a new segment must start at
            // least one target period after the last bar already collected. With a 1-hour target
            // and a last timestamp of 10:00, a new first bar at 10:30 throws, because 11:00 >
            // 10:30. Empty segments skip the check.
            if (consolidatedSegment.Length != 0 && alignedSegments.Count > 0)
            {
                var lastTimestamp = alignedSegments[^1].Timestamp;
                if (target.AddTo(lastTimestamp) > consolidatedSegment[0].Timestamp)
                {
                    throw new InvalidDataException(
                        $"Native consolidation did not produce {target} bars for {symbol} segment starting at {consolidatedSegment[0].Timestamp:O}.");
                }
            }

            alignedSegments.AddRange(consolidatedSegment);
            segmentStart = segmentEnd;
        }

        // An empty sourceBars returns an empty array without calling the native consolidator.
        return alignedSegments.ToArray();
    }

    /// <summary>
    /// Maps each bar to a native record at the same index. The timeframe type is tested in the
    /// order Daily, Second, tick, and otherwise falls to Generic. Bars with bid/ask data are marked
    /// BidAsk and carry the ask side and both volumes, while trade bars get zero in those fields.
    /// </summary>
    private static NativeAmmbBarRecord[] ConvertToNativeRecords(IReadOnlyList<Bar> bars)
    {
        var records = new NativeAmmbBarRecord[bars.Count];
        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            var sourceBidAsk = bar.SourceBidAsk;
            records[i] = new NativeAmmbBarRecord(
                bar.Timestamp,
                bar.Timeframe == Timeframe.Daily ? NativeAmmbTimeframeType.Daily
                    : bar.Timeframe == Timeframe.Second ? NativeAmmbTimeframeType.SubMinuteSecond
                    : bar.Timeframe.IsTick ? NativeAmmbTimeframeType.Tick : NativeAmmbTimeframeType.Generic,
                sourceBidAsk.HasValue ? NativeAmmbBarSourceType.BidAsk : NativeAmmbBarSourceType.Trade,
                bar.Open,
                bar.High,
                bar.Low,
                bar.Close,
                bar.Volume,
                sourceBidAsk?.AskOpen ?? 0m,
                sourceBidAsk?.AskHigh ?? 0m,
                sourceBidAsk?.AskLow ?? 0m,
                sourceBidAsk?.AskClose ?? 0m,
                sourceBidAsk?.BidVolume ?? 0L,
                sourceBidAsk?.AskVolume ?? 0L,
                bar.SourceTickCount,
                bar.VolumeWeightedAveragePrice);
        }

        return records;
    }

    /// <summary>
    /// Reverses ConvertToNativeRecords for consolidated output. For BidAsk records, the main OHLC
    /// and BidVolume become the bid side of BarBidAsk next to the ask fields, and trade records get
    /// no bid/ask. Records carry no timeframe, source hash or volume kind, so the caller passes
    /// them in.
    /// </summary>
    private static Bar ConvertNativeRecordToBar(Symbol symbol, NativeAmmbBarRecord record, Timeframe timeframe, long sourceHash, BarVolumeKind volumeKind)
    {
        BarBidAsk? sourceBidAsk = record.SourceType == NativeAmmbBarSourceType.BidAsk
            ? new BarBidAsk(record.Open, record.High, record.Low, record.Close, record.BidVolume, record.AskOpen, record.AskHigh, record.AskLow, record.AskClose, record.AskVolume)
            : null;

        return new Bar(
            symbol,
            record.Timestamp,
            record.Open,
            record.High,
            record.Low,
            record.Close,
            record.Volume,
            timeframe,
            record.SourceCount,
            record.VolumeWeightedAveragePrice,
            sourceBidAsk,
            sourceHash)
        {
            VolumeKind = volumeKind,
        };
    }

    /// <summary>
    /// Bars spanning a day or more always count as open. Shorter bars are checked against the
    /// symbol's schedule, and a symbol with no schedule entry counts as open.
    /// </summary>
    private bool IsMarketOpen(Bar bar)
    {
        if (bar.Timeframe.ToTimeSpan() >= TimeSpan.FromDays(1))
        {
            return true;
        }

        return !xl.TryGetValue(bar.Symbol, out var schedule)
            || schedule.IsMarketOpen(bar.Symbol.Ticker, bar.Timestamp);
    }

    /// <summary>
    /// Returns the symbol's schedule, or null if none is registered, only when extended hours are
    /// disabled. With extended hours enabled it always returns null.
    /// </summary>
    private MarketSchedule? GetRegularHoursSchedule(SymbolConfig config)
        => !config.EnableExtendedHours
            ? xl.GetValueOrDefault(config.Symbol)
            : null;

    /// <summary>
    /// Processes the feed bars in list order and checks cancellation once per bar. The loop stops
    /// early when xr is set after a bar completes.
    /// </summary>
    private void RunStreamingBacktest(List<Bar> allFeedBars, BacktestConfig config, CancellationToken ct)
    {
        var feedBarsProcessed = 0;
        var warmupBarsProcessed = 0;
        DateTime? lastIntradayEndTime = null;
        var largeGapCount = 0;

        // In IntradayPriority mode, bars are batched by end time and xe.SkipIndicatorUpdateInOnBar
        // is set. Other modes emit each bar straight to the algorithm and, when configured, fill
        // market orders on close after each emitted bar.
        var batchByEndTime = config.AlgorithmDispatchMode == AlgorithmDispatchMode.IntradayPriority;
        if (batchByEndTime)
        {
            xe.SkipIndicatorUpdateInOnBar = true;
        }

        DateTime? pendingEndTime = null;
        var allFeedBarsAtEndTime = batchByEndTime ? new Dictionary<Symbol, List<Bar>>() : null;

        for (var index = 0; index < allFeedBars.Count; index++)
        {
            var currentBar = allFeedBars[index];
            // The end time is set before the warmup and gap steps run, and is reset to null after
            // FillIntradayGap.
            SetCurrentBarEndTime(currentBar.EndTime);
            ct.ThrowIfCancellationRequested();

            if (ShouldCompleteWarmup(currentBar.Timestamp))
            {
                wg?.LogInformation("Warmup complete, started with {bars} bars", warmupBarsProcessed);
                xe?.OnWarmupComplete();
            }

            // Gap filling runs only for bars of one minute or shorter, only after an earlier such
            // bar, and only while xh is false. Every gap is passed to FillIntradayGap, but only
            // gaps over 60 minutes are counted for the final log.
            if (lastIntradayEndTime.HasValue && !xh)
            {
                var barSpan = currentBar.Timeframe.ToTimeSpan();
                if (barSpan.TotalMinutes <= 1d)
                {
                    var gap = currentBar.Timestamp - lastIntradayEndTime.Value;
                    if (gap.TotalMinutes > 60d)
                    {
                        largeGapCount++;
                    }

                    FillIntradayGap(lastIntradayEndTime.Value, currentBar.Timestamp);
                    SetCurrentBarEndTime(null);
                }
            }

            // When events are due at this bar's end time, a pending batch is dispatched first, so
            // those bars are processed before the events are released.
            if (aah != null)
            {
                if (allFeedBarsAtEndTime != null
                    && allFeedBarsAtEndTime.Count > 0
                    && pendingEndTime.HasValue
                    && HasMatureEventsAt(currentBar.EndTime))
                {
                    ProcessBarsAtEndTime(pendingEndTime.Value, allFeedBarsAtEndTime);
                    allFeedBarsAtEndTime.Clear();
                    pendingEndTime = null;
                }

                ReleaseMatureEvents(currentBar.EndTime);
            }

            // fillBar is the bar used for close-of-bar fills. History is updated with all dispatch
            // bars before any of them is emitted.
            var dispatchBars = BuildDispatchBars(currentBar, out var fillBar);
            UpdateBarHistory(dispatchBars);

            foreach (var bar in SelectBarsToEmit(dispatchBars))
            {
                if (allFeedBarsAtEndTime == null)
                {
                    EmitBarToAlgorithm(bar, null);
                    if (config.FillMarketOrdersOnBarClose)
                    {
                        wj.ProcessNewOrdersAtClose(fillBar);
                        ProcessSettlements(xb);
                    }

                    continue;
                }

                // A bar whose end time differs from the pending batch flushes that batch first. As
                // a result, each ProcessBarsAtEndTime call receives bars with a single end time,
                // grouped by symbol.
                if (pendingEndTime.HasValue && bar.EndTime != pendingEndTime.Value)
                {
                    ProcessBarsAtEndTime(pendingEndTime.Value, allFeedBarsAtEndTime);
                    allFeedBarsAtEndTime.Clear();
                }

                if (!allFeedBarsAtEndTime.TryGetValue(bar.Symbol, out var barsForSymbol))
                {
                    barsForSymbol = new List<Bar>();
                    allFeedBarsAtEndTime[bar.Symbol] = barsForSymbol;
                }

                barsForSymbol.Add(bar);
                pendingEndTime = bar.EndTime;
            }

            // Flushes the batch when this is the last bar or the next feed bar has a different end
            // time. It then fills orders on close with this iteration's fillBar if configured.
            if (allFeedBarsAtEndTime != null
                && allFeedBarsAtEndTime.Count > 0
                && pendingEndTime.HasValue
                && (index + 1 == allFeedBars.Count || allFeedBars[index + 1].EndTime != currentBar.EndTime))
            {
                ProcessBarsAtEndTime(pendingEndTime.Value, allFeedBarsAtEndTime);
                allFeedBarsAtEndTime.Clear();
                pendingEndTime = null;

                if (config.FillMarketOrdersOnBarClose)
                {
                    wj.ProcessNewOrdersAtClose(fillBar);
                    ProcessSettlements(xb);
                }
            }

            CompleteFeedBar(currentBar);

            if (xr)
            {
                break;
            }

            // Only bars of one minute or shorter update lastIntradayEndTime, so gaps are measured
            // from the last such bar.
            if (currentBar.Timeframe.ToTimeSpan().TotalMinutes <= 1d)
            {
                lastIntradayEndTime = currentBar.EndTime;
            }

            feedBarsProcessed++;

            // While xh is set, bars count as warmup and publish no progress. Otherwise progress is
            // published at every 1000th processed bar (1000, 2000, and so on) when there are
            // subscribers, reporting processed minus warmup bars.
            if (xh)
            {
                warmupBarsProcessed++;
                continue;
            }

            if (feedBarsProcessed % 1000 == 0 && wf.HasSubscribers<ProgressEvent>())
            {
                wf.Publish(new ProgressEvent(xb, 0d, feedBarsProcessed - warmupBarsProcessed, 0));
            }
        }

        // Dispatches a batch that is still pending, for example after the break when the next bar
        // shared the current end time.
        if (allFeedBarsAtEndTime != null && allFeedBarsAtEndTime.Count > 0 && pendingEndTime.HasValue)
        {
            ProcessBarsAtEndTime(pendingEndTime.Value, allFeedBarsAtEndTime);
        }

        // The final event reports 100 percent with the non-warmup bar count, and is sent only if
        // at least one such bar was streamed.
        var streamedBars = feedBarsProcessed - warmupBarsProcessed;
        if (streamedBars > 0 && wf.HasSubscribers<ProgressEvent>())
        {
            wf.Publish(new ProgressEvent(xb, 100d, streamedBars, streamedBars));
        }

        wg?.LogInformation(
            "Streaming complete: {Processed} bars processed, {Warmup} warmup bars, total streaming={Total}, gaps={Gaps}",
            feedBarsProcessed,
            warmupBarsProcessed,
            feedBarsProcessed - warmupBarsProcessed,
            largeGapCount);
    }
}
