/*
 * Hands out units of CPU capacity as disposable leases and queues callers that cannot be served
 * yet. Every change to the count of available units and to the waiter list happens under gate.
 * Releasing a lease adds its units back and grants queued waiters strictly in arrival order, and
 * their task completions are settled only after the lock is left. A cancelled waiter is unlinked
 * and then triggers a zero-unit release, so a blocked head no longer holds back the waiters behind
 * it.
 */
namespace WELVORO.Api.Services;

/// <summary>
/// The governor's state, its leases and its FIFO waiters, as <see cref="AcquireAsync"/> uses them.
/// </summary>
public sealed partial class OptimizationCpuCapacityGovernor
{
    /// <summary>
    /// The single lock guarding capacity, available, the waiter list and each waiter's Node.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Arrival order is kept here; the first node is always the next waiter to be served.
    /// </summary>
    private readonly LinkedList<Waiter> waiters = new();

    /// <summary>One governor for the process, sized to its processors.</summary>
    public static OptimizationCpuCapacityGovernor Shared { get; } = new(Environment.ProcessorCount);

    public OptimizationCpuCapacityGovernor(int capacity)
    {
        // Zero or negative capacity throws, so at least one unit can always be granted.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        defaultCapacity = capacity;
        this.capacity = capacity;
        available = capacity;
        waiterCap = capacity;
    }

    public int Capacity
    {
        get { lock (gate) return capacity; }
    }

    public int Available
    {
        get { lock (gate) return available; }
    }

    public int QueuedWaiters
    {
        get { lock (gate) return waiters.Count; }
    }

    // Called under gate.
    private IDisposable CreateLease(int units)
    {
        // Must run under gate. It may drive available down only by units that the caller has
        // already checked are free.
        available -= units;
        return new Lease(this, units);
    }

    private void Release(int units)
    {
        // Grants are collected inside the lock and completed outside it, so waiters' code never
        // runs while gate is held.
        var granted = new List<(Waiter Waiter, IDisposable Lease)>();
        lock (gate)
        {
            available += units;
            // Waiters are served strictly in order: the head blocks everyone behind it until its
            // units are free.
            while (waiters.First is { } node && available >= node.Value.Units)
            {
                waiters.RemoveFirst();
                // Clearing Node marks the waiter as no longer queued, which makes a later Cancel
                // return early instead of unlinking a node that is already gone.
                node.Value.Node = null;
                granted.Add((node.Value, CreateLease(node.Value.Units)));
            }
        }

        foreach (var (waiter, lease) in granted)
        {
            // If the completion was already settled, nobody will own the lease, so disposing it
            // gives its units back at once.
            if (!waiter.Completion.TrySetResult(lease))
                lease.Dispose();
        }
    }

    private void Cancel(Waiter waiter)
    {
        lock (gate)
        {
            // A null Node means the waiter was already granted or cancelled, so there is nothing
            // to undo.
            if (waiter.Node is null)
                return;
            waiters.Remove(waiter.Node);
            waiter.Node = null;
        }

        waiter.Completion.TrySetCanceled();
        // The head may have been the one holding later waiters back.
        Release(0);
    }

    private sealed class Lease(OptimizationCpuCapacityGovernor owner, int units) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // The exchange lets only the first Dispose release the units; repeated or concurrent
            // disposals return nothing more.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                owner.Release(units);
        }
    }

    private sealed class Waiter
    {
        private readonly OptimizationCpuCapacityGovernor owner;

        public Waiter(OptimizationCpuCapacityGovernor owner, int units)
        {
            this.owner = owner;
            Units = units;
            // Ids come from a counter shared by the owner and rise with each waiter created.
            Id = Interlocked.Increment(ref owner.nextWaiterId);
        }

        public long Id { get; }
        public int Units { get; }
        public LinkedListNode<Waiter>? Node { get; set; }
        /// <summary>
        /// With asynchronous continuations, a caller's await resumes off the thread that is running
        /// Release's grant loop.
        /// </summary>
        public TaskCompletionSource<IDisposable> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ValueTask<IDisposable> WaitAsync(CancellationToken cancellationToken)
        {
            if (cancellationToken.CanBeCanceled)
            {
                // The callback receives the waiter as state, so no closure is allocated;
                // cancelling the token removes the waiter through Cancel.
                var registration = cancellationToken.Register(static state => { var waiter = (Waiter)state!; waiter.owner.Cancel(waiter); }, this);
                // The registration is disposed once the completion settles either way, so a
                // granted waiter no longer reacts to the token.
                Completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            }
            return new ValueTask<IDisposable>(Completion.Task);
        }
    }
}
