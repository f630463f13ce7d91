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

        private sealed partial class ArchiveStore
        {
            private DateTimeOffset lastAttemptTime;
            private readonly SemaphoreSlim _httpRateLimitSemaphore = new(1, 1);
            private int requestLimit = 334;

            /// <summary>
            /// Lasts only until the next window reset restores 334.
            /// </summary>
            public void SetRequestLimit(int remaining)
            {
                Volatile.Write(ref requestLimit, remaining);
            }

            /// <summary>
            /// The semaphore stays held during the delay, so later callers queue behind the sleeper
            /// and the 334 budget per window is never spent concurrently.
            /// </summary>
            public async Task WaitAsync(CancellationToken ct)
            {
                await _httpRateLimitSemaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var now = DateTimeOffset.UtcNow;
                    // The default start time makes the first call open a window.
                    if (now - lastAttemptTime >= TimeSpan.FromMinutes(1))
                    {
                        lastAttemptTime = now;
                        requestLimit = 334;
                    }

                    if (requestLimit <= 0)
                    {
                        // Waits out the rest of the window: started 10:00:20, now 10:00:50, sleeps
                        // 30s. A cancelled delay throws before the budget is renewed.
                        var toSleep = lastAttemptTime.AddMinutes(1) - now;
                        _logger.Log(LogLevel.Information, $"[AlpacaDataService] Local HTTP rate-limit window exhausted. Sleeping {toSleep.TotalSeconds:0}s until next minute.");
                        await Task.Delay(toSleep, ct).ConfigureAwait(false);
                        lastAttemptTime = DateTimeOffset.UtcNow;
                        requestLimit = 334;
                    }

                    requestLimit--;
                }
                finally
                {
                    _httpRateLimitSemaphore.Release();
                }
            }
        }
    }
}
