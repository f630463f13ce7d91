/*
 * Holds per-symbol repair queues under one lock. Each symbol entry keeps its pending repairs by
 * key, its last enqueue time and its worker task. The constructor takes the data-update check, the
 * error sink, the timings, and optionally a clock and a delay function.
 */
namespace Backtesting;

/// <summary>
/// The queue's state: one worker a job type (symbol), each with its pending repairs by key.
/// </summary>
internal sealed partial class RepairQueue
{
    /// <summary>
    /// Guards _jobs and _disposed. Dispose takes it too, so no enqueue can pass between its own
    /// check and the flag being set.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by symbol with an ordinal comparison, so symbols that differ only in case get separate
    /// queues and workers.
    /// </summary>
    private readonly Dictionary<string, SymbolRepairQueue> _jobs = new(StringComparer.Ordinal);

    public RepairQueue(
        Func<string, bool> isDataUpdatePending,
        Action<Exception> onUnexpectedError,
        TimeSpan settleDelay,
        TimeSpan opportunisticSkipAfter,
        Func<DateTime>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _isDataUpdatePending = isDataUpdatePending;
        _onUnexpectedError = onUnexpectedError;
        _settleDelay = settleDelay;
        _opportunisticSkipAfter = opportunisticSkipAfter;
        // When no clock or delay is given, the system UTC clock and Task.Delay are used. Passing
        // both lets timing be driven from outside.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Later enqueues are refused; the running workers finish what they hold.</summary>
    public void Dispose()
    {
        // Only the flag changes, so no worker is cancelled or awaited here.
        lock (_gate)
            _disposed = true;
    }

    private sealed class SymbolRepairQueue
    {
        /// <summary>
        /// Repairs are keyed ordinally, so one key holds at most one pending repair per symbol.
        /// </summary>
        public Dictionary<string, PendingRepair> Pending { get; } = new(StringComparer.Ordinal);
        public DateTime LastEnqueuedAtUtc { get; set; }
        /// <summary>
        /// Starts as a completed task, so Worker is never null.
        /// </summary>
        public Task Worker { get; set; } = Task.CompletedTask;
    }

    private sealed class PendingRepair(
        DateTime startUtc,
        DateTime endUtc,
        DateTime queuedAtUtc,
        Func<DateTime, DateTime, CancellationToken, Task> repair)
    {
        /// <summary>
        /// StartUtc, EndUtc and Repair are settable while QueuedAtUtc is fixed, so an entry keeps
        /// its first queue time when the others change.
        /// </summary>
        public DateTime StartUtc { get; set; } = startUtc;
        public DateTime EndUtc { get; set; } = endUtc;
        public DateTime QueuedAtUtc { get; } = queuedAtUtc;
        public Func<DateTime, DateTime, CancellationToken, Task> Repair { get; set; } = repair;
        /// <summary>
        /// Attempts starts at 0, and NextAttemptUtc stays null until a time is set.
        /// </summary>
        public int Attempts { get; set; }
        public DateTime? NextAttemptUtc { get; set; }
    }
}
