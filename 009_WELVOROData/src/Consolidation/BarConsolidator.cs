/*
 * Builds bars of a larger, non-tick timeframe from a stream of smaller bars, grouping each input
 * by the period that the alignment assigns to it. Update folds inputs into one working bar and
 * raises BarConsolidated with the finished bar when an input falls in a later period, or when
 * Flush or FlushIfCompleted close it. If merging overflows and the bucket allows deferral,
 * accumulation moves into a wide trade bucket until the bar is emitted. PeekWithUpdate previews an
 * update without changing state.
 */
using System;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Consolidation
{
    public sealed class BarConsolidator
    {
        private readonly Timeframe _targetTimeframe;

        private readonly BarPeriodAlignment _alignment;

        private Bar? _workingBar;

        /// <summary>
        /// When set, this bucket holds the period's totals in place of _workingBar, which then only
        /// marks that a period is open.
        /// </summary>
        private Bar.WideTradeBucket? _wideBucket;

        /// <summary>
        /// Exclusive end of the open period: if it is 10:00, an input whose period starts at 10:00
        /// closes the working bar.
        /// </summary>
        private DateTime _periodEnd = default;

        public event Action<Bar>? BarConsolidated;

        public BarConsolidator(Timeframe targetTimeframe) : this(targetTimeframe, BarPeriodAlignment.Utc)
        {
        }

        public BarConsolidator(Timeframe targetTimeframe, TimeSpan sessionStartOffset) : this(targetTimeframe, BarPeriodAlignment.FixedSession(sessionStartOffset))
        {
        }

        public BarConsolidator(Timeframe targetTimeframe, BarPeriodAlignment alignment)
        {
            if (targetTimeframe.IsTick)
            {
                throw new ArgumentException(StringTable.LoadText880(), StringTable.LoadText881());
            }

            _targetTimeframe = targetTimeframe;
            _alignment = alignment;
        }

        public Timeframe TargetTimeframe => _targetTimeframe;

        /// <summary>
        /// The bucket takes priority, since once it exists _workingBar no longer receives merges.
        /// </summary>
        public Bar? WorkingBar => _wideBucket?.ToBar() ?? _workingBar;

        public void Update(Bar bar)
        {
            DateTime periodStart = _alignment.GetPeriodStart(_targetTimeframe, bar);

            // The finished bar is emitted before the new period starts, so subscribers see bars in
            // order.
            if (_workingBar != null && periodStart >= _periodEnd)
            {
                EmitWorkingBar();
            }

            if (_workingBar == null)
            {
                // The first input is re-stamped with the period start and target timeframe, and
                // its other fields are copied.
                _workingBar = new Bar(bar.Symbol, periodStart, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, _targetTimeframe, bar.SourceTickCount, bar.VolumeWeightedAveragePrice, bar.SourceBidAsk, bar.VolumeScale) { VolumeKind = bar.VolumeKind };
                _periodEnd = _alignment.GetPeriodEnd(_targetTimeframe, periodStart);
                return;
            }

            // After a deferral, every later bar in the same period goes to the bucket.
            if (_wideBucket != null)
            {
                _wideBucket = _wideBucket.Append(bar);
                return;
            }

            Bar merged;

            try
            {
                merged = _workingBar.Merge(bar);
            }
            catch (OverflowException) when (Bar.WideTradeBucket.CanDefer(_workingBar, bar))
            {
                _wideBucket = new Bar.WideTradeBucket(_workingBar).Append(bar);
                return;
            }

            // Rebuilt so the symbol, period timestamp and target timeframe stay those of the
            // working bar, not of the merge result.
            _workingBar = new Bar(_workingBar.Symbol, _workingBar.Timestamp, merged.Open, merged.High, merged.Low, merged.Close, merged.Volume, _targetTimeframe, merged.SourceTickCount, merged.VolumeWeightedAveragePrice, merged.SourceBidAsk, merged.VolumeScale) { VolumeKind = merged.VolumeKind };
        }

        public Bar PeekWithUpdate(Bar bar)
        {
            DateTime periodStart = _alignment.GetPeriodStart(_targetTimeframe, bar);

            // Unlike Update, nothing is emitted here, and a bar from a later period is returned
            // alone, as the first bar of that period would be.
            if (_workingBar == null || periodStart >= _periodEnd)
            {
                return new Bar(bar.Symbol, periodStart, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, _targetTimeframe, bar.SourceTickCount, bar.VolumeWeightedAveragePrice, bar.SourceBidAsk, bar.VolumeScale) { VolumeKind = bar.VolumeKind };
            }

            if (_wideBucket != null)
            {
                return _wideBucket.Append(bar).ToBar();
            }

            Bar merged;

            try
            {
                merged = _workingBar.Merge(bar);
            }
            catch (OverflowException) when (Bar.WideTradeBucket.CanDefer(_workingBar, bar))
            {
                return new Bar.WideTradeBucket(_workingBar).Append(bar).ToBar();
            }

            return new Bar(_workingBar.Symbol, _workingBar.Timestamp, merged.Open, merged.High, merged.Low, merged.Close, merged.Volume, _targetTimeframe, merged.SourceTickCount, merged.VolumeWeightedAveragePrice, merged.SourceBidAsk, merged.VolumeScale) { VolumeKind = merged.VolumeKind };
        }

        public void Flush()
        {
            EmitWorkingBar();
        }

        public void FlushIfCompleted(DateTime cutoffUtc)
        {
            // Emits only once the open period has ended at or before the cutoff; it does not start
            // a new period.
            if (_workingBar != null && _periodEnd <= cutoffUtc)
            {
                EmitWorkingBar();
            }
        }

        /// <summary>
        /// Drops the open bar without raising BarConsolidated.
        /// </summary>
        public void Reset()
        {
            _workingBar = null;
            _wideBucket = null;
            _periodEnd = default;
        }

        private void EmitWorkingBar()
        {
            if (_workingBar == null)
            {
                return;
            }

            // Handlers run before the fields are cleared, so reading WorkingBar inside a handler
            // still returns the completed bar.
            Bar completed = WorkingBar!;
            BarConsolidated?.Invoke(completed);
            _workingBar = null;
            _wideBucket = null;
        }
    }
}
