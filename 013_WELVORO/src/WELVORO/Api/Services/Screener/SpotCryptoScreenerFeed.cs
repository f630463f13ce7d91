/*
 * Shares one lazily created venue client among all screener subscriptions and forwards its market
 * data to them. Subscribe files a Subscription under a normalized ticker key, and EnsureClient
 * creates the client once and attaches handlers for spot events and, when supported, minute bars
 * and trade prints. Each handler looks up the subscriptions for the event's symbol id and passes
 * every callback to Dispatch. The subscription map, cached quotes and the disposed flag are all
 * guarded by _gate. Dispose clears subscriptions, cancels _cts, detaches the handlers and disposes
 * the client.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Crypto Screener Live Feed. One dedicated broker client whose spot events, minute bars and
/// trade prints are fanned out to the screener subscriptions of each ticker.
/// </summary>
public partial class SpotCryptoScreenerFeed : IDisposable
{
    private readonly ILiveBrokerClientFactory _factory;
    private readonly LiveVenueConnectionOptions _options;
    private readonly ILogger _logger;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<Symbol, Timeframe, DateTime, DateTime, CancellationToken, Task<IReadOnlyList<Bar>>> _fetcher;
    private ILiveBrokerClient? _client;
    private bool _disposed;

    public IDisposable Subscribe(Symbol symbol, Action<Bar> onBar, Action<Tick> onTick, Timeframe? timeframe = null)
    {
        var key = NormalizeTicker(symbol.Ticker);
        // A null or tick timeframe becomes Minute, so a tick request is served as a minute
        // subscription.
        var target = timeframe ?? Timeframe.Minute;
        if (target.IsTick) target = Timeframe.Minute;
        var entry = new Subscription(symbol, onBar, onTick, target);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The first subscriber for a key creates its list; repeated subscriptions are each
            // added as separate entries.
            if (!_byTicker.TryGetValue(key, out var list)) _byTicker[key] = list = new List<Subscription>();
            list.Add(entry);
        }
        EnsureStarted();
        // The handle captures this exact entry and key, so disposing it removes only this
        // subscription.
        return new SubscriptionHandle(() => Unsubscribe(key, entry));
    }

    /// <summary>
    /// Creates the shared venue client on first use.
    /// </summary>
    private ILiveBrokerClient EnsureClient()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checked inside the lock so concurrent first callers create and wire only one client.
            if (_client is null)
            {
                var client1 = _factory.Create(_options);
                client1.SpotEventReceived += OnSpotEvent;
                // Minute bars and trade prints are optional capabilities; a client without them
                // only raises spot events.
                if (client1 is ILiveBrokerMinuteBarStream late1) late1.MinuteBarReceived += OnMinuteBar;
                if (LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(client1, out var trades)) trades.TradePrintsReceived += OnTradePrints;
                _client = client1;
            }
            return _client;
        }
    }

    private void OnSpotEvent(object? sender, ProtoOASpotEvent evt)
    {
        var subscriptions = SubscriptionsFor(evt.SymbolId);
        // Events without a timestamp, or with no subscribers, are dropped before the quote cache
        // is touched.
        if (!evt.HasTimestamp) return;
        if (subscriptions.Length == 0) return;
        decimal? bid, ask;
        lock (_gate)
        {
            var last = _lastQuotes.GetValueOrDefault(evt.SymbolId);
            // Raw integer prices are divided by the symbol's scale, falling back to 1000000000m; a
            // raw bid of 1234500000000 with that divisor gives 1234.5.
            var scale = _priceScales.GetValueOrDefault(evt.SymbolId, 1000000000m);
            // A side missing from the event reuses the cached value, so one-sided updates carry
            // the other side forward; the cache is written even if the pair is rejected below.
            bid = evt.HasBid ? (decimal)evt.Bid / scale : last.Item1;
            ask = evt.HasAsk ? (decimal)evt.Ask / scale : last.Item2;
            _lastQuotes[evt.SymbolId] = (bid, ask);
        }
        // Both sides must be positive and not crossed; bid 10 with ask 9 sends nothing.
        if (!bid.HasValue || !(bid.Value > 0m)) return;
        if (!ask.HasValue || !(ask.Value > 0m)) return;
        if (ask.Value < bid.Value) return;
        var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(evt.Timestamp).UtcDateTime;
        foreach (var subscription in subscriptions)
        {
            Dispatch(() => subscription.OnTick?.Invoke(Tick.Quote(subscription.Symbol, timestamp, bid.Value, ask.Value, 0, 0)));
        }
    }

    private void OnMinuteBar(object? sender, LiveBrokerMinuteBar bar)
    {
        foreach (var subscription in SubscriptionsFor(bar.SymbolId))
        {
            // Second-timeframe subscriptions and those without a bar callback get no minute bars.
            if (subscription.Target.IsSecond) continue;
            if (subscription.OnBar is null) continue;
            // A Bar is built per subscription so it carries that subscriber's Symbol.
            var built = new Bar(
                subscription.Symbol,
                DateTimeOffset.FromUnixTimeMilliseconds(bar.TimestampUnixMilliseconds).UtcDateTime,
                bar.Open,
                bar.High,
                bar.Low,
                bar.Close,
                bar.Volume,
                Timeframe.Minute,
                0L,
                null,
                null,
                bar.VolumeScale);
            Dispatch(() => subscription.OnBar(built));
        }
    }

    private void OnTradePrints(object? sender, TradePrintBatch batch)
    {
        foreach (var subscription in SubscriptionsFor(batch.SymbolId))
        {
            foreach (var print in batch.Prints)
            {
                // Each trade print is sent as a quote tick with bid and ask both set to the print
                // price.
                Dispatch(() => subscription.OnTick?.Invoke(Tick.Quote(
                    subscription.Symbol,
                    DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds).UtcDateTime,
                    print.Price,
                    print.Price, 0, 0)));
            }
        }
    }

    public void Dispose()
    {
        ILiveBrokerClient? client;
        lock (_gate)
        {
            // A repeat Dispose returns here, so cleanup runs only once.
            if (_disposed) return;
            _disposed = true;
            _byTicker.Clear();
            client = _client;
        }
        // Cancellation and unhooking happen outside the lock; the handlers are detached before the
        // client is disposed.
        _cts.Cancel();
        if (client is not null)
        {
            client.SpotEventReceived -= OnSpotEvent;
            if (client is ILiveBrokerMinuteBarStream barStream) barStream.MinuteBarReceived -= OnMinuteBar;
            if (LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(client, out var trades)) trades.TradePrintsReceived -= OnTradePrints;
            client.Dispose();
        }
    }
}
