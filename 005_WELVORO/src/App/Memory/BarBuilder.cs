using System;
using System.Collections.Generic;

using WELVORO.Simulation;

namespace App.Memory;

internal static partial class BarBuilder
{
    public static Bar2? AggregateBar(SimulationOrderFlowEngine engine,
        DateTime from, TimeSpan durationFromStart, DateTime end)
    {
        // SpecifyKind only relabels the value as UTC without shifting it. The DateTimeOffset
        // conversions below then use a zero offset instead of the local one.
        DateTime start = DateTime.SpecifyKind(from, DateTimeKind.Utc);
        DateTime endTime = start + durationFromStart;

        if (endTime > end)
            endTime = DateTime.SpecifyKind(end, DateTimeKind.Utc);

        if (endTime <= start)
            return null;

        OhlcAccumulator acc = default;
        // Example: 09:30:20 to 09:33:10 gives cursor 09:31 and cursorEnd 09:33. That means prints
        // for [09:30:20, 09:31), summaries for [09:31, 09:33), then prints for [09:33, 09:33:10).
        DateTime cursor = MinuteCeiling(start), cursorEnd = TruncateToMinute(endTime);

        // The window lies inside one minute, for example 09:30:10 to 09:30:50, where cursor 09:31
        // is past cursorEnd 09:30.
        if (cursor >= cursorEnd)
        {
            AccumulatePartial(engine, start, endTime, ref acc);
        }
        else
        {
            // Segments must be fed in time order, because the accumulator takes the first input as
            // open and the last as close.
            AccumulatePartial(engine, start, cursor, ref acc);
            AccumulateMinutes(engine, cursor, cursorEnd, ref acc);
            AccumulatePartial(engine, cursorEnd, endTime, ref acc);
        }

        // A window with no trades yields null rather than a zero-volume bar.
        if (acc.TickCount == 0)
            return null;

        decimal tickSize = engine.Contract.TickSize;
        return new Bar2(
            start,
            acc.Open * tickSize,
            acc.High * tickSize,
            acc.Low * tickSize,
            acc.Close * tickSize,
            acc.Volume);
    }

    // Prefetches the trading days overlapping [from, min(end, limit)).
    public static void PrefetchTradingDays(SimulationOrderFlowEngine engine, DateTime from, DateTime end, DateTime limit)
    {
        // The window is clipped to the earlier of end and limit.
        DateTime until = end > limit ? limit : end;

        if (until <= from)
            return;

        IEnumerable<DateOnly> dates = SimulationOrderFlowEngine.TradingDatesOverlapping(from, until);

        engine.PrefetchSummaries(dates, default);
    }

    // Floors a timestamp to the start of its 1-minute summary bucket.
    private static DateTime TruncateToMinute(DateTime timestamp)
    {
        // The result is always UTC whatever the input kind. For example, 09:30:45.5 becomes
        // 09:30:00.
        return new DateTime(
            ticks: timestamp.Ticks - timestamp.Ticks % TimeSpan.TicksPerMinute,
            kind: DateTimeKind.Utc);
    }

    // ceil(t) to the next minute boundary; identity when t is already on one.
    private static DateTime MinuteCeiling(DateTime timestamp)
    {
        DateTime minute = TruncateToMinute(timestamp);
        return minute != timestamp ? minute.AddMinutes(1D) : minute;
    }

    // Accumulates the individual prints in [rangeStart, rangeEnd), day by day — used for
    // the partial fragments at the window edges, where whole minute summaries don't fit.
    private static void AccumulatePartial(
        SimulationOrderFlowEngine engine, DateTime rangeStart, DateTime rangeEnd,
        ref OhlcAccumulator accu)
    {
        if (rangeEnd <= rangeStart)
            return;

        IEnumerable<DateOnly> rangeSequence = SimulationOrderFlowEngine.TradingDatesOverlapping(
            rangeStart, rangeEnd);

        foreach (DateOnly rangeDate in rangeSequence)
        {
            SimulationOrderFlowDay? day = engine.GetDay(rangeDate);

            if (day is null)
                continue;

            long offsetStartMs = new DateTimeOffset(rangeStart).ToUnixTimeMilliseconds() - day.StartMs;
            long offsetEndMs = new DateTimeOffset(rangeEnd).ToUnixTimeMilliseconds() - day.StartMs;

            EventBuffer prints = day.Prints;

            int index = day.FirstPrintIndexAtOrAfter(offsetStartMs);

            // The end is exclusive, so a print exactly on cursorEnd is left to the next segment
            // and never counted twice.
            while (index < prints.Count && prints.keys[index] < offsetEndMs)
            {
                accu.AddTick(prints.starts[index], (long)prints.ends[index]);
                index++;
            }
        }
    }

    private struct OhlcAccumulator
    {
        // Prices are tracked as raw ticks, not decimals. Callers convert ticks → price
        // once after accumulation ends.
        public int Open;
        public int High;
        public int Low;
        public int Close;
        public long Volume;
        public int TickCount;

        /// <summary>
        /// The first tick seeds open, high and low. Every tick moves close.
        /// </summary>
        public void AddTick(int tick, long volume)
        {
            if (TickCount == 0)
            {
                this.Open = tick;
                this.High = tick;
                this.Low = tick;
            }
            else
            {
                if (tick > this.High)
                    this.High = tick;

                if (tick < this.Low)
                    this.Low = tick;
            }

            this.Close = tick;
            this.Volume += volume;
            this.TickCount++;
        }

        // Folds a whole pre-folded minute bar in. Bars are fed in ascending time order,
        // so the latest bar always supplies the close.
        public void Merge(in MinuteBar bar)
        {
            if (this.TickCount == 0)
            {
                this.Open = bar.OpenTick;
                this.High = bar.HighTick;
                this.Low = bar.LowTick;
            }
            else
            {
                if (bar.HighTick > this.High)
                    this.High = bar.HighTick;

                if (bar.LowTick < this.Low)
                    this.Low = bar.LowTick;
            }

            this.Close = bar.CloseTick;
            this.Volume += bar.Volume;
            this.TickCount += bar.TradeCount;
        }
    }
}
