/*
 * Keeps the screener's live spot subscriptions. Subscriptions are grouped by normalized ticker,
 * and a background sync resolves each new ticker to the venue's symbol id and subscribes all new
 * ids on one client. Incoming symbol ids are mapped back to tickers to find who gets a delivery.
 * _gate guards the dictionaries, while _syncGate lets only one sync run at a time, so overlapping
 * EnsureStarted calls wait instead of resolving a ticker twice. Delivery goes through Dispatch so
 * that one failing subscriber cannot stop the others.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// The subscription half: tickers are keyed without separators and in upper case, each ticker is
/// resolved to the venue's symbol id once, and its spots are subscribed on the shared client.
/// </summary>
public partial class SpotCryptoScreenerFeed
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by normalized ticker. A key exists only while it has at least one subscription.
    /// </summary>
    private readonly Dictionary<string, List<Subscription>> _byTicker = new(StringComparer.Ordinal);
    /// <summary>
    /// _symbolIds and _tickers are filled together under _gate and form a two-way map between
    /// ticker and symbol id.
    /// </summary>
    private readonly Dictionary<string, long> _symbolIds = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> _tickers = new();
    private readonly Dictionary<long, (decimal?, decimal?)> _lastQuotes = new();
    /// <summary>Price scales by symbol id; a symbol without one reads prices in units of 1e-9.</summary>
    private readonly Dictionary<long, decimal> _priceScales = new();
    /// <summary>
    /// Cancels syncs that are waiting for or running on the client.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// A single permit, so syncs run one after another.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public SpotCryptoScreenerFeed(
        ILiveBrokerClientFactory factory,
        LiveVenueConnectionOptions options,
        ILogger logger,
        Func<DateTime>? utcNow = null,
        Func<Symbol, Timeframe, DateTime, DateTime, CancellationToken, Task<IReadOnlyList<Bar>>>? historyProvider = null)
    {
        _factory = factory;
        _options = options;
        _logger = logger;
        // Without an injected clock the real UTC time is used, and without a history provider
        // every fetch returns no bars.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _fetcher = historyProvider ?? ((_, _, _, _, _) => Task.FromResult<IReadOnlyList<Bar>>(Array.Empty<Bar>()));
    }

    /// <summary>"btc/usdt", "BTC-USDT" and "BTCUSDT" name one ticker.</summary>
    private static string NormalizeTicker(string ticker) =>
        new string(ticker.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private void Unsubscribe(string key, Subscription entry)
    {
        lock (_gate)
        {
            if (!_byTicker.TryGetValue(key, out var list)) return;
            list.Remove(entry);
            // Dropping the empty list keeps _byTicker limited to tickers that still have
            // subscribers. The resolved symbol id stays in _symbolIds.
            if (list.Count == 0) _byTicker.Remove(key);
        }
    }

    private Subscription[] SubscriptionsFor(long symbolId)
    {
        lock (_gate)
        {
            // The list is copied to an array so callers can iterate outside the lock while others
            // subscribe or unsubscribe.
            return _tickers.TryGetValue(symbolId, out var ticker) && _byTicker.TryGetValue(ticker, out var list)
                ? list.ToArray()
                : [];
        }
    }

    /// <summary>Connects once, then resolves and subscribes every ticker not yet subscribed; failures are logged and retried by the next subscription.</summary>
    private void EnsureStarted() => _ = Task.Run(() => SyncSubscriptionsAsync(_cts.Token));

    private async Task SyncSubscriptionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled wait returns before the permit is held. That keeps the finally block
            // from releasing a permit that was never taken.
            await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            var client = EnsureClient();
            // The shared client is connected only on first use or after it has dropped.
            if (!client.IsConnected)
                await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            string[] pending;
            lock (_gate)
                pending = _byTicker.Keys.Where(ticker => !_symbolIds.ContainsKey(ticker)).ToArray();
            var added = new List<long>();
            foreach (var ticker in pending)
            {
                var symbolId = await client.GetSymbolIdAsync(ticker, cancellationToken).ConfigureAwait(false);
                // A ticker the venue does not know is logged and skipped. It keeps no symbol id,
                // so the next sync tries it again.
                if (symbolId is not long id)
                {
                    _logger.LogWarning("Screener feed {Provider} has no symbol {Ticker}", _options.ProviderId, ticker);
                    continue;
                }
                lock (_gate)
                {
                    _symbolIds[ticker] = id;
                    _tickers[id] = ticker;
                }
                added.Add(id);
            }
            // All newly resolved ids are subscribed in one call, and the call is skipped when
            // nothing new was resolved.
            if (added.Count > 0)
                await client.SubscribeSpotsAsync(added, includeTimestamp: true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException and not ObjectDisposedException)
        {
            // Other errors are logged here. Cancellation and disposal fall to the empty catch and
            // end the sync silently.
            _logger.LogWarning(error, "Screener feed {Provider} could not subscribe its tickers", _options.ProviderId);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The permit is released on every path after it was taken, including errors.
            _syncGate.Release();
        }
    }

    /// <summary>A subscriber that throws is logged and does not stop the others.</summary>
    private void Dispatch(Action deliver)
    {
        try
        {
            deliver();
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Screener feed {Provider} subscriber failed", _options.ProviderId);
        }
    }

    private sealed record Subscription(Symbol Symbol, Action<Bar>? OnBar, Action<Tick>? OnTick, Timeframe Target);

    private sealed class SubscriptionHandle(Action release) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked.Exchange lets exactly one Dispose call run release, even when several
            // calls race.
            if (Interlocked.Exchange(ref _released, 1) == 0) release();
        }
    }
}
