/*
 * Gives each string key an async mutual-exclusion lock. Rent finds or creates the key's State
 * under a dictionary-wide lock and counts the caller as a user. State then grants the lock at once
 * or queues a Waiter. Disposing the Releaser hands the lock to the next live waiter, checking the
 * high-priority queue first, and then Return drops the user count. Cancelling a queued waiter
 * marks it cancelled, cancels its task and gives back its user, so later dequeues skip it.
 */
using System.Collections.Concurrent;

namespace WELVORO.Core.Concurrency;

/// <summary>
/// Serializes work per key. Each key gets its own State, and a holder releases the lock by
/// disposing the returned IDisposable. A key's State is removed once no holder or waiter uses it.
/// </summary>
public sealed class KeyedAsyncLock
{
    private readonly ConcurrentDictionary<string, State> _locks;

    public KeyedAsyncLock(IEqualityComparer<string>? comparer = null)
    {
        // Keys are compared ordinally by default, so keys that differ only in case are separate
        // locks unless another comparer is passed.
        _locks = new ConcurrentDictionary<string, State>(comparer ?? StringComparer.Ordinal);
    }

    public ValueTask<IDisposable> AcquireAsync(
        string key,
        CancellationToken cancellationToken = default)
        => AcquireAsync(key, highPriority: false, cancellationToken);

    public ValueTask<IDisposable> AcquireAsync(
        string key,
        bool highPriority,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // A token that is already cancelled throws here, before Rent, so no user is counted for a
        // call that never queues.
        cancellationToken.ThrowIfCancellationRequested();

        // The user counted by Rent is given back by the Releaser's Dispose once the lock has been
        // held, or by CancelWaiter if the queued waiter is cancelled.
        State state = Rent(key);
        return state.AcquireAsync(highPriority, cancellationToken);
    }

    /// <summary>
    /// Returns true if there are live high-priority waiters pending for the given key.
    /// Cancelled waiters are skipped. Intended for short-circuiting best-effort acquires
    /// that would otherwise starve waiters.
    /// </summary>
    public bool HasHighPriorityWaiters(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // TryGetValue is used instead of Rent, so a query neither creates an entry nor changes the
        // user count; a key with no entry has no waiters.
        return _locks.TryGetValue(key, out State? state) && state.HasLiveHighPriorityWaiters();
    }

    public IDisposable? TryAcquire(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        State state = Rent(key);
        IDisposable? releaser = state.TryAcquire();
        // A failed try never holds the lock, so its user is given back at once, and if it was the
        // only user the entry is removed again.
        if (releaser is null)
        {
            Return(state);
        }
        return releaser;
    }

    // Every holder and waiter counts as a user of its key's State. Counting and removal share one
    // lock, so an entry goes only when no one uses it and two holders of a key never get two States.
    private State Rent(string key)
    {
        lock (_locks)
        {
            State state = _locks.GetOrAdd(key, k => new State(this, k));
            state.Users++;
            return state;
        }
    }

    private void Return(State state)
    {
        lock (_locks)
        {
            // For example, two users raise Users to 2. The first Return leaves 1, and the second
            // reaches 0 and removes the entry, so the next Rent creates a fresh State.
            if (--state.Users == 0)
            {
                _locks.TryRemove(state.Key, out _);
            }
        }
    }

    private sealed class State
    {
        private readonly KeyedAsyncLock _owner;
        private readonly object _sync = new();
        private readonly Queue<Waiter> _queue = new();
        private readonly Queue<Waiter> _highPriorityQueue = new();
        /// <summary>
        /// True while some holder owns the key; it stays true while Release passes the lock
        /// straight to a dequeued waiter, so a new caller cannot slip in between.
        /// </summary>
        private bool _locked;

        public State(KeyedAsyncLock owner, string key)
        {
            _owner = owner;
            Key = key;
        }

        public string Key { get; }
        // Changed only under the owner's _locks.
        public int Users { get; set; }

        public ValueTask<IDisposable> AcquireAsync(bool highPriority, CancellationToken cancellationToken)
        {
            Waiter? waiter = null;
            bool acquiredImmediately;

            lock (_sync)
            {
                // Fast path: a free lock is taken under _sync without allocating a Waiter.
                if (!_locked)
                {
                    _locked = true;
                    acquiredImmediately = true;
                }
                else
                {
                    acquiredImmediately = false;
                    waiter = new Waiter(this);
                    if (highPriority)
                    {
                        _highPriorityQueue.Enqueue(waiter);
                    }
                    else
                    {
                        _queue.Enqueue(waiter);
                    }
                }
            }

            if (acquiredImmediately)
            {
                return ValueTask.FromResult<IDisposable>(new Releaser(this));
            }

            // Registration comes after the waiter is queued and outside _sync. A token that is
            // already cancelled runs CancelWaiter right away, which then finds the queued waiter
            // and cancels it.
            if (cancellationToken.CanBeCanceled)
            {
                waiter!.Register(cancellationToken);
            }

            // The task completes with a Releaser when Release grants this waiter, or is cancelled
            // by CancelWaiter.
            return new ValueTask<IDisposable>(waiter!.Completion.Task);
        }

        public IDisposable? TryAcquire()
        {
            lock (_sync)
            {
                if (_locked)
                {
                    return null;
                }

                _locked = true;
                return new Releaser(this);
            }
        }

        public bool HasLiveHighPriorityWaiters()
        {
            lock (_sync)
            {
                foreach (Waiter waiter in _highPriorityQueue)
                {
                    if (!waiter.Cancelled)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void Return()
            => _owner.Return(this);

        public void Release()
        {
            Waiter? next = null;
            CancellationTokenRegistration registration = default;

            lock (_sync)
            {
                // High-priority waiters are served before normal ones, each queue in FIFO order;
                // cancelled entries still sitting in a queue are dropped here.
                next = DequeueLive(_highPriorityQueue) ?? DequeueLive(_queue);
                if (next is null)
                {
                    _locked = false;
                    return;
                }

                // DequeueLive set Granted under _sync, so a cancel callback that runs from now on
                // sees it and leaves the waiter alone.
                registration = next.Unregister();
            }

            // Done outside _sync because Dispose waits for a cancel callback already running, and
            // that callback needs _sync in CancelWaiter.
            registration.Dispose();
            next.Grant();
        }

        internal void AttachRegistration(Waiter waiter, CancellationTokenRegistration registration)
        {
            bool shouldDispose;

            lock (_sync)
            {
                // Covers the case where the token fires, or the waiter is granted, before Register
                // returns; the registration is then no longer needed and is disposed at once.
                if (waiter.Granted || waiter.Cancelled)
                {
                    shouldDispose = true;
                }
                else
                {
                    waiter.Register(registration);
                    shouldDispose = false;
                }
            }

            if (shouldDispose)
            {
                registration.Dispose();
            }
        }

        internal void CancelWaiter(Waiter waiter, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default;

            lock (_sync)
            {
                // A granted waiter owns the lock and releases it through its Releaser, so a
                // cancellation that arrives late does nothing.
                if (waiter.Granted || waiter.Cancelled)
                {
                    return;
                }

                // The waiter stays in its queue marked cancelled, where DequeueLive and
                // HasLiveHighPriorityWaiters skip it.
                waiter.Cancelled = true;
                registration = waiter.Unregister();
            }

            // Unregister removes the callback without waiting for it to finish, since this method
            // runs from that callback.
            registration.Unregister();
            waiter.Completion.TrySetCanceled(cancellationToken);
            // A cancelled waiter never gets a Releaser, so its user from Rent is given back here.
            Return();
        }

        private static Waiter? DequeueLive(Queue<Waiter> queue)
        {
            while (queue.Count > 0)
            {
                Waiter waiter = queue.Dequeue();
                if (!waiter.Cancelled)
                {
                    waiter.Granted = true;
                    return waiter;
                }
            }

            return null;
        }
    }

    private sealed class Waiter
    {
        private readonly State _state;
        private CancellationTokenRegistration _registration;
        private readonly TaskCompletionSource<IDisposable> _completion;
        private bool _cancelled;
        private bool _granted;

        public Waiter(State state)
        {
            _state = state;
            // RunContinuationsAsynchronously stops the awaiting code from running inline on the
            // thread that calls Release or fires the token.
            _completion = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TaskCompletionSource<IDisposable> Completion => _completion;
        public bool Cancelled { get => _cancelled; set => _cancelled = value; }
        public bool Granted { get => _granted; set => _granted = value; }

        public void Register(CancellationTokenRegistration registration)
            => _registration = registration;

        public CancellationTokenRegistration Unregister()
        {
            CancellationTokenRegistration registration = _registration;
            _registration = default;
            return registration;
        }

        public void Register(CancellationToken cancellationToken)
        {
            // The waiter and token are passed as a tuple state object, so the static lambda
            // captures nothing.
            CancellationTokenRegistration registration = cancellationToken.Register(
                static state =>
                {
                    (Waiter waiter, CancellationToken token) = ((Waiter, CancellationToken))state!;
                    waiter._state.CancelWaiter(waiter, token);
                },
                (this, cancellationToken));

            _state.AttachRegistration(this, registration);
        }

        public void Grant()
            => Completion.TrySetResult(new Releaser(_state));
    }

    private sealed class Releaser : IDisposable
    {
        private State? _state;

        public Releaser(State state)
        {
            _state = state;
        }

        public void Dispose()
        {
            // Exchange hands the State to the first Dispose only; any later Dispose gets null and
            // does nothing, so the lock is never released or returned twice.
            State? state = Interlocked.Exchange(ref _state, null);
            state?.Release();
            // Only after the lock is passed on or freed, so the key never has a second State while
            // this one is held.
            state?.Return();
        }
    }
}
