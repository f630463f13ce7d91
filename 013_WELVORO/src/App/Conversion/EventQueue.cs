/*
 * Holds pending and in-flight entries for one message type, keyed by EntryKey, under a single
 * lock, and paces each refresh against two limits: a normal interval since the entry's last
 * dispatch and a throttled interval since waiting began. Dispose runs its teardown only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;

namespace App.Conversion
{
    internal sealed partial class EventQueue<TMessage> : IDisposable
    {
        /// <summary>
        /// Guards pending, inFlight, isDisposed and each entry's dispatch timestamp; the shown code
        /// reads all of them only inside this lock.
        /// </summary>
        private readonly object gate;
        private readonly Dictionary<EntryKey, Entry> pending;
        private readonly HashSet<Entry> inFlight;
        private readonly CancellationTokenSource dispatchCancellation;
        private readonly Func<ILiveBrokerClient, long, long, int, CancellationToken, Task<IReadOnlyList<TMessage>>> fetchPage;
        private readonly Func<TMessage, long> getTimestampMilliseconds;
        private readonly Func<TMessage, TMessage> publish;
        private readonly Func<CancellationToken, Task> paceRequestAsync;
        private readonly Func<bool> shouldThrottle;
        private bool isDisposed;
        private readonly TimeSpan normalRequestInterval;
        private readonly TimeSpan throttledRequestInterval;

        public void Dispose()
        {
            Entry[] dispatches;

            lock (this.gate)
            {
                if (this.isDisposed)
                {
                    return;
                }

                this.isDisposed = true;
                // The in-flight entries are snapshotted under the lock so that they can be
                // invalidated after it is released.
                dispatches = this.inFlight.ToArray();
                this.pending.Clear();
            }

            this.dispatchCancellation.Cancel();
            this.dispatchCancellation.Dispose();
            foreach (Entry dispatch in dispatches)
            {
                EventQueue<TMessage>.InvalidateModel(dispatch);
            }
        }

        private async Task RefreshLoop(Entry entry)
        {
            // Pacing applies only when a throttle predicate exists and returns true; otherwise the
            // refresh goes ahead at once.
            if (this.shouldThrottle?.Invoke() != true)
            {
                return;
            }

            long startedAt = Environment.TickCount64;
            while (true)
            {
                long sinceLastDispatch;
                lock (this.gate)
                {
                    // This is re-read on every pass because LastDispatchTicks can change while the
                    // loop sleeps.
                    sinceLastDispatch = Environment.TickCount64 - entry.LastDispatchTicks;
                }

                long elapsed = Environment.TickCount64 - startedAt;
                long normalWaitMs = (long)this.normalRequestInterval.TotalMilliseconds - sinceLastDispatch;
                long throttledWaitMs = (long)this.throttledRequestInterval.TotalMilliseconds - elapsed;
                // Either limit reaching zero ends the wait. For example, with a normal interval of
                // 1000 ms and the last dispatch 300 ms ago, the normal wait is 700; a throttled
                // interval of 5000 ms that has just started gives 5000; the loop sleeps 700 ms,
                // then returns.
                if (normalWaitMs <= 0L || throttledWaitMs <= 0L)
                {
                    return;
                }

                // Cancelling the entry's token ends the delay with a cancellation exception, which
                // stops the loop.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(normalWaitMs, throttledWaitMs)), entry.Cancellation.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
}
