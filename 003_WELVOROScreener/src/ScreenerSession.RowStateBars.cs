using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private sealed partial class ScreenerRowState
    {
        // Per‑symbol state -----------------------------------------------------------------------------------------------
        public bool Passed { get { return passed; } set { passed = value; } }
        public IScreenerRowValues? Current { get { return RowValues; } set { RowValues = value; } }
        public IScreenerRowValues? Previous { get { return PreviousRowValues; } set { PreviousRowValues = value; } }
        public DateTime LastBarTime { get { return LastUpdate; } set { LastUpdate = value; } }

        // Timeframe handling ---------------------------------------------------------------------------------------------

        /// <summary>
        /// Merges a streaming bar update into the bucket matching its timeframe. Returns
        /// <see cref="MassiveBarChange.None"/> when the bucket is not present, the bar belongs to another timeframe, the
        /// bar is identical to the one already stored, or it is older than everything in a full bucket.
        /// Returns <see cref="MassiveBarChange.Latest"/> when the bar lands at the tail (new last bar or an update of the
        /// last bar) and <see cref="MassiveBarChange.Older"/> when it changes earlier history.
        /// </summary>
        public MassiveBarChange UpsertBar(Timeframe timeframe, Bar bar)
        {
            if (!TimeframeBars.TryGetValue(timeframe, out List<Bar>? bars))
            {
                return MassiveBarChange.None;
            }

            // A bar is accepted only if its timeframe matches what the bucket carries. That is the
            // mapped effective timeframe, or the requested one when no mapping exists.
            if (GetEffectiveTimeframe2(timeframe) != bar.Timeframe)
            {
                return MassiveBarChange.None;
            }

            // Find the insertion point (the first index whose timestamp is not less than the new bar).
            int low = 0;
            int high = bars.Count;
            while (low < high)
            {
                int middle = low + (high - low) / 2;

                if (bars[middle].Timestamp < bar.Timestamp)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            MassiveBarChange change;
            // Tail means the insertion point is past the end or hits the last bar's timestamp.
            // With bars at 10:00, 10:01 and 10:02, a 10:02 bar is Latest and a 10:01 bar is
            // Older.
            if (low == bars.Count || (low == bars.Count - 1 && bars[low].Timestamp == bar.Timestamp))
            {
                change = MassiveBarChange.Latest;
            }
            else
            {
                change = MassiveBarChange.Older;
            }

            // A replacement keeps Count unchanged, so the capacity trim is not needed on this
            // path.
            if (low < bars.Count && bars[low].Timestamp == bar.Timestamp)
            {
                // Same timestamp: an identical bar replay is a no‑op for downstream signals.
                Bar existing = bars[low];
                if (existing.Open == bar.Open
                    && existing.High == bar.High
                    && existing.Low == bar.Low
                    && existing.Close == bar.Close
                    && existing.QuantityVolume == bar.QuantityVolume
                    && existing.VolumeWeightedAveragePrice == bar.VolumeWeightedAveragePrice
                    && existing.SourceTickCount == bar.SourceTickCount)
                {
                    return MassiveBarChange.None;
                }

                bars[low] = bar;
            }
            else
            {
                // In a full bucket, a bar older than every stored bar would be inserted and then
                // trimmed straight away. It is dropped before the list or the cached view is
                // touched.
                if (low == 0 && bars.Count == RetainedBarCapacity)
                {
                    return MassiveBarChange.None;
                }

                bars.Insert(low, bar);

                // Inserting adds at most one bar, so removing the oldest one keeps Count at
                // RetainedBarCapacity or below.
                if (bars.Count > RetainedBarCapacity)
                {
                    bars.RemoveAt(0);
                }
            }

            // Every path that changes the list reaches this line, so the next GetColumnBars call
            // builds a new view.
            barSnapshots.Remove(timeframe);
            return change;
        }

        public void ReplaceBars(Timeframe timeframe, Timeframe effectiveTimeframe, IReadOnlyList<Bar> bars)
        {
            if (TimeframeBars.TryGetValue(timeframe, out List<Bar>? list))
            {
                list.Clear();
            }
            else
            {
                // The initial allocation is capped at 256 even when the retention cap is larger.
                TimeframeBars[timeframe] = list = new List<Bar>(Math.Min(RetainedBarCapacity, 256));
            }

            barSnapshots.Remove(timeframe);

            // Only the tail of the input is kept. With a capacity of 500 and 800 input bars,
            // copying starts at index 300.
            int start = Math.Max(0, bars.Count - RetainedBarCapacity);
            for (int i = start; i < bars.Count; i++)
            {
                list.Add(bars[i]);
            }

            // UpsertBar checks incoming bars against this mapping, so it must match the bars just
            // loaded.
            EffectiveTimeframes[timeframe] = effectiveTimeframe;
        }

        /// <summary>
        /// Resolves the bar list for a cell. Cells without an explicit <c>Timeframe</c> read the bucket for
        /// <see cref="PrimaryRequestedTimeframe"/>; explicit overrides read by their parsed timeframe.
        /// Returns an empty array when no bucket exists for that timeframe.
        /// </summary>
        public IReadOnlyList<Bar> GetColumnBars(ScreenerColumnSpec column)
        {
            // A null, empty or whitespace Timeframe falls back to the primary requested timeframe.
            Timeframe timeframe = string.IsNullOrWhiteSpace(column.Timeframe) ? PrimaryRequestedTimeframe : ScreenerTimeframe.Parse(column.Timeframe!);

            if (barSnapshots.TryGetValue(timeframe, out IReadOnlyList<Bar>? cached))
            {
                return cached;
            }

            if (TimeframeBars.TryGetValue(timeframe, out List<Bar>? bars))
            {
                IReadOnlyList<Bar> snapshot = bars.AsReadOnly();
                barSnapshots[timeframe] = snapshot;
                return snapshot;
            }

            return Array.Empty<Bar>();
        }

        /// <summary>
        /// Resolves the timeframe a given cell will read from, using the same selection as <see cref="GetColumnBars"/>
        /// and then mapping it to the timeframe the bucket actually carries.
        /// </summary>
        public Timeframe ResolveColumnTimeframe2(ScreenerColumnSpec column)
        {
            Timeframe timeframe = string.IsNullOrWhiteSpace(column.Timeframe) ? PrimaryRequestedTimeframe : ScreenerTimeframe.Parse(column.Timeframe!);
            return GetEffectiveTimeframe2(timeframe);
        }

        /// <summary>
        /// Translates a requested timeframe to the timeframe its bucket actually carries; an unmapped timeframe resolves
        /// to itself.
        /// </summary>
        public Timeframe GetEffectiveTimeframe2(Timeframe timeframe)
        {
            return EffectiveTimeframes.GetValueOrDefault(timeframe, timeframe);
        }

        private bool IsNotPrimaryTimeframe(Timeframe timeframe)
        {
            return timeframe != PrimaryRequestedTimeframe;
        }
    }
}
