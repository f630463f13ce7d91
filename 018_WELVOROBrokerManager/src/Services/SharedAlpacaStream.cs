/*
 * Reference-counts spot and minute-bar subscriptions on one shared AlpacaClient so that several
 * users can share a single stream. The client is asked to subscribe an id only when its count
 * leaves zero, and to unsubscribe only when its count is about to drop from one. Every count
 * change, together with its client call, runs under a one-slot semaphore, so concurrent callers
 * see consistent counts. RemoveSubscriptions is the synchronous teardown path: it logs errors
 * rather than throwing, then invokes the release callback. Lease counting through AddLease and
 * RemoveLease is separate and is not guarded by the semaphore.
 */
using WELVORO.Alpaca;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.BrokerManager.Services;

internal sealed class SharedAlpacaStream(
    AlpacaClient client,
    string marketDataBaseUrl,
    Action releaseLease,
    ILogger? logger = null) : IDisposable
{
    /// <summary>
    /// Serialises every subscription-count update with its matching client call; it has one slot,
    /// so callers queue.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a symbol id to how many callers currently hold it; an id whose count reaches zero is
    /// removed, so a missing id means no subscription.
    /// </summary>
    private readonly Dictionary<long, int> _spotRefs = [];
    private readonly Dictionary<long, int> _minuteBarRefs = [];
    private readonly Action _releaseLease = releaseLease;
    private readonly ILogger _logger = logger ?? NullLogger.Instance;
    private readonly AlpacaClient _client = client;
    private readonly string _marketDataBaseUrl = marketDataBaseUrl;
    private int _leaseCount;
    /// <summary>
    /// Set to 1 by Dispose through Interlocked, so the client is disposed only once even under
    /// concurrent calls.
    /// </summary>
    private int _disposed;

    public AlpacaClient Client => _client;
    public string MarketDataBaseUrl => _marketDataBaseUrl;

    /// <summary>
    /// checked makes an overflow throw instead of wrapping to a negative count.
    /// </summary>
    public void AddLease() => _leaseCount = checked(_leaseCount + 1);
    public int RemoveLease() => --_leaseCount;
    public int GetReferenceCount() => _leaseCount;

    public async Task SubscribeSpotsAsync(IReadOnlyCollection<long> symbolIds, bool option, CancellationToken cancellationToken)
    {
        // WaitAsync sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ids are tested before any count changes. For example, with counts {5:1} and a
            // request for {5,7}, only 7 is sent to the client, and the counts then become {5:2,
            // 7:1}. If the client call throws, no count is incremented.
            var newIds = symbolIds.Where(IsNewSpot).ToArray();
            if (newIds.Length > 0)
                await Client.SubscribeSpotsAsync(newIds, option, cancellationToken).ConfigureAwait(false);
            foreach (var id in symbolIds)
                _spotRefs[id] = _spotRefs.GetValueOrDefault(id) + 1;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnsubscribeSpotsAsync(IReadOnlyCollection<long> symbolIds, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only ids with a count of exactly one reach the client; with {5:2}, a request for 5
            // just lowers the count to 1.
            var lastIds = symbolIds.Where(IsLastSpotReference).ToArray();
            if (lastIds.Length > 0)
                await Client.UnsubscribeSpotsAsync(lastIds, cancellationToken).ConfigureAwait(false);
            DecrementReferences(_spotRefs, symbolIds);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SubscribeMinuteBarsAsync(IReadOnlyCollection<long> symbolIds, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var newIds = symbolIds.Where(IsNewMinuteBar).ToArray();
            if (newIds.Length > 0)
                await Client.SubscribeMinuteBarsAsync(newIds, cancellationToken).ConfigureAwait(false);
            foreach (var id in symbolIds)
                _minuteBarRefs[id] = _minuteBarRefs.GetValueOrDefault(id) + 1;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnsubscribeMinuteBarsAsync(IReadOnlyCollection<long> symbolIds, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var lastIds = symbolIds.Where(IsLastMinuteBarReference).ToArray();
            if (lastIds.Length > 0)
                await Client.UnsubscribeMinuteBarsAsync(lastIds, cancellationToken).ConfigureAwait(false);
            DecrementReferences(_minuteBarRefs, symbolIds);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void RemoveSubscriptions(IReadOnlyCollection<long> spotIds, IReadOnlyCollection<long> minuteBarIds)
    {
        var failedMinuteBars = Array.Empty<long>();
        long[] failedSpots = Array.Empty<long>();
        Exception? error = null;
        // Blocks synchronously, unlike the async methods, and the client calls below also wait on
        // their tasks with no cancellation.
        _gate.Wait();
        try
        {
            var lastSpots = spotIds.Where(IsLastSpotReference).ToArray();
            try
            {
                if (lastSpots.Length > 0)
                    Client.UnsubscribeSpotsAsync(lastSpots, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                error = ex;
                failedSpots = lastSpots;
            }
            finally
            {
                // Runs in finally, so counts drop even when the unsubscribe call fails; the failed
                // ids are kept for the follow-up step below.
                DecrementReferences(_spotRefs, spotIds);
            }

            var lastMinuteBars = minuteBarIds.Where(IsLastMinuteBarReference).ToArray();
            try
            {
                if (lastMinuteBars.Length > 0)
                    Client.UnsubscribeMinuteBarsAsync(lastMinuteBars, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A second failure is combined with the first, so the log carries both.
                error = error == null ? ex : new AggregateException(error, ex);
                failedMinuteBars = lastMinuteBars;
            }
            finally
            {
                DecrementReferences(_minuteBarRefs, minuteBarIds);
            }

            // When either unsubscribe failed, the client's symbol-level methods run for the failed
            // ids and market data is reconnected; any error here is folded into the same logged
            // exception.
            if (failedSpots.Length > 0 || failedMinuteBars.Length > 0)
            {
                try
                {
                    if (failedSpots.Length > 0)
                        Client.SubscribeSymbolsAsync(failedSpots).GetAwaiter().GetResult();
                    if (failedMinuteBars.Length > 0)
                        Client.UnsubscribeSymbolsAsync(failedMinuteBars).GetAwaiter().GetResult();
                    Client.ConnectMarketDataAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    error = error == null ? ex : new AggregateException(error, ex);
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        if (error != null)
            _logger.LogWarning(error, "Failed to remove Alpaca canonical stream subscriptions.");

        // Runs after the gate is released, and even when errors were logged, since this method
        // does not rethrow.
        _releaseLease();
    }

    private static void DecrementReferences(Dictionary<long, int> references, IEnumerable<long> ids)
    {
        foreach (var id in ids)
        {
            // An id with no entry gives -1 and is simply dropped, so unknown ids are harmless.
            var remaining = references.GetValueOrDefault(id) - 1;
            if (remaining <= 0)
                references.Remove(id);
            else
                references[id] = remaining;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Client.Dispose();
    }

    private bool IsNewSpot(long id) => !_spotRefs.ContainsKey(id);
    /// <summary>
    /// A missing id reads as zero, so it is never treated as a last reference.
    /// </summary>
    private bool IsLastSpotReference(long id) => _spotRefs.GetValueOrDefault(id) == 1;
    private bool IsNewMinuteBar(long id) => !_minuteBarRefs.ContainsKey(id);
    private bool IsLastMinuteBarReference(long id) => _minuteBarRefs.GetValueOrDefault(id) == 1;
}
