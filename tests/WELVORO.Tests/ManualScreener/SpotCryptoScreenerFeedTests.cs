/*
 * Drives the spot crypto screener feed through a fake venue client to check how a subscription and
 * spot events become ticks. The feed turns "btc/usdt" into a lookup of BTCUSDT, receives id 7 and
 * subscribes to it. Spot events raised by hand then show how a one-sided spot is completed and a
 * crossed quote is dropped.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class SpotCryptoScreenerFeedTests
{
    [Fact]
    public async Task AOneSidedSpotIsCompletedFromTheLastQuoteAndACrossedQuoteIsDropped()
    {
        var client = new SpotClient();
        // The factory always hands back the same fake client, so the test can watch the
        // subscription and raise spots on it.
        using var feed = new SpotCryptoScreenerFeed(new SpotClientFactory(client), new LiveVenueConnectionOptions { ProviderId = "binance" }, NullLogger.Instance);
        var ticks = new List<Tick>();
        using var subscription = feed.Subscribe(new Symbol("btc/usdt", AssetClass.Crypto, Market.Binance), _ => { }, ticks.Add);
        // Subscribing goes on in the background, so the test polls up to 200 times, 10 ms apart
        // (about two seconds), until an id shows up.
        for (var wait = 0; client.Subscribed.Count == 0 && wait < 200; wait++) await Task.Delay(10);
        // Id 7 can only come from a lookup of "BTCUSDT", which shows how the feed rewrote the
        // symbol name.
        Assert.Equal([7L], client.Subscribed);

        // Prices arrive scaled by 1e9; the first spot has no ask yet, so no tick is sent.
        client.Raise(new ProtoOASpotEvent { SymbolId = 7, Bid = 65_000_000_000_000, Timestamp = 1_000 });
        // This ask of 65,010 is joined with the earlier bid of 65,000 to make the one tick.
        client.Raise(new ProtoOASpotEvent { SymbolId = 7, Ask = 65_010_000_000_000, Timestamp = 2_000 });
        // The new bid of 65,020 is above the last ask of 65,010, so this crossed quote sends no
        // tick.
        client.Raise(new ProtoOASpotEvent { SymbolId = 7, Bid = 65_020_000_000_000, Timestamp = 3_000 });

        var tick = Assert.Single(ticks);
        Assert.Equal((65_000m, 65_010m), (tick.BidPrice, tick.AskPrice));
        // The spot timestamp of 2000 is read as milliseconds, giving two seconds after the Unix
        // epoch.
        Assert.Equal(DateTime.UnixEpoch.AddSeconds(2), tick.Timestamp);
    }

    /// <summary>
    /// Hands out the given client whatever connection options are passed.
    /// </summary>
    private sealed class SpotClientFactory(ILiveBrokerClient client) : ILiveBrokerClientFactory
    {
        public ILiveBrokerClient Create(LiveVenueConnectionOptions options) => client;
    }

    /// <summary>A venue client that knows one symbol, BTCUSDT as id 7, and raises the spots a test hands it.</summary>
    private sealed class SpotClient : ILiveBrokerClient
    {
        /// <summary>
        /// Keeps every symbol id the feed subscribes to, in order.
        /// </summary>
        public List<long> Subscribed { get; } = [];
        public bool IsConnected { get; private set; }
        public long AccountId => 0;
        public event EventHandler<ProtoOASpotEvent>? SpotEventReceived;
        /// <summary>
        /// The execution and order-error events have empty accessors, so handlers attached to them
        /// are never called.
        /// </summary>
        public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived { add { } remove { } }
        public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived { add { } remove { } }
        public void Raise(ProtoOASpotEvent spot) => SpotEventReceived?.Invoke(this, spot);
        public Task ConnectAsync(CancellationToken cancellationToken = default) { IsConnected = true; return Task.CompletedTask; }
        public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default) => Task.FromResult(symbolName == "BTCUSDT" ? 7L : (long?)null);
        public Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default) { Subscribed.AddRange(symbolIds); return Task.CompletedTask; }
        /// <summary>
        /// Calls the feed must not make throw NotSupportedException, so any such call fails the
        /// test.
        /// </summary>
        public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
