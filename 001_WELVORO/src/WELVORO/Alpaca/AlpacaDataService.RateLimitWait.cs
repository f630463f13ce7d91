/*
 * Spaces out outgoing requests: each caller waits its turn until a shared next-slot time passes,
 * then moves that time ahead by the limit in milliseconds.
 */
namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService
{
    private sealed partial class RequestRateLimiter
    {
        /// <summary>Waits until the next request slot is free, then reserves the following one.</summary>
        internal async Task WaitAsync(CancellationToken cancellationToken)
        {
            // Holding the semaphore makes reading, waiting on and updating lastAttemptTime one
            // step per caller.
            await _httpRateLimitSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A slot 300 ms ahead gives a 300 ms wait, while a slot already past gives a
                // negative delay and no wait.
                TimeSpan delay = lastAttemptTime - DateTimeOffset.UtcNow;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                lastAttemptTime = DateTimeOffset.UtcNow.AddMilliseconds(Volatile.Read(ref requestLimit));
            }
            finally { _httpRateLimitSemaphore.Release(); }
        }
    }

    internal sealed record AlpacaResult(byte[] Json, IReadOnlyDictionary<string, string> Headers);
}
