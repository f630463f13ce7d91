/*
 * Paces callers so that at most a given number are let through in any sliding one-minute window,
 * and records each one that passes in the shared usage tracker. Each check runs under a one-slot
 * semaphore. Below the limit, the current time is queued and the call returns; otherwise the lock
 * is released, the caller sleeps until enough entries age out, then retries. A call that waited at
 * least once is recorded as throttled.
 */
using WELVORO.Massive;

namespace Archive;

internal sealed class RequestThrottle : IDisposable
{
    private readonly MassiveRestUsage.UsageTracker _usage;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Queue<DateTime> _releases = new();
    private bool _disposed;

    public RequestThrottle(MassiveRestUsage.UsageTracker usage)
    {
        _usage = usage;
    }

    public async Task ThrottleAsync(int requestsPerMinute, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(requestsPerMinute);

        var throttled = false;
        while (true)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            TimeSpan delay;
            try
            {
                var now = DateTime.UtcNow;
                PruneOldReleases(now);
                if (_releases.Count < requestsPerMinute)
                {
                    _usage.RecordRequest(throttled);
                    _releases.Enqueue(now);
                    return;
                }

                // Picks the entry whose expiry brings the count below the limit; with 5 entries
                // and a limit of 3 that is index 2.
                var replenishFrom = _releases.ElementAt(_releases.Count - requestsPerMinute);
                delay = replenishFrom.AddMinutes(1) - now;
            }
            finally
            {
                _gate.Release();
            }

            throttled = true;
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private void PruneOldReleases(DateTime now)
    {
        // Entries exactly one minute old are dropped, so the delay computed above frees a slot.
        while (_releases.Count > 0 && now - _releases.Peek() >= TimeSpan.FromMinutes(1))
            _releases.Dequeue();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _gate.Dispose();
    }
}
