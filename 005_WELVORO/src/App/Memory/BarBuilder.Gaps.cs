using System;
using System.Collections.Generic;

using WELVORO.Simulation;

namespace App.Memory;

internal static partial class BarBuilder
{
    // Folds the whole minutes of [rangeStart, rangeEnd) in from each day's minute summaries, day by
    // day in time order, so the accumulator sees them as one run of prints.
    private static void AccumulateMinutes(
        SimulationOrderFlowEngine engine, DateTime rangeStart, DateTime rangeEnd,
        ref OhlcAccumulator accu)
    {
        foreach (DateOnly rangeDate in SimulationOrderFlowEngine.TradingDatesOverlapping(rangeStart, rangeEnd))
        {
            SimulationOrderFlowDaySummary? summary = engine.GetSummary(rangeDate);

            if (summary is null)
                continue;

            DateTime first = rangeStart > summary.SessionStartUtc ? rangeStart : summary.SessionStartUtc;
            int index = summary.MinuteIndexAt(first);

            if (index < 0)
                continue;

            // Minutes are whole from the session start, so the bucket at index starts at
            // SessionStartUtc + index minutes; the end is exclusive.
            for (; index < summary.Minutes.Length && summary.SessionStartUtc.AddMinutes(index) < rangeEnd; index++)
            {
                if (summary.Minutes[index].HasTrades)
                    accu.Merge(in summary.Minutes[index]);
            }
        }
    }
}
