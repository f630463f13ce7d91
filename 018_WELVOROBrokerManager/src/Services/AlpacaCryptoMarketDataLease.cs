/*
 * Holds one consumer's view of a shared AlpacaClient. Its subscribe and unsubscribe calls go
 * through to the client and are recorded in two symbol sets, and those sets decide which client
 * events are re-raised. A single lock guards both sets. The lock is held only while reading or
 * changing them, never across client calls or event invocations.
 */
using WELVORO.Alpaca;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// One relay client's crypto depth and trade-print subscriptions on an Alpaca client that other
/// relay clients may share. It forwards the client's events for its own symbols only, and when
/// disposed it detaches and unsubscribes what it subscribed; the shared client stays open.
/// </summary>
internal sealed class AlpacaCryptoMarketDataLease : IDisposable
{
    private readonly AlpacaClient client;
    private readonly ILogger? logger;
    private readonly object sync = new();
    private readonly HashSet<long> depthSymbols = [];
    private readonly HashSet<long> tradePrintSymbols = [];
    /// <summary>
    /// 0 until Dispose runs, then 1. Interlocked.Exchange on it makes any second Dispose return at
    /// once.
    /// </summary>
    private int disposed;

    public AlpacaCryptoMarketDataLease(AlpacaClient client, ILogger? logger)
    {
        this.client = client;
        this.logger = logger;
        // The handlers are attached in the constructor, so client events arrive from the start but
        // are filtered out until a symbol is recorded.
        client.DepthUpdated += OnDepthUpdated;
        client.TradePrintsReceived += OnTradePrintsReceived;
    }

    public event EventHandler<DepthSnapshot>? DepthUpdated;
    public event EventHandler<TradePrintBatch>? TradePrintsReceived;

    public bool HasSubscriptions
    {
        get
        {
            lock (sync)
                return depthSymbols.Count > 0 || tradePrintSymbols.Count > 0;
        }
    }

    public async Task SubscribeDepthAsync(long symbolId, int maxLevels, CancellationToken cancellationToken)
    {
        // The symbol is recorded only after the client subscribe completes. If the subscribe
        // fails, the symbol is never recorded, so Dispose will not unsubscribe it.
        await client.SubscribeDepthAsync(symbolId, maxLevels, cancellationToken).ConfigureAwait(false);
        lock (sync)
            depthSymbols.Add(symbolId);
    }

    public Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken)
    {
        // The symbol is removed before the client call, so its events stop being forwarded even
        // while the unsubscribe is pending or if it fails.
        lock (sync)
            depthSymbols.Remove(symbolId);
        return client.UnsubscribeDepthAsync(symbolId, cancellationToken);
    }

    /// <summary>
    /// Reads straight from the shared client, without checking whether this lease subscribed the
    /// symbol.
    /// </summary>
    public DepthSnapshot? GetDepthSnapshot(long symbolId) => client.GetDepthSnapshot(symbolId);

    public async Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken)
    {
        await client.SubscribeTradePrintsAsync(symbolId, cancellationToken).ConfigureAwait(false);
        lock (sync)
            tradePrintSymbols.Add(symbolId);
    }

    public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken)
    {
        lock (sync)
            tradePrintSymbols.Remove(symbolId);
        return client.UnsubscribeTradePrintsAsync(symbolId, cancellationToken);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        client.DepthUpdated -= OnDepthUpdated;
        client.TradePrintsReceived -= OnTradePrintsReceived;
        long[] depth, prints;
        // The symbol sets are copied and cleared under the lock. The unsubscribes then run outside
        // the lock, each waited for synchronously.
        lock (sync)
        {
            depth = [.. depthSymbols];
            prints = [.. tradePrintSymbols];
            depthSymbols.Clear();
            tradePrintSymbols.Clear();
        }
        // A failing unsubscribe stops the remaining ones. The error is logged as a warning rather
        // than thrown, so Dispose does not throw for client errors.
        try
        {
            foreach (var symbolId in depth)
                client.UnsubscribeDepthAsync(symbolId, CancellationToken.None).GetAwaiter().GetResult();
            foreach (var symbolId in prints)
                client.UnsubscribeTradePrintsAsync(symbolId, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            logger?.LogWarning(error, "Failed to remove Alpaca crypto depth and trade-print subscriptions.");
        }
    }

    private void OnDepthUpdated(object? sender, DepthSnapshot snapshot)
    {
        bool subscribed;
        // The lock covers only the membership check. The event is invoked outside it, so
        // subscriber code never runs while the lock is held.
        lock (sync)
            subscribed = depthSymbols.Contains(snapshot.SymbolId);
        if (subscribed)
            DepthUpdated?.Invoke(this, snapshot);
    }

    private void OnTradePrintsReceived(object? sender, TradePrintBatch batch)
    {
        bool subscribed;
        lock (sync)
            subscribed = tradePrintSymbols.Contains(batch.SymbolId);
        if (subscribed)
            TradePrintsReceived?.Invoke(this, batch);
    }
}
