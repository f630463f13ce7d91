/*
 * Adapts one CTraderClient to the relay's upstream, history, market-data continuity and
 * transport-health interfaces. Nearly every member passes its arguments unchanged to the wrapped
 * client and returns that client's task or sequence as is. The constructor attaches private
 * handlers to six client events, and each handler re-raises its event with this adapter as the
 * sender. Dispose detaches those handlers and then disposes the client, so the adapter owns the
 * client's lifetime. Simulation reset is the one operation it refuses.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using System.Globalization;

namespace WELVORO.BrokerManager.Services;

public sealed class CTraderRelayUpstreamClient :
	IRelayUpstreamClient,
	IDisposable,
	IRelayCashFlowHistorySource,
	IRelayDealHistoryPageSource,
	ILiveBrokerMarketDataContinuitySource,
	IRelayUpstreamTransportHealthSource,
	ILiveBrokerTransportHealthSource
{
	/// <summary>
	/// The single client every call goes to. It is set once in the constructor and disposed with
	/// this adapter, so passing a client that other code still uses ends its use there too.
	/// </summary>
	private readonly CTraderClient activeClient;

	/// <summary>
	/// Raised from OnSpotEventReceived, synchronously inside the client's own raise, with the same
	/// event argument object and this adapter as the sender.
	/// </summary>
	public event EventHandler<ProtoOASpotEvent>? SpotEventReceived;
	public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;
	public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;
	/// <summary>
	/// Re-raised from the client's market-data fault event, so subscribers only need to know this
	/// adapter.
	/// </summary>
	public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted;
	public event EventHandler<LiveBrokerTransportLost>? TransportLost;
	/// <summary>
	/// Passed through from the client when it reports a spot subscription restored, with this
	/// adapter as the sender.
	/// </summary>
	public event EventHandler<LiveBrokerSpotSubscriptionRestored>? SpotSubscriptionRestored;

	public bool IsConnected => this.activeClient.IsConnected;

	public long AccountId => this.activeClient.AccountId;

	/// <summary>
	/// Formatted with the invariant culture so the identifier text does not depend on the current
	/// thread's culture settings.
	/// </summary>
	public string AccountIdentifier => this.activeClient.AccountId.ToString(CultureInfo.InvariantCulture);

	public LiveBrokerTransportHealth GetTransportHealth()
	{
		return this.activeClient.GetTransportHealth();
	}

	public Task<LiveBrokerSpotSubscriptionState> ConfirmSpotSubscriptionAsync(
		long symbolId,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.ConfirmSpotSubscriptionAsync(symbolId, cancellationToken);
	}

	public Task ReconnectIfDisconnectedAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.ReconnectIfDisconnectedAsync(cancellationToken);
	}

	/// <summary>
	/// Chooses by transport generation. A generation of zero or less counts as never connected and
	/// calls the client's ConnectAsync. Any positive value, e.g. 3, uses
	/// ReconnectIfDisconnectedAsync, so calls after the first connect take the conditional
	/// reconnect path instead of connecting again.
	/// </summary>
	public Task ConnectAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetTransportHealth().Generation <= 0
			? this.activeClient.ConnectAsync(cancellationToken)
			: this.activeClient.ReconnectIfDisconnectedAsync(cancellationToken);
	}

	/// <summary>
	/// Market data uses the same connection as trading, so this runs the same generation check as
	/// ConnectAsync.
	/// </summary>
	public Task ConnectMarketDataAsync(CancellationToken cancellationToken = default)
	{
		return this.ConnectAsync(cancellationToken);
	}

	/// <summary>
	/// Uses the client's forced reconnect rather than the conditional one, with no generation or
	/// connection check at this level.
	/// </summary>
	public Task ReconnectAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.ForceReconnectAsync(cancellationToken);
	}

	public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetSymbolIdAsync(symbolName, cancellationToken);
	}

	public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetSymbolNameAsync(symbolId, cancellationToken);
	}

	public Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetSymbolDetailsAsync(symbolId, cancellationToken);
	}

	public Task<LiveBrokerQuantityContract> GetQuantityContractAsync(
		long symbolId,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetQuantityContractAsync(symbolId, cancellationToken);
	}

	public Task<LiveBrokerPriceContract> GetPriceContractAsync(
		long symbolId,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetPriceContractAsync(symbolId, cancellationToken);
	}

	public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(
		long symbolId,
		IReadOnlyCollection<long> volumes,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetExpectedMarginAsync(symbolId, volumes, cancellationToken);
	}

	/// <summary>
	/// The default limit of 250 is applied here when the caller omits it, and then passed through.
	/// </summary>
	public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
		long fromTimestamp,
		long toTimestamp,
		int limit = 250,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetOrderHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);
	}

	public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
		long fromTimestamp,
		long toTimestamp,
		int limit = 250,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);
	}

	public Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
		long fromTimestamp,
		long toTimestamp,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetCashFlowHistoryAsync(fromTimestamp, toTimestamp, cancellationToken);
	}

	/// <summary>
	/// The paged variant takes a required page size and returns the client's page object as is.
	/// </summary>
	public Task<CTraderDealHistoryPage> GetDealHistoryPageAsync(
		long fromTimestamp,
		long toTimestamp,
		int pageSize,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetDealHistoryPageAsync(fromTimestamp, toTimestamp, pageSize, cancellationToken);
	}

	/// <summary>
	/// Timestamps are requested by default, and the symbol sequence is handed over without being
	/// enumerated or checked for duplicates here.
	/// </summary>
	public Task SubscribeSpotsAsync(
		IEnumerable<long> symbolIds,
		bool includeTimestamp = true,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken);
	}

	public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
	{
		return this.activeClient.UnsubscribeSpotsAsync(symbolIds, cancellationToken);
	}

	public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.ReconcileAsync(cancellationToken);
	}

	public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetTraderAsync(cancellationToken);
	}

	public Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetAccountCurrencyAsync(cancellationToken);
	}

	/// <summary>
	/// Every optional argument, including nulls, reaches the client unchanged, so the defaults for
	/// label, comment, protection and extended hours are decided there.
	/// </summary>
	public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
		long symbolId,
		ProtoOATradeSide side,
		long volume,
		string? label = null,
		string? comment = null,
		BrokerEntryProtection? entryProtection = null,
		bool? enableExtendedHours = null,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.PlaceMarketOrderAsync(
			symbolId,
			side,
			volume,
			label,
			comment,
			entryProtection,
			enableExtendedHours,
			cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
		long symbolId,
		ProtoOAOrderType orderType,
		ProtoOATradeSide side,
		long volume,
		double? limitPrice = null,
		double? stopPrice = null,
		string? label = null,
		string? comment = null,
		BrokerEntryProtection? entryProtection = null,
		bool? enableExtendedHours = null,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.PlacePendingOrderAsync(
			symbolId,
			orderType,
			side,
			volume,
			limitPrice,
			stopPrice,
			label,
			comment,
			entryProtection,
			enableExtendedHours,
			cancellationToken);
	}

	/// <summary>
	/// A null volume is forwarded as null, and the client decides what an absent volume means.
	/// </summary>
	public Task<ProtoOAExecutionEvent> ClosePositionAsync(
		long positionId,
		long? volume = null,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.ClosePositionAsync(positionId, volume, cancellationToken);
	}

	/// <summary>
	/// The clear flags are separate from the values, so a null stop loss or take profit alone is
	/// passed on as null, distinct from a true clear flag.
	/// </summary>
	public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
		long positionId,
		double? stopLoss = null,
		double? takeProfit = null,
		bool clearStopLoss = false,
		bool clearTakeProfit = false,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.AmendPositionProtectionAsync(
			positionId,
			stopLoss,
			takeProfit,
			clearStopLoss,
			clearTakeProfit,
			cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
		long orderId,
		double? limitPrice = null,
		double? stopPrice = null,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.AmendPendingOrderAsync(orderId, limitPrice, stopPrice, cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
	{
		return this.activeClient.CancelOrderAsync(orderId, cancellationToken);
	}

	/// <summary>
	/// Throws synchronously instead of returning a faulted task, so the exception reaches the
	/// caller at the call itself, before any await.
	/// </summary>
	public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
	{
		throw new InvalidOperationException(nameof(this.ResetSimulationStateAsync) + " is custom logic inacessible to live trading proxy brokers.");
	}

	/// <summary>
	/// Returns the client's async sequence without wrapping it, and cancellation flows only through
	/// the token argument.
	/// </summary>
	public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
		long symbolId,
		ProtoOATrendbarPeriod period,
		long fromTimestamp,
		long toTimestamp,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetTrendbarsAsync(
			symbolId,
			period,
			fromTimestamp,
			toTimestamp,
			cancellationToken);
	}

	public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
		long symbolId,
		ProtoOAQuoteType quoteType,
		long fromTimestamp,
		long toTimestamp,
		CancellationToken cancellationToken = default)
	{
		return this.activeClient.GetTickDataAsync(symbolId, quoteType, fromTimestamp, toTimestamp, cancellationToken);
	}

	/// <summary>
	/// The client argument is not null-checked, so a null client throws NullReferenceException at
	/// the first event subscription. Subscribing here means events start flowing through the
	/// adapter as soon as construction completes.
	/// </summary>
	public CTraderRelayUpstreamClient(CTraderClient client)
	{
		this.activeClient = client;
		this.activeClient.SpotEventReceived += this.OnSpotEventReceived;
		this.activeClient.ExecutionEventReceived += this.OnExecutionEventReceived;
		this.activeClient.OrderErrorEventReceived += this.OnOrderErrorEventReceived;
		this.activeClient.MarketDataStreamFaulted += this.OnMarketDataStreamFaulted;
		this.activeClient.TransportLost += this.OnTransportLost;
		this.activeClient.SpotSubscriptionRestored += this.OnSpotSubscriptionRestored;
	}

	/// <summary>
	/// Reports the fixed cTrader capability set from a static member, the same for every account.
	/// </summary>
	public EntryProtectionCapabilities EntryProtectionCapabilities =>
		EntryProtectionCapabilities.CTrader;

	/// <summary>
	/// Replaces the client as sender with this adapter, so listeners that compare the sender see
	/// the object they subscribed to.
	/// </summary>
	private void OnSpotEventReceived(object? sender, ProtoOASpotEvent e)
	{
		this.SpotEventReceived?.Invoke(this, e);
	}

	private void OnExecutionEventReceived(object? sender, ProtoOAExecutionEvent e)
	{
		this.ExecutionEventReceived?.Invoke(this, e);
	}

	private void OnOrderErrorEventReceived(object? sender, ProtoOAOrderErrorEvent e)
	{
		this.OrderErrorEventReceived?.Invoke(this, e);
	}

	private void OnMarketDataStreamFaulted(object? sender, LiveBrokerMarketDataFault e)
	{
		this.MarketDataStreamFaulted?.Invoke(this, e);
	}

	private void OnTransportLost(object? sender, LiveBrokerTransportLost e)
	{
		this.TransportLost?.Invoke(this, e);
	}

	private void OnSpotSubscriptionRestored(object? sender, LiveBrokerSpotSubscriptionRestored e)
	{
		this.SpotSubscriptionRestored?.Invoke(this, e);
	}

	/// <summary>
	/// Handlers are detached before the client is disposed, so events the client raises while
	/// shutting down are not relayed to this adapter's listeners.
	/// </summary>
	public void Dispose()
	{
		this.activeClient.SpotEventReceived -= this.OnSpotEventReceived;
		this.activeClient.ExecutionEventReceived -= this.OnExecutionEventReceived;
		this.activeClient.OrderErrorEventReceived -= this.OnOrderErrorEventReceived;
		this.activeClient.MarketDataStreamFaulted -= this.OnMarketDataStreamFaulted;
		this.activeClient.TransportLost -= this.OnTransportLost;
		this.activeClient.SpotSubscriptionRestored -= this.OnSpotSubscriptionRestored;
		this.activeClient.Dispose();
	}
}
