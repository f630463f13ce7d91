/*
 * Nested helper types for the Interactive Brokers client. RequestPacer spaces successive requests
 * by a fixed minimum interval using Stopwatch timestamps under a one-slot semaphore.
 * OrderCountReleaser undoes a batch of per-order reference counts exactly once when disposed.
 * AccountInfo and AccountEquityResult hold per-group request state, and InstrumentAlias pairs a
 * symbol with a security type.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Carries either the fetched equity points or the exception that ended the fetch.
    /// </summary>
    private sealed record AccountEquityResult(
        IReadOnlyList<LiveBrokerEquityPoint>? Points, Exception? Error);

    /// <summary>
    /// Gate admits one holder at a time, and both Accounts and Results compare keys ignoring case.
    /// </summary>
    private sealed class AccountInfo
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public ConcurrentDictionary<string, byte> Accounts { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Task? Request { get; set; }
        public long AttemptTimestamp { get; set; }
        public Dictionary<string, AccountEquityResult> Results { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed partial class AccountEntryCache
    {
        /// <summary>
        /// Gets and sets the same backing field as refreshStamp.
        /// </summary>
        public long ReadTimestamp
        {
            get => refreshStamp;
            set => refreshStamp = value;
        }

        private readonly SemaphoreSlim gate = new(1, 1);
    }

    private sealed class RequestPacer(TimeSpan minimumInterval)
    {
        private readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>
        /// Stopwatch timestamp of the last admitted request; zero means none has been admitted yet,
        /// so there is no wait.
        /// </summary>
        private long lastTimestamp;

        /// <summary>
        /// Only peeks at the remaining wait, without the gate and without claiming a slot. With a 1
        /// s interval and the last request 300 ms ago, it returns 700 ms, and it never returns a
        /// negative value.
        /// </summary>
        public TimeSpan GetRemainingInterval()
        {
            TimeSpan delay = default;
            long nextRequestTimestamp = Volatile.Read(
                ref lastTimestamp);
            if (nextRequestTimestamp != 0)
            {
                delay = minimumInterval -
                    Stopwatch.GetElapsedTime(nextRequestTimestamp);
            }
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        /// <summary>
        /// Never sleeps. It returns the remaining delay without touching the timestamp, or null
        /// after stamping now, which claims the slot. The caller must wait and retry on a non-null
        /// result.
        /// </summary>
        public async Task<TimeSpan?> TryWaitForIntervalAsync(CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                long nextRequestTimestamp = Volatile.Read(ref lastTimestamp);
                if (nextRequestTimestamp != 0)
                {
                    var delay = minimumInterval -
                        Stopwatch.GetElapsedTime(nextRequestTimestamp);
                    if (delay > TimeSpan.Zero)
                        return delay;
                }

                Volatile.Write(
                    ref lastTimestamp,
                    Stopwatch.GetTimestamp());

                return null;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// The gate stays held across the delay, so concurrent callers queue up and each one is
        /// admitted at least one interval after the previous one.
        /// </summary>
        public async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                var nextRequestTimestamp = Volatile.Read(ref lastTimestamp);

                if (nextRequestTimestamp != 0)
                {
                    var delay = minimumInterval -
                        Stopwatch.GetElapsedTime(nextRequestTimestamp);
                    if (delay > TimeSpan.Zero)
                        await Task.Delay(delay, cancellationToken);
                }

                Volatile.Write(
                    ref lastTimestamp,
                    Stopwatch.GetTimestamp());
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Decrements the count of every listed order id, removing an entry once its count would reach
    /// zero.
    /// </summary>
    private sealed class OrderCountReleaser(
        ConcurrentDictionary<long, int> counts,
        long[] orderIds) : IDisposable
    {
        private ConcurrentDictionary<long, int> counts = counts;
        private readonly long[] orderIds = orderIds;
        private int disposed;

        public void Dispose()
        {
            // Makes a repeated Dispose do nothing, so the counts are released only once.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;

            for (int index = 0; index < orderIds.Length; index++)
            {
                long orderId = orderIds[index];
                // Compare-and-swap retry: a failed remove or update means another thread changed
                // the count, so the loop re-reads it. A missing key ends the loop.
                while (counts.TryGetValue(orderId, out int count))
                {
                    if (count == 1)
                    {
                        // Removing the key-value pair succeeds only if the count is still 1, so an
                        // increment that races in is not lost. A count of 3 becomes 2 through
                        // TryUpdate instead.
                        if (((ICollection<KeyValuePair<long, int>>)counts).Remove(
                            new(orderId, count)))
                        {
                            break;
                        }
                    }
                    else if (counts.TryUpdate(orderId, count - 1, count))
                    {
                        break;
                    }
                }
            }
        }
    }

    private readonly partial record struct InstrumentAlias : IEquatable<InstrumentAlias>
    {
        private readonly string symbol;
        private readonly string secType;

        /// <summary>
        /// Parameter names are capitalized like positional record members, but they are stored in
        /// private fields.
        /// </summary>
        public InstrumentAlias(string Symbol, string SecType)
        {
            symbol = Symbol;
            secType = SecType;
        }
    }
}
