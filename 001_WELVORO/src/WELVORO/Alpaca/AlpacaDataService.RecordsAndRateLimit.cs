/*
 * Holds the records the service passes between its loaders and the state behind its request
 * pacing. PagedResponse, CoverageBatch and QuoteLoadResult pair quotes or counts with discard
 * counts. DisposableGroup releases a list of resources as one. RequestRateLimiter stores the time
 * of the next free slot and the spacing between slots, which WaitAsync reads and updates under a
 * one-slot semaphore.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using Orders;
using ThreadingInterlocked = System.Threading.Interlocked;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaDataService : IDisposable
    {
        private sealed partial record AlpacaSymbolSpec;

        private sealed record PagedResponse(
            IReadOnlyList<Quote> Quotes,
            AlpacaQuoteDiscardCounts DiscardCounts);

        private sealed partial record AlpacaSymbolSpec(
            string Description,
            decimal MinimumOrderSize,
            decimal QuantityIncrement,
            decimal PriceIncrement);

        private sealed class DisposableGroup : IDisposable
        {
            private readonly IReadOnlyList<IDisposable> disposables;

            public DisposableGroup(IReadOnlyList<IDisposable> held)
            {
                disposables = held;
            }

            public void Dispose()
            {
                // Reverse order releases the last-acquired item first.
                for (var i = disposables.Count - 1; i >= 0; i--)
                {
                    // If one item throws, the loop stops and the items earlier in the list are not
                    // disposed.
                    disposables[i].Dispose();
                }
            }
        }

        private sealed record CoverageBatch(IReadOnlyList<Quote2> Quotes, AlpacaQuoteDiscardCounts DiscardCounts, bool IsExplicitClosedMarketDay);

        private sealed record QuoteLoadResult(long AcceptedCount, AlpacaQuoteDiscardCounts DiscardCounts, int QueriedDayCount, int ExplicitClosedMarketDayCount, bool IsAlreadyCovered = false)
        {
            /// <summary>
            /// False when no day was queried, so an empty load is not reported as closed-market
            /// only.
            /// </summary>
            public bool IsExplicitClosedMarketOnly => QueriedDayCount > 0 && QueriedDayCount == ExplicitClosedMarketDayCount;
        }

        private sealed partial class RequestRateLimiter
        {
            /// <summary>
            /// Starts at the default value, so the first WaitAsync sees a negative delay and goes
            /// on at once.
            /// </summary>
            private DateTimeOffset lastAttemptTime;
            /// <summary>
            /// A count of one lets only one caller at a time read and move lastAttemptTime.
            /// </summary>
            private readonly SemaphoreSlim _httpRateLimitSemaphore = new(1, 1);
            /// <summary>
            /// Milliseconds between slots. 334 is also the interval ComputeRequestIntervalMs
            /// returns when the header is missing or invalid.
            /// </summary>
            private int requestLimit = 334;

            /// <summary>
            /// Lasts only until the next window reset restores 334.
            /// </summary>
            public void SetRequestLimit(int remaining)
            {
                // Pairs with the Volatile.Read in WaitAsync, so a value written on another thread
                // applies to the next slot reserved.
                Volatile.Write(ref requestLimit, remaining);
            }
        }
    }
}
