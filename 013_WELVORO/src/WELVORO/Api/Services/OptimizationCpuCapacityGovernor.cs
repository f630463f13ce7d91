namespace WELVORO.Api.Services;

/// <summary>
/// Process-wide, thread-safe semaphore that caps concurrent CPU units of work across
/// optimization runs.
///
/// Waiters FIFO so newly-submitted small jobs cannot starve larger ones.
/// </summary>
public sealed partial class OptimizationCpuCapacityGovernor
{
    private int available;
    private int capacity;
    private int waiterCap;
    private long nextWaiterId;
    private readonly int defaultCapacity;

    public ValueTask<IDisposable> AcquireAsync(int requestedUnits, CancellationToken cancellationToken = default)
    {
        if (requestedUnits < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedUnits));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Clamped to Capacity so oversized requests can still run; with capacity 8, a request for
        // 12 takes 8.
        var units = Math.Min(requestedUnits, Capacity);

        lock (gate)
        {
            // Skipped whenever anyone is queued, so a small job never passes an earlier waiter.
            if (waiters.Count == 0 && available >= units)
            {
                return ValueTask.FromResult<IDisposable>(CreateLease(units));
            }

            var waiter = new Waiter(this, units);
            waiter.Node = waiters.AddLast(waiter);
            return waiter.WaitAsync(cancellationToken);
        }
    }
}
