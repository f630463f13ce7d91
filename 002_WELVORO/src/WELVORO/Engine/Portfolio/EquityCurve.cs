/*
 * Tracks an account's equity over time from successive observations, keeping the running peak,
 * maximum drawdown and largest single-step equity rise, plus a history of points whose density
 * depends on the retention mode. Initialize seeds cash and records a forced starting point. Each
 * public Record variant then funnels into the private Record, which rejects out-of-order
 * timestamps and lets a repeated timestamp overwrite the previous observation by rolling back to
 * the last checkpoint. It then routes the point to full, daily-extrema or endpoint retention. In
 * daily-extrema mode, each day is summarised by an accumulator that is flushed into the list when
 * a later day arrives, and Points merges the open day back in on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Portfolio;

public sealed class EquityCurve : IAlgorithmEquityView
{
    /// <summary>
    /// Retained history: every kept observation in Full mode, only closed days' summaries in
    /// DailyExtrema mode, and only forced points in Endpoints mode.
    /// </summary>
    private readonly List<EquityPoint> _points = new();

    private decimal _startingEquity;
    private decimal _cash = 0m;
    private decimal _peakEquity;
    private decimal _maxDrawdown = 0m;
    private decimal _maxPositiveEquityDelta;
    private EquityCurveRetentionMode _retentionMode = EquityCurveRetentionMode.Full;
    private TradingDayEquityAccumulator? _dailyEquityAccumulator;
    /// <summary>
    /// Stays null until the first Record, which is how Record tells the Initialize seed apart from
    /// later observations at the same instant.
    /// </summary>
    private DateTime? _lastObservationTimestamp;
    /// <summary>
    /// A same-timestamp overwrite inherits this flag, so a forced point cannot be downgraded by a
    /// later unforced one at that instant.
    /// </summary>
    private bool _forceNextObservationRetained;
    /// <summary>
    /// Together with the committed accumulator below, this marks what was retained before the
    /// latest observation, and a duplicate timestamp rolls back to it.
    /// </summary>
    private int _retainedDailyStart;
    private TradingDayEquityAccumulator? _committedDailyEquityAccumulator;
    private decimal? _previousObservationEquity;
    /// <summary>
    /// Latest observation whose equity reached the running peak; it becomes the drawdown peak when
    /// drawdown deepens.
    /// </summary>
    private EquityPoint? _peakObservation;
    private EquityPoint? _drawdownPeakObservation;
    private EquityPoint? _drawdownTroughObservation;
    /// <summary>
    /// The seed point built by Initialize; with the flag below, it decides whether a later
    /// observation at the start time overrides it.
    /// </summary>
    private EquityPoint? _startingObservation;
    private bool _startingObservationReplaced;

    public DateTime? LastObservationTimestamp => _lastObservationTimestamp;

    public void Initialize(
        decimal startingCash,
        DateTime startTime,
        bool storePoints = true,
        EquityCurveRetentionMode retentionMode = EquityCurveRetentionMode.Full)
    {
        if (!Enum.IsDefined(retentionMode))
            throw new ArgumentOutOfRangeException(nameof(retentionMode));

        _cash = startingCash;
        _startingEquity = startingCash;
        _peakEquity = startingCash;
        _maxDrawdown = 0m;
        _maxPositiveEquityDelta = 0m;
        // Passing storePoints as false forces Endpoints mode, whatever retentionMode was asked
        // for.
        _retentionMode = storePoints
            ? retentionMode
            : EquityCurveRetentionMode.Endpoints;
        _dailyEquityAccumulator = null;
        _lastObservationTimestamp = null;
        _forceNextObservationRetained = false;
        _retainedDailyStart = 0;
        _committedDailyEquityAccumulator = null;
        _previousObservationEquity = null;
        // Built straight from startingCash rather than through NativeEngine, so it may differ from
        // the point Record stores for the same instant.
        _peakObservation = new EquityPoint(startTime, startingCash, startingCash, 0m);
        _drawdownPeakObservation = null;
        _drawdownTroughObservation = null;
        _startingObservation = _peakObservation;
        _startingObservationReplaced = false;
        _points.Clear();
        // Since _lastObservationTimestamp is still null here, this call is not treated as
        // replacing the starting observation.
        Record(startTime, 0m, forceStore: true);
        // Commits the seed point, so a later observation at startTime counts as a duplicate and
        // its rollback starts after the seed instead of removing it.
        CheckpointRetainedPoints();
    }

    public decimal Cash => _cash;

    public void Record(DateTime timestamp, decimal unrealizedProfit)
    {
        Record(timestamp, unrealizedProfit, forceStore: false);
    }

    public void RecordFinal(DateTime timestamp, decimal unrealizedProfit)
    {
        Record(timestamp, unrealizedProfit, forceStore: true);
    }

    /// <summary>
    /// Unrealized profit is taken as equity minus cash; for example, equity 10500 with cash 10000
    /// records 500.
    /// </summary>
    public void RecordAbsolute(
        DateTime timestamp,
        decimal equity,
        decimal cash,
        bool forceStore = false)
    {
        _cash = cash;
        Record(timestamp, equity - cash, forceStore);
    }

    /// <summary>
    /// The accounting update carried by the observation is passed through, so
    /// NativeEngine.UpdateEquity is not called for this path.
    /// </summary>
    public void RecordPortfolioObservation(
        DateTime timestamp,
        NativePortfolioAccountingObservation observation,
        bool forceStore = false)
    {
        _cash = observation.PortfolioCash;
        Record(
            timestamp,
            observation.PortfolioNonCashEquity,
            forceStore,
            observation.EquityUpdate);
    }

    private void Record(
        DateTime timestamp,
        decimal unrealizedProfit,
        bool forceStore,
        AccountingEquityUpdate? accountingUpdate = null)
    {
        // In DailyExtrema mode only DateTimeKind.Utc is accepted; Local and Unspecified timestamps
        // throw, because days are grouped by timestamp.Date.
        if (_retentionMode == EquityCurveRetentionMode.DailyExtrema
            && timestamp.Kind != DateTimeKind.Utc)
            throw new ArgumentException(
                "Equity timestamps must be UTC or local.",
                nameof(timestamp));

        if (_lastObservationTimestamp is { } previous && timestamp < previous)
            throw new InvalidOperationException(
                $"Equity observations must be chronological. Current observation: {timestamp:O}; previous observation: {previous:O}.");

        var isDuplicate = _lastObservationTimestamp is { } last && timestamp == last;

        // A repeated timestamp replaces the earlier one: in Full mode, a second 10:00 observation
        // first removes the point the first 10:00 call added.
        if (isDuplicate)
            DiscardUncommittedRetainedPointsFrom(_retainedDailyStart);
        else
            CheckpointRetainedPoints();

        // The pre-update peak and drawdown are captured so they can be compared with the values
        // after this update.
        var highWaterMark = _peakEquity;
        var nativeMaxDrawdown = _maxDrawdown;

        AccountingEquityUpdate update;

        if (accountingUpdate is { } providedUpdate)
        {
            update = providedUpdate;
        }
        else
        {
            update = NativeEngine.UpdateEquity(
                _cash,
                unrealizedProfit,
                highWaterMark,
                nativeMaxDrawdown);
        }

        var equity = update.Equity;
        var point = new EquityPoint(timestamp, equity, _cash, unrealizedProfit);

        var replacesStartingObservation = false;

        // Only observations after the seed can replace it; the flag, once set, stays set until
        // Initialize or Reset.
        if (_lastObservationTimestamp is not null && _startingObservation is { } startingObservation)
        {
            replacesStartingObservation = timestamp == startingObservation.Timestamp;

            if (replacesStartingObservation && (point != startingObservation || forceStore))
                _startingObservationReplaced = true;
        }

        var force = forceStore
            || (isDuplicate && _forceNextObservationRetained);

        // An unchanged, unforced repeat of the starting observation is skipped, so the seed point
        // is not stored twice.
        if (!replacesStartingObservation || _startingObservationReplaced)
            AppendRetainedEquityPoint(point, force);

        _lastObservationTimestamp = timestamp;
        _forceNextObservationRetained = force;

        // The delta is measured against the immediately preceding observation, duplicates
        // included; equities of 100, 103 and 101 give 3.
        if (_previousObservationEquity is { } previousEquity)
            _maxPositiveEquityDelta = Math.Max(_maxPositiveEquityDelta, equity - previousEquity);

        _previousObservationEquity = equity;
        _peakEquity = update.PeakEquity;
        _maxDrawdown = update.MaxDrawdown;

        // Ties with the old peak also move the peak observation, and the drawdown check is skipped
        // for that point.
        if (equity >= highWaterMark)
        {
            _peakObservation = point;
            return;
        }

        // The trough is recorded only when the maximum drawdown grew, pairing it with the peak
        // observation that preceded it.
        if (_maxDrawdown > nativeMaxDrawdown)
        {
            _drawdownPeakObservation = _peakObservation;
            _drawdownTroughObservation = point;
        }
    }

    /// <summary>
    /// Called before each non-duplicate observation, so only the most recent observation is ever
    /// uncommitted.
    /// </summary>
    private void CheckpointRetainedPoints()
    {
        _retainedDailyStart = _points.Count;
        _committedDailyEquityAccumulator = _dailyEquityAccumulator;
    }

    /// <summary>
    /// Same-day points fold into the open accumulator; the first point of a later day flushes the
    /// old day into _points and starts a new one.
    /// </summary>
    private void RecordDailyEquityObservation(EquityPoint point, bool forceStore)
    {
        var day = point.Timestamp.Date;

        if (_dailyEquityAccumulator is { } current)
        {
            if (day < current.Day)
                throw new InvalidOperationException(
                    "Daily equity observations must be chronological.");

            if (day == current.Day)
            {
                _dailyEquityAccumulator = current.Observe(point, forceStore);
                return;
            }

            CommitDailyEquityAccumulator();
        }

        _dailyEquityAccumulator = TradingDayEquityAccumulator.Start(day, point, forceStore);
    }

    /// <summary>
    /// Once flushed, a day's summary sits before _retainedDailyStart after the next checkpoint and
    /// is no longer rolled back.
    /// </summary>
    private void CommitDailyEquityAccumulator()
    {
        if (_dailyEquityAccumulator is not { } current)
            return;

        _points.AddRange(current.PointsSnapshot());
        _dailyEquityAccumulator = null;
    }

    /// <summary>
    /// Restoring the committed accumulator undoes any same-day Observe made by the discarded
    /// observation; the accumulator is immutable, so the saved copy is unaffected.
    /// </summary>
    private void DiscardUncommittedRetainedPointsFrom(int startIndex)
    {
        if (_points.Count > startIndex)
            _points.RemoveRange(startIndex, _points.Count - startIndex);

        _dailyEquityAccumulator = _committedDailyEquityAccumulator;
    }

    private void AppendRetainedEquityPoint(EquityPoint point, bool forceStore)
    {
        switch (_retentionMode)
        {
            case EquityCurveRetentionMode.Full:
                _points.Add(point);
                return;

            case EquityCurveRetentionMode.DailyExtrema:
                RecordDailyEquityObservation(point, forceStore);
                return;

            case EquityCurveRetentionMode.Endpoints:
                RetainEndpoint(point, forceStore);
                return;

            default:
                throw new InvalidOperationException(
                    $"Unsupported equity retention mode: {_retentionMode}.");
        }
    }

    /// <summary>
    /// Unforced points are dropped; a forced point at the same time as the last retained one
    /// overwrites it.
    /// </summary>
    private void RetainEndpoint(EquityPoint point, bool forceStore)
    {
        if (!forceStore)
            return;

        if (_points.Count > 0)
        {
            var last = _points[_points.Count - 1];

            // The exception is a lone starting point at the start time, which is kept, with the
            // new point appended after it.
            if (last.Timestamp == point.Timestamp
                && (_points.Count != 1
                    || _startingObservation is null
                    || point.Timestamp != _startingObservation.Value.Timestamp))
            {
                _points[_points.Count - 1] = point;
                return;
            }
        }

        _points.Add(point);
    }

    /// <summary>
    /// Changes cash only; the change shows up in equity at the next Record.
    /// </summary>
    public void AdjustCash(decimal amount)
    {
        _cash += amount;
    }

    public decimal StartingEquity => _startingEquity;
    /// <summary>
    /// Computed from current cash with zero for the middle argument, without recording an
    /// observation or touching peak or drawdown.
    /// </summary>
    public decimal GetCurrentEquity(decimal unrealizedProfit)
        => NativeEngine.CalculateAccountEquity(_cash, 0m, unrealizedProfit);
    public decimal PeakEquity => _peakEquity;
    public decimal MaxDrawdown => _maxDrawdown;
    public decimal MaxPositiveEquityDelta => _maxPositiveEquityDelta;

    public decimal TotalReturnPct(decimal currentEquity)
        => NativeEngine.TotalReturnPct(_startingEquity, currentEquity);

    /// <summary>
    /// In DailyExtrema mode, the open day's summary is merged in on read; in every other case the
    /// live list is returned.
    /// </summary>
    public IReadOnlyList<EquityPoint> Points
    {
        get
        {
            if (_retentionMode == EquityCurveRetentionMode.DailyExtrema
                && _dailyEquityAccumulator is { } current)
            {
                var points = new List<EquityPoint>(_points.Count + 4 + 2);
                points.AddRange(_points);
                points.AddRange(current.PointsSnapshot());

                // Keyed by timestamp, so each instant appears once: retained points overwrite the
                // drawdown peak or trough at the same time.
                var dailyExtrema = new Dictionary<DateTime, EquityPoint>();

                if (_drawdownPeakObservation is { } drawdownPeakObservation)
                    dailyExtrema[drawdownPeakObservation.Timestamp] = drawdownPeakObservation;

                if (_drawdownTroughObservation is { } drawdownTroughObservation)
                    dailyExtrema[drawdownTroughObservation.Timestamp] = drawdownTroughObservation;

                foreach (var point in points)
                    dailyExtrema[point.Timestamp] = point;

                var orderedDailyExtrema = dailyExtrema.Values
                    .OrderBy(point => point.Timestamp)
                    .ToArray();

                // The seed is prepended only if it was never replaced and no merged point shares
                // its time.
                if (!_startingObservationReplaced && _startingObservation is { } startingObservation
                    && !dailyExtrema.ContainsKey(startingObservation.Timestamp))
                    return new[] { startingObservation }.Concat(orderedDailyExtrema).ToArray();

                return orderedDailyExtrema;
            }

            return _points;
        }
    }

    /// <summary>
    /// Unlike Initialize, this records no point and leaves no starting observation.
    /// </summary>
    public void Reset()
    {
        _points.Clear();
        _cash = 0m;
        _startingEquity = 0m;
        _peakEquity = 0m;
        _maxDrawdown = 0m;
        _maxPositiveEquityDelta = 0m;
        _retentionMode = EquityCurveRetentionMode.Full;
        _dailyEquityAccumulator = null;
        _lastObservationTimestamp = null;
        _forceNextObservationRetained = false;
        _retainedDailyStart = 0;
        _committedDailyEquityAccumulator = null;
        _previousObservationEquity = null;
        _peakObservation = null;
        _drawdownPeakObservation = null;
        _drawdownTroughObservation = null;
        _startingObservation = null;
        _startingObservationReplaced = false;
    }

    /// <summary>
    /// Immutable summary of one calendar day: its first, last, lowest and highest points plus every
    /// forced point, replaced on each observation.
    /// </summary>
    private readonly struct TradingDayEquityAccumulator : IEquatable<TradingDayEquityAccumulator>
    {
        public const int MaximumForcedCount = 4;

        public TradingDayEquityAccumulator(
            DateTime day,
            EquityPoint first,
            EquityPoint last,
            EquityPoint minimum,
            EquityPoint maximum,
            IReadOnlyList<EquityPoint> forced)
        {
            Day = day;
            First = first;
            Last = last;
            Minimum = minimum;
            Maximum = maximum;
            Forced = forced;
        }

        public DateTime Day { get; init; }
        public EquityPoint First { get; init; }
        public EquityPoint Last { get; init; }
        public EquityPoint Minimum { get; init; }
        public EquityPoint Maximum { get; init; }
        public IReadOnlyList<EquityPoint> Forced { get; init; }

        public static TradingDayEquityAccumulator Start(DateTime day, EquityPoint point, bool forceStore)
            => new(
                day,
                point,
                point,
                point,
                point,
                forceStore
                    ? new[] { point }
                    : Array.Empty<EquityPoint>());

        public TradingDayEquityAccumulator Observe(EquityPoint point, bool forceStore)
        {
            // Strict comparisons keep the earlier point on ties; for example, equities 100, 95 and
            // 95 leave the first 95 as Minimum.
            var accumulator = this with
            {
                Last = point,
                Minimum = point.Equity < Minimum.Equity ? point : Minimum,
                Maximum = point.Equity > Maximum.Equity ? point : Maximum,
            };

            if (forceStore)
            {
                var forced = Forced;
                var count = 0;
                // Copies into a new array instead of mutating, so a saved accumulator, such as the
                // committed one, keeps its own Forced list.
                var next = new EquityPoint[1 + forced.Count];

                foreach (var existing in forced)
                    next[count++] = existing;

                next[count] = point;
                accumulator = accumulator with { Forced = next };
            }

            return accumulator;
        }

        /// <summary>
        /// Distinct drops a point that is repeated across roles, for example when the first point
        /// is also the minimum; the rest are ordered by time.
        /// </summary>
        public IReadOnlyList<EquityPoint> PointsSnapshot()
        {
            return new[] { First, Minimum, Maximum, Last }
                .Concat(Forced)
                .Distinct()
                .OrderBy(point => point.Timestamp)
                .ToArray();
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(nameof(TradingDayEquityAccumulator));
            builder.Append(" { ");

            if (PrintMembers(builder))
                builder.Append(' ');

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Day = ");
            builder.Append(Day);
            builder.Append(", First = ");
            builder.Append(First);
            builder.Append(", Last = ");
            builder.Append(Last);
            builder.Append(", Minimum = ");
            builder.Append(Minimum);
            builder.Append(", Maximum = ");
            builder.Append(Maximum);
            builder.Append(", Forced = ");
            builder.Append(Forced);

            return true;
        }

        public static bool operator !=(TradingDayEquityAccumulator left, TradingDayEquityAccumulator right)
            => !(left == right);

        public static bool operator ==(TradingDayEquityAccumulator left, TradingDayEquityAccumulator right)
            => left.Equals(right);

        /// <summary>
        /// Combines the same fields, in the same order, as Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = EqualityComparer<DateTime>.Default.GetHashCode(Day);
            hashCode = hashCode * -1521134295 + EqualityComparer<EquityPoint>.Default.GetHashCode(First);
            hashCode = hashCode * -1521134295 + EqualityComparer<EquityPoint>.Default.GetHashCode(Last);
            hashCode = hashCode * -1521134295 + EqualityComparer<EquityPoint>.Default.GetHashCode(Minimum);
            hashCode = hashCode * -1521134295 + EqualityComparer<EquityPoint>.Default.GetHashCode(Maximum);
            hashCode = hashCode * -1521134295 + EqualityComparer<IReadOnlyList<EquityPoint>>.Default.GetHashCode(Forced);
            return hashCode;
        }

        public override bool Equals(object? obj)
            => obj is TradingDayEquityAccumulator accumulator && Equals(accumulator);

        /// <summary>
        /// Forced is compared by the list's default equality, which for arrays is reference
        /// identity, so equal contents in separate arrays compare unequal.
        /// </summary>
        public bool Equals(TradingDayEquityAccumulator other)
        {
            return EqualityComparer<DateTime>.Default.Equals(Day, other.Day)
                && EqualityComparer<EquityPoint>.Default.Equals(First, other.First)
                && EqualityComparer<EquityPoint>.Default.Equals(Last, other.Last)
                && EqualityComparer<EquityPoint>.Default.Equals(Minimum, other.Minimum)
                && EqualityComparer<EquityPoint>.Default.Equals(Maximum, other.Maximum)
                && EqualityComparer<IReadOnlyList<EquityPoint>>.Default.Equals(Forced, other.Forced);
        }

        /// <summary>
        /// Allows positional deconstruction into the six properties.
        /// </summary>
        public void Deconstruct(
            out DateTime Day,
            out EquityPoint First,
            out EquityPoint Last,
            out EquityPoint Minimum,
            out EquityPoint Maximum,
            out IReadOnlyList<EquityPoint> Forced)
        {
            Day = this.Day;
            First = this.First;
            Last = this.Last;
            Minimum = this.Minimum;
            Maximum = this.Maximum;
            Forced = this.Forced;
        }
    }
}
