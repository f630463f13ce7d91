/*
 * Tracks a set of active sy members, lets callers await the moment the set becomes empty, and on
 * close turns the remaining members into one batch of release requests. Members join through A(sy)
 * and leave through A(sy, bool), optionally queuing themselves for release; B(sy) withdraws such a
 * queued entry. All shared state is read and written under _gate. Once B() sets _closed, no member
 * can join and leaving members queue nothing. B() builds its batch only once: still-active members
 * are flagged true and queued ones false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine
{
    private sealed partial class sz
    {
        private readonly A.B? _testHook;
        private readonly object _gate = new();
        private readonly HashSet<sy> _activeOwners = new();
        private readonly HashSet<sy> _pendingReleases = new();
        /// <summary>
        /// Recreated each time the member set goes from empty to non-empty, and completed when it
        /// empties again; null until the first member joins.
        /// </summary>
        private TaskCompletionSource? _ownersDrained;
        /// <summary>
        /// Set by the first B() call and handed back by every later one.
        /// </summary>
        private Task? _releaseTask;
        private bool _closed;

        public sz(A.B? testHook = null)
        {
            _testHook = testHook;
        }

        public bool A(sy member)
        {
            lock (_gate)
            {
                if (_closed)
                {
                    return false;
                }

                // A fresh source for each busy period, because the previous one is already
                // completed and a() callers from here on must wait for the next drain.
                if (_activeOwners.Count == 0)
                {
                    _ownersDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                // Returns false for a member already in the set, leaving the count unchanged.
                return _activeOwners.Add(member);
            }
        }

        public bool a(sy member)
        {
            lock (_gate)
            {
                return !_closed && _activeOwners.Contains(member);
            }
        }

        public void A(sy member, bool releaseOnDrain)
        {
            TaskCompletionSource? drained = null;
            lock (_gate)
            {
                // Unknown or already removed members are ignored, so leaving twice neither queues
                // a second release nor touches the drain source again.
                if (!_activeOwners.Remove(member))
                {
                    return;
                }

                // After close the batch has already been built and cleared, so a late queue entry
                // would never be picked up.
                if (releaseOnDrain && !_closed)
                {
                    _pendingReleases.Add(member);
                }

                if (_activeOwners.Count == 0)
                {
                    drained = _ownersDrained;
                }
            }

            // Completed outside the lock, with asynchronous continuations, so waiters never resume
            // while _gate is held.
            drained?.TrySetResult();
        }

        public void B(sy member)
        {
            lock (_gate)
            {
                _pendingReleases.Remove(member);
            }
        }

        public void A()
        {
            _testHook?.A();
        }

        public Task a()
        {
            lock (_gate)
            {
                // The null-forgiving access holds because a non-zero count means A(sy) ran at
                // least once and created the source.
                return _activeOwners.Count == 0 ? Task.CompletedTask : _ownersDrained!.Task;
            }
        }

        // A second call returns the task of the first one.
        public Task B()
        {
            TaskCompletionSource drained;
            ta[] releases;
            lock (_gate)
            {
                if (_releaseTask != null)
                {
                    return _releaseTask;
                }

                _closed = true;
                // Keys by instance, and the second loop overwrites the first, so a member that is
                // both queued and active again ends up flagged true; for example, queued {p} and
                // active {p, q} give (p, true) and (q, true).
                var requests = new Dictionary<sy, bool>(ReferenceEqualityComparer.Instance);
                foreach (var member in _pendingReleases)
                {
                    requests[member] = false;
                }

                foreach (var member in _activeOwners)
                {
                    requests[member] = true;
                }

                releases = requests.Select(pair => new ta(pair.Key, pair.Value)).ToArray();
                // Queued entries move into the batch, but active members stay in _activeOwners, so
                // a() still waits for them to leave.
                _pendingReleases.Clear();
                drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _releaseTask = drained.Task;
            }

            // Both branches start the same release pass and discard its task; with a hook present,
            // its a() runs first.
            if (_testHook == null)
            {
                _ = A(releases, drained, _testHook);
            }
            else
            {
                _testHook.a();
                _ = A(releases, drained, _testHook);
            }

            return drained.Task;
        }

        /// <summary>
        /// Flattens nested aggregates, so an AggregateException wrapping another one that holds two
        /// exceptions adds those two, not the wrappers.
        /// </summary>
        private static void A(List<Exception> failures, Exception failure)
        {
            if (failure is AggregateException aggregate)
            {
                failures.AddRange(aggregate.Flatten().InnerExceptions);
                return;
            }

            failures.Add(failure);
        }

        private sealed partial class ta : IEquatable<ta>
        {
            /// <summary>
            /// One release request: the producer, plus a flag that B() sets to true for members
            /// still active when the batch was built.
            /// </summary>
            private readonly sy aeu;
            private readonly bool aev;

            public ta(sy Producer, bool RequestOwnerCancellation)
            {
                aeu = Producer;
                aev = RequestOwnerCancellation;
            }

            private Type EqualityContract => typeof(ta);

            public sy Producer
            {
                get => aeu;
                init => aeu = value;
            }

            public bool RequestOwnerCancellation
            {
                get => aev;
                init => aev = value;
            }

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(StringTable.Ss());
                builder.Append(StringTable.a());
                if (A(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            private bool A(StringBuilder builder)
            {
                // Throws InsufficientExecutionStackException instead of overflowing the stack if
                // formatting the producer recurses deeply.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(StringTable.ST());
                builder.Append(Producer);
                builder.Append(StringTable.St());
                builder.Append(RequestOwnerCancellation.ToString());
                return true;
            }

            public static bool operator !=(ta? left, ta? right) => !(left == right);
        }
    }
}
