using WELVORO.Core.LiveBroker;

namespace App.Conversion
{
    /// <summary>The constructor and the dispatch entries that Dispose and RefreshLoop read.</summary>
    internal sealed partial class EventQueue<TMessage>
    {
        /// <summary>
        /// fetchPage reads one page of history from a client (from, to, limit); the optional pacer
        /// runs before each fetch; shouldThrottle switches RefreshLoop's wait on. The intervals
        /// default to 1000 ms (normal) and 5000 ms (throttled).
        /// </summary>
        public EventQueue(
            Func<ILiveBrokerClient, long, long, int, CancellationToken, Task<IReadOnlyList<TMessage>>> fetchPage,
            Func<TMessage, long> getTimestampMilliseconds,
            Func<TMessage, TMessage> publish,
            Func<CancellationToken, Task>? paceRequestAsync,
            Func<bool>? shouldThrottle,
            TimeSpan? normalRequestInterval,
            TimeSpan? throttledRequestInterval)
        {
            this.gate = new object();
            this.pending = new Dictionary<EntryKey, Entry>();
            this.inFlight = new HashSet<Entry>();
            this.dispatchCancellation = new CancellationTokenSource();
            this.fetchPage = fetchPage ?? throw new ArgumentNullException(nameof(fetchPage));
            this.getTimestampMilliseconds = getTimestampMilliseconds ?? throw new ArgumentNullException(nameof(getTimestampMilliseconds));
            this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
            this.paceRequestAsync = paceRequestAsync!;
            this.shouldThrottle = shouldThrottle!;
            this.normalRequestInterval = normalRequestInterval ?? TimeSpan.FromMilliseconds(1000);
            this.throttledRequestInterval = throttledRequestInterval ?? TimeSpan.FromMilliseconds(5000);
        }

        /// <summary>One history request: the client and the timestamp window of its page.</summary>
        private readonly record struct EntryKey(ILiveBrokerClient Client, long FromTimestamp, long ToTimestamp, int Limit);

        /// <summary>A dispatch of one request: when it last went out, and the token that ends its waits.</summary>
        private sealed class Entry
        {
            public long LastDispatchTicks;
            public CancellationTokenSource Cancellation { get; } = new();
        }

        /// <summary>Ends the entry's pending waits; an entry already disposed is ignored.</summary>
        private static void InvalidateModel(Entry entry)
        {
            try
            {
                entry.Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
