using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// The nested types that the class names.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Counts the data loads in flight on one data loader, so callers can wait until none is left
    /// and then end the loader's preparation lifetime.
    /// </summary>
    private sealed class DataPreparationTracker
    {
        private readonly object _gate = new();
        private int _active;
        private bool _ended;
        private TaskCompletionSource _idle = CompletedSource();

        public void Begin()
        {
            lock (_gate)
            {
                if (_ended)
                    throw new InvalidOperationException("The data loader's preparation lifetime has ended.");
                if (_active++ == 0)
                    _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public void End()
        {
            TaskCompletionSource? idle = null;
            lock (_gate)
            {
                if (_active == 0)
                    throw new InvalidOperationException("A data load ended that never began.");
                if (--_active == 0)
                    idle = _idle;
            }
            idle?.TrySetResult();
        }

        public Task WaitForIdleAsync()
        {
            lock (_gate)
                return _idle.Task;
        }

        /// <summary>Refuses new loads from now on and completes when the loads in flight are done.</summary>
        public Task EndLifetimeAsync()
        {
            lock (_gate)
            {
                _ended = true;
                return _idle.Task;
            }
        }

        private static TaskCompletionSource CompletedSource()
        {
            var source = new TaskCompletionSource();
            source.SetResult();
            return source;
        }
    }

    /// <summary>State shared by the engines that run on the same data loader.</summary>
    private sealed class LoaderSharedState
    {
    }

    /// <summary>One instrument's bars and the position of the next one to replay.</summary>
    private sealed class BarStreamCursor
    {
        public required IReadOnlyList<Bar> Bars { get; init; }
        public required Symbol ExpectedSymbol { get; init; }
        public required int StreamOrder { get; init; }
        public int Index { get; set; }
        public Bar Current => Bars[Index];
    }

    /// <summary>The replay order of a stream's head bar.</summary>
    private readonly record struct BarStreamKey(Bar Bar, int StreamOrder);

    /// <summary>Orders head bars by completion and then by the order the streams were given in.</summary>
    private sealed class BarStreamKeyComparer : IComparer<BarStreamKey>
    {
        public static BarStreamKeyComparer Instance { get; } = new();

        public int Compare(BarStreamKey x, BarStreamKey y)
        {
            var order = CompareBarCompletionOrder(x.Bar, y.Bar);
            return order != 0 ? order : x.StreamOrder.CompareTo(y.StreamOrder);
        }
    }

    private sealed class ReplayStatistics
    {
        public long TotalBars { get; init; }
        public long ProcessedBars { get; set; }
    }

    /// <summary>Ends a warm-up pass early once the warm-up is complete.</summary>
    private sealed class WarmupFinished : Exception
    {
    }

    /// <summary>A time-ordered stream of market events that a replay advances through.</summary>
    private abstract class EventStreamCursor
    {
        public abstract StreamEvent Current { get; }
        public abstract long? MinimumObservationNanoseconds { get; }
        public abstract Task<bool> AdvanceAsync(DateTime rangeStart, DateTime rangeEnd);
    }

    private readonly record struct StreamEvent(DateTime TimestampUtc, long SourceTimestampNanoseconds);

    private static class BacktestInternalDiagnosticMessages
    {
        public const string SyncAlgorithmTime = "Draining timers due by {Time} with {ActiveTimers} timers running";
    }

    private sealed partial class ScheduledEvent
    {
        private readonly string _familyName;
        private readonly TimeOnly _executionTime;
        private readonly DateTime _autoRollTimeUtc;
        private readonly DateTime? _lastSafeTimeUtc;
        private readonly DateOnly? _lastSafeDate;

        public ScheduledEvent(string FamilyName, TimeOnly ExecutionTime, DateTime AutoRollTimeUtc, DateTime? LastSafeTimeUtc, DateOnly? LastSafeDate)
        {
            _familyName = FamilyName;
            _executionTime = ExecutionTime;
            _autoRollTimeUtc = AutoRollTimeUtc;
            _lastSafeTimeUtc = LastSafeTimeUtc;
            _lastSafeDate = LastSafeDate;
        }

        private Type EqualityContract => typeof(ScheduledEvent);
        public string FamilyName => _familyName;
        public TimeOnly ExecutionTime => _executionTime;
        public DateTime AutoRollTimeUtc => _autoRollTimeUtc;
        public DateTime? LastSafeTimeUtc => _lastSafeTimeUtc;
        public DateOnly? LastSafeDate => _lastSafeDate;

        public override bool Equals(object? obj) => Equals(obj as ScheduledEvent);

        public override int GetHashCode() => HashCode.Combine(_familyName, _executionTime, _autoRollTimeUtc, _lastSafeTimeUtc, _lastSafeDate);
    }

    private readonly partial struct BacktestCallbackEvent
    {
        public bool Equals(BacktestCallbackEvent other) =>
            TimestampTicks == other.TimestampTicks && SymbolOrder == other.SymbolOrder;
    }

    // Element types of the engine's state fields.
    private sealed class IndicatorContext { }
    private sealed class MoneyMarketFundBonusState { }
    private sealed class CorporateActionInfo { }
    private sealed class DataPreparationIdleWaitRecord { }
    private sealed class TimedHistoryEntry { }
    private sealed class TickGapWarning { }
    private sealed class MarketDataSubscription { }
    private sealed class TradeCacheEntry { }
    private sealed class SymbolOptionsStyle { }
    private sealed class SymbolExpiries { }
    private sealed class TradeFillEligibilityState { }
    private sealed class SymbolCacheMode { }
}
