/*
 * Adapts the shared Alpaca relay client to crypto trading. Order placement, execution inventory
 * adjustments and time-in-force calls go straight to the base class's TradingClient. Depth and
 * trade-print events and their subscriptions are forwarded to an AlpacaCryptoMarketDataLease that
 * each constructor builds over the market-data client, so every instance gets its own lease even
 * when the stream underneath is shared. The two protected overrides at the end expose that lease's
 * subscription state and its disposal to the base class.
 */
using WELVORO.Alpaca;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed class AlpacaCryptoRelayUpstreamClient : AlpacaRelayUpstreamClient,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceOrders,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    private readonly AlpacaCryptoMarketDataLease marketDataLease;
    /// <summary>
    /// Reported through SupportedTimeInForce; PlaceOrderWithTimeInForceAsync passes its timeInForce
    /// argument on without checking it against this list.
    /// </summary>
    private readonly IReadOnlyList<string> supportedTimeInForce = ["gtc", "ioc"];

    public AlpacaCryptoRelayUpstreamClient(AlpacaClient client)
        : base(client)
    {
        // No logger is available on this path, so the lease gets null; the internal constructor
        // passes one.
        marketDataLease = new AlpacaCryptoMarketDataLease(client, null);
    }

    internal AlpacaCryptoRelayUpstreamClient(
        ClientLease tradingLease,
        SharedAlpacaStream marketDataLease,
        ILogger<AlpacaRelayUpstreamClient> logger)
        : base(tradingLease, marketDataLease, defaultEnableExtendedHours: false, logger)
    {
        // The parameter shadows the field, hence this. The lease is built over the shared stream's
        // client rather than the trading lease, so depth and trade prints use the market-data
        // connection.
        this.marketDataLease = new AlpacaCryptoMarketDataLease(marketDataLease.Client, logger);
    }

    public IReadOnlyList<string> SupportedTimeInForce => supportedTimeInForce;

    public bool TryGetExecutionInventoryAdjustment(
        long dealId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LiveBrokerExecutionInventoryAdjustment? adjustment)
        => TradingClient.TryGetExecutionInventoryAdjustment(dealId, out adjustment);

    /// <summary>
    /// Adding or removing a handler acts directly on the lease's event, so handlers attached here
    /// are raised by the lease.
    /// </summary>
    public event EventHandler<DepthSnapshot>? DepthUpdated
    {
        add { marketDataLease.DepthUpdated += value; }
        remove { marketDataLease.DepthUpdated -= value; }
    }

    public event EventHandler<TradePrintBatch>? TradePrintsReceived
    {
        add { marketDataLease.TradePrintsReceived += value; }
        remove { marketDataLease.TradePrintsReceived -= value; }
    }

    public Task SubscribeDepthAsync(long symbolId, int maxLevels, CancellationToken cancellationToken = default)
        => marketDataLease.SubscribeDepthAsync(symbolId, maxLevels, cancellationToken);

    public Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken = default)
        => marketDataLease.UnsubscribeDepthAsync(symbolId, cancellationToken);

    public DepthSnapshot? GetDepthSnapshot(long symbolId)
        => marketDataLease.GetDepthSnapshot(symbolId);

    public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
        => marketDataLease.SubscribeTradePrintsAsync(symbolId, cancellationToken);

    public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
        => marketDataLease.UnsubscribeTradePrintsAsync(symbolId, cancellationToken);

    /// <summary>
    /// Every argument, including timeInForce, is passed unchanged to PlaceCryptoOrderAsync.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default)
        => TradingClient.PlaceCryptoOrderAsync(
            symbolId,
            orderType,
            side,
            volume,
            timeInForce,
            limitPrice,
            stopPrice,
            label,
            comment,
            cancellationToken);

    /// <summary>
    /// Disposes only this instance's lease; the shared stream given to the internal constructor is
    /// not disposed here.
    /// </summary>
    protected override void DisposeAdditionalSubscriptions()
        => marketDataLease.Dispose();

    protected override bool HasAdditionalMarketSubscriptions
        => marketDataLease.HasSubscriptions;
}
