/*
 * Adapts an Interactive Brokers client to the relay's upstream-client contract and to a set of
 * optional broker capability interfaces, forwarding almost every call straight to the wrapped
 * client. Optional features are looked up on the wrapped client on each call through
 * LiveBrokerCapabilities.TryGet. When a feature is absent, the member throws
 * NotSupportedException, returns a neutral value (false, an empty collection, a completed task) or
 * does nothing, depending on the member. The constructor subscribes to the wrapped client's core
 * events and to whichever optional event sources it exposes, and private handlers re-raise each
 * event with the wrapper as sender. Dispose detaches those handlers before disposing the wrapped
 * client, which this wrapper therefore owns.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.InteractiveBrokers;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Every capability interface is declared statically, so a type check against the wrapper always
/// succeeds. SupportsCapability is the member that reports what the wrapped client can actually do.
/// </summary>
public class InteractiveBrokersRelayUpstreamClient :
	IRelayUpstreamClient,
	IDisposable,
	ILiveBrokerAccountValuesSource,
	ILiveBrokerEquityHistorySource,
	ILiveBrokerMarketDataRouteSource,
	ILiveBrokerSymbolSearchSource,
	ILiveBrokerExecutionFeeSource,
	ILiveBrokerMarketDataContinuitySource,
	ILiveBrokerProtectionOrderSource,
	ILiveBrokerNativeProtectionExecutionSource,
	ILiveBrokerPositionProtectionCapabilities,
	ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
	ILiveBrokerAccountPositions,
	ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
	ILiveBrokerOwnedExitOrderProbe,
	ILiveBrokerProtectionResizePolicy,
	ILiveBrokerCapabilityGate,
	ILiveBrokerTradePrintStream
{
	/// <summary>
	/// Set once in the constructor and never replaced. All forwarding, capability lookups and event
	/// subscriptions go through this one instance.
	/// </summary>
	private readonly IInteractiveBrokersClient innerClient;

	/// <summary>
	/// Gives derived types the same wrapped client without exposing the field.
	/// </summary>
	protected IInteractiveBrokersClient Client => innerClient;

	/// <summary>
	/// client must not be null, because the first event subscription dereferences it and a null
	/// argument fails there with NullReferenceException. The three core events are always hooked;
	/// the other three are hooked only when the wrapped client exposes the matching capability, so
	/// a client without trade prints never raises TradePrintsReceived through this wrapper.
	/// </summary>
	public InteractiveBrokersRelayUpstreamClient(IInteractiveBrokersClient client)
	{
		innerClient = client;
		innerClient.SpotEventReceived += OnSpotEventReceived;
		innerClient.ExecutionEventReceived += OnExecutionEventReceived;
		innerClient.OrderErrorEventReceived += OnOrderErrorEventReceived;
		if (LiveBrokerCapabilities.TryGet<ILiveBrokerMarketDataContinuitySource>(innerClient, out var continuitySource))
		{
			continuitySource.MarketDataStreamFaulted += OnMarketDataStreamFaulted;
		}
		if (LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(innerClient, out var accountPositions))
		{
			accountPositions.AccountPositionChanged += OnAccountPositionChanged;
		}
		if (LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(innerClient, out var tradePrintStream))
		{
			tradePrintStream.TradePrintsReceived += OnTradePrintsReceived;
		}
	}

	/// <summary>
	/// Each listed interface is answered by asking the wrapped client, except
	/// ILiveBrokerPositionProtectionCapabilities, which reports the SupportsAmendPositionProtection
	/// flag rather than whether the interface is present. For example, a client that implements
	/// that interface but returns false from the flag makes this return false. Any type not listed
	/// falls through to true, including ILiveBrokerAccountValuesSource,
	/// ILiveBrokerEquityHistorySource and the route and symbol search sources.
	/// </summary>
	public bool SupportsCapability(Type capabilityInterface)
	{
		if (capabilityInterface == typeof(ILiveBrokerTradePrintStream))
			return LiveBrokerCapabilities.Supports<ILiveBrokerTradePrintStream>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerPositionProtectionCapabilities))
			return SupportsAmendPositionProtection;
		if (capabilityInterface == typeof(ILiveBrokerNativeProtectionExecutionSource))
			return LiveBrokerCapabilities.Supports<ILiveBrokerNativeProtectionExecutionSource>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>))
			return LiveBrokerCapabilities.Supports<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerProtectionOrderSource))
			return LiveBrokerCapabilities.Supports<ILiveBrokerProtectionOrderSource>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerExecutionFeeSource))
			return LiveBrokerCapabilities.Supports<ILiveBrokerExecutionFeeSource>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerMarketDataContinuitySource))
			return LiveBrokerCapabilities.Supports<ILiveBrokerMarketDataContinuitySource>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerAccountPositions))
			return LiveBrokerCapabilities.Supports<ILiveBrokerAccountPositions>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>))
			return LiveBrokerCapabilities.Supports<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerOwnedExitOrderProbe))
			return LiveBrokerCapabilities.Supports<ILiveBrokerOwnedExitOrderProbe>(innerClient);
		if (capabilityInterface == typeof(ILiveBrokerProtectionResizePolicy))
			return LiveBrokerCapabilities.Supports<ILiveBrokerProtectionResizePolicy>(innerClient);
		return true;
	}

	/// <summary>
	/// Throws NotSupportedException synchronously when the wrapped client lacks owned position
	/// reduction, so the exception surfaces at the call rather than inside an awaited task.
	/// Otherwise every argument, including the optional label and comment, passes through
	/// unchanged.
	/// </summary>
	public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
		long symbolId,
		ProtoOATradeSide closingSide,
		long volume,
		IReadOnlyList<long> entryOrderIds,
		string label = null,
		string comment = null,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(innerClient, out var reduction))
		{
			throw new NotSupportedException(hd.jz.HD());
		}
		return reduction.ReduceOwnedPositionAsync(symbolId, closingSide, volume, entryOrderIds, label, comment, cancellationToken);
	}

	/// <summary>
	/// Same capability check and synchronous throw as the per-argument overload; the plan object is
	/// forwarded as given.
	/// </summary>
	public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
		LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(innerClient, out var reduction))
		{
			throw new NotSupportedException(hd.jz.HD());
		}
		return reduction.ReduceOwnedPositionAsync(plan, cancellationToken);
	}

	/// <summary>
	/// Unlike the reduction and amend members, a missing probe is not an error. The result is then
	/// an empty collection, which callers cannot tell apart from a probe that matched none of
	/// orderIds.
	/// </summary>
	public Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
		long symbolId,
		IReadOnlyList<long> orderIds,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedExitOrderProbe>(innerClient, out var probe))
		{
			return Task.FromResult<IReadOnlyCollection<long>>(Array.Empty<long>());
		}
		return probe.FindOwnExitOrdersAsync(symbolId, orderIds, cancellationToken);
	}

	/// <summary>
	/// Without the resize policy capability, the setting is dropped and a completed task is
	/// returned, so enabled has no effect on such clients.
	/// </summary>
	public Task SetResizeProtectionAfterOutsideTradeAsync(bool enabled, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionResizePolicy>(innerClient, out var resizePolicy))
		{
			return Task.CompletedTask;
		}
		return resizePolicy.SetResizeProtectionAfterOutsideTradeAsync(enabled, cancellationToken);
	}

	/// <summary>
	/// Throws NotSupportedException before any task exists when the capability is missing.
	/// Otherwise all nine arguments, including holderVolume and entries, are forwarded in the same
	/// order.
	/// </summary>
	public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(
		long positionId,
		IReadOnlyList<long> entryOrderIds,
		double? stopLoss = null,
		double? takeProfit = null,
		bool clearStopLoss = false,
		bool clearTakeProfit = false,
		CancellationToken cancellationToken = default(CancellationToken),
		long? holderVolume = null,
		IReadOnlyList<LiveBrokerOwnedEntry> entries = null)
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(innerClient, out var protectionAmend))
		{
			throw new NotSupportedException(hd.jz.Hd());
		}
		return protectionAmend.AmendOwnedPositionProtectionAsync(positionId, entryOrderIds, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken, holderVolume, entries);
	}

	/// <summary>
	/// Reports false rather than throwing when account positions are unsupported, so it can guard a
	/// call to ReadAccountPositionAsync, which does throw in that case.
	/// </summary>
	public bool PushesAccountPositions
	{
		get
		{
			if (LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(innerClient, out var accountPositions))
			{
				return accountPositions.PushesAccountPositions;
			}
			return false;
		}
	}

	/// <summary>
	/// Raised only through OnAccountPositionChanged, which the constructor attaches only when the
	/// wrapped client has ILiveBrokerAccountPositions.
	/// </summary>
	public event EventHandler<LiveBrokerAccountPosition> AccountPositionChanged;

	public Task<LiveBrokerAccountPosition> ReadAccountPositionAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(innerClient, out var accountPositions))
		{
			throw new NotSupportedException(hd.jz.HE());
		}
		return accountPositions.ReadAccountPositionAsync(symbolId, cancellationToken);
	}

	/// <summary>
	/// False when the capability interface is absent. This is also the value SupportsCapability
	/// returns for ILiveBrokerPositionProtectionCapabilities.
	/// </summary>
	public bool SupportsAmendPositionProtection
	{
		get
		{
			if (LiveBrokerCapabilities.TryGet<ILiveBrokerPositionProtectionCapabilities>(innerClient, out var protectionCapabilities))
			{
				return protectionCapabilities.SupportsAmendPositionProtection;
			}
			return false;
		}
	}

	/// <summary>
	/// Synchronous lookup that throws NotSupportedException rather than returning an empty list
	/// when the source is missing. An empty result therefore always comes from the wrapped source
	/// itself.
	/// </summary>
	public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId)
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(innerClient, out var protectionOrderSource))
		{
			throw new NotSupportedException(hd.jz.He());
		}
		return protectionOrderSource.GetWorkingProtectionOrders(symbolId);
	}

	/// <summary>
	/// Throws when fees are unsupported; dealIds are forwarded exactly as given.
	/// </summary>
	public Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(IReadOnlyList<long> dealIds, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerExecutionFeeSource>(innerClient, out var feeSource))
		{
			throw new NotSupportedException(hd.jz.HF());
		}
		return feeSource.GetExecutionFeesAsync(dealIds, cancellationToken);
	}

	public bool IsConnected => innerClient.IsConnected;

	public long AccountId => innerClient.AccountId;

	public string AccountIdentifier => innerClient.AccountCode;

	/// <summary>
	/// Falls back to EntryProtectionCapabilities.None when the wrapped client has no
	/// protected-order support. PlaceMarketOrderAsync and PlacePendingOrderAsync consult the same
	/// capabilities before placing a protected order.
	/// </summary>
	public EntryProtectionCapabilities EntryProtectionCapabilities
	{
		get
		{
			if (!LiveBrokerCapabilities.TryGet<IInteractiveBrokersProtectedOrders>(innerClient, out var protectedOrders))
			{
				return EntryProtectionCapabilities.None;
			}
			return protectedOrders.EntryProtectionCapabilities;
		}
	}

	/// <summary>
	/// These four events are re-raised by the private handlers below with the wrapper, not the
	/// wrapped client, as sender.
	/// </summary>
	public event EventHandler<ProtoOASpotEvent> SpotEventReceived;

	public event EventHandler<ProtoOAExecutionEvent> ExecutionEventReceived;

	public event EventHandler<ProtoOAOrderErrorEvent> OrderErrorEventReceived;

	public event EventHandler<LiveBrokerMarketDataFault> MarketDataStreamFaulted;

	public Task ConnectAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ConnectAsync(cancellationToken);
	}

	public Task ConnectMarketDataAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ConnectMarketDataAsync(cancellationToken);
	}

	/// <summary>
	/// Copies every field of the wrapped client's route into the shared LiveBrokerMarketDataRoute
	/// type, including the three set through the object initializer. The value returned is whatever
	/// EnsureValid yields, so validation runs before any caller sees the route.
	/// </summary>
	public async Task<LiveBrokerMarketDataRoute> ResolveMarketDataRouteAsync(string executionSymbol, CancellationToken cancellationToken = default)
	{
		var route = await innerClient.ResolveMarketDataRouteAsync(executionSymbol, cancellationToken).ConfigureAwait(false);
		return new LiveBrokerMarketDataRoute(route.ExecutionSymbol, route.ExecutionConid, route.DataSymbol, route.DataConid, route.AssetClass, route.Currency, route.Source, route.UsesUnderlying, route.Provenance) { ExecutionSecurityType = route.ExecutionSecurityType, DataSecurityType = route.DataSecurityType, PriceMagnifier = route.PriceMagnifier }.EnsureValid();
	}

	/// <summary>
	/// Maps each contract row to symbol, asset class and conid only, dropping any other fields.
	/// ToArray materializes the mapping once, and an empty row list yields an empty array.
	/// </summary>
	public async Task<IReadOnlyList<LiveBrokerSymbolSearchResult>> SearchSymbolsAsync(string query, string assetClass = null, CancellationToken cancellationToken = default)
	{
		var rows = await innerClient.SearchContractsAsync(query, assetClass, cancellationToken).ConfigureAwait(false);
		return rows.Select((InteractiveBrokersSymbolSearchResult row) => new LiveBrokerSymbolSearchResult(row.Symbol, row.AssetClass, row.Conid)).ToArray();
	}

	/// <summary>
	/// Reconnect maps to the wrapped client's forced reconnect, not to ConnectAsync.
	/// </summary>
	public Task ReconnectAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ForceReconnectAsync(cancellationToken);
	}

	public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetSymbolIdAsync(symbolName, cancellationToken);
	}

	public Task<string> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetSymbolNameAsync(symbolId, cancellationToken);
	}

	public Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetSymbolDetailsAsync(symbolId, cancellationToken);
	}

	public Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetQuantityContractAsync(symbolId, cancellationToken);
	}

	public Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetPriceContractAsync(symbolId, cancellationToken);
	}

	/// <summary>
	/// limit defaults to 250 and is passed through unchanged; deal history below uses the same
	/// default.
	/// </summary>
	public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetOrderHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);
	}

	public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);
	}

	public Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken);
	}

	public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.UnsubscribeSpotsAsync(symbolIds, cancellationToken);
	}

	public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ReconcileAsync(cancellationToken);
	}

	public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetTraderAsync(cancellationToken);
	}

	public Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetAccountCurrencyAsync(cancellationToken);
	}

	/// <summary>
	/// Uses a direct cast rather than a capability lookup. The wrapped client must implement
	/// ILiveBrokerAccountValuesSource, or the cast throws InvalidCastException before any task is
	/// returned.
	/// </summary>
	public Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		return ((ILiveBrokerAccountValuesSource)innerClient).GetAccountValuesAsync(cancellationToken);
	}

	/// <summary>
	/// Same direct-cast precondition, here for ILiveBrokerEquityHistorySource.
	/// </summary>
	public Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default(CancellationToken))
	{
		return ((ILiveBrokerEquityHistorySource)innerClient).GetDailyEquityAsync(fromUtc, toUtc, cancellationToken);
	}

	/// <summary>
	/// Shares the equity history cast with GetDailyEquityAsync, so both methods need the same
	/// interface on the wrapped client.
	/// </summary>
	public Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default(CancellationToken))
	{
		return ((ILiveBrokerEquityHistorySource)innerClient).GetAccountCashFlowsAsync(fromUtc, toUtc, cancellationToken);
	}

	/// <summary>
	/// With no entryProtection, the plain order path is used. With one, EnsureValid runs first, so
	/// an invalid protection fails even on a client that could not place protected orders. The
	/// wrapped client must then expose IInteractiveBrokersProtectedOrders and report market support
	/// for entryProtection.Kind; otherwise NotSupportedException is thrown synchronously.
	/// </summary>
	public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
		long symbolId,
		ProtoOATradeSide side,
		long volume,
		string label = null,
		string comment = null,
		BrokerEntryProtection entryProtection = null,
		bool? enableExtendedHours = null,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		if (entryProtection != null)
		{
			entryProtection.EnsureValid();
			if (!LiveBrokerCapabilities.TryGet<IInteractiveBrokersProtectedOrders>(innerClient, out var protectedOrders)
				|| !protectedOrders.EntryProtectionCapabilities.SupportsMarket(entryProtection.Kind))
			{
				throw new NotSupportedException(hd.jz.Hf());
			}
			return protectedOrders.PlaceProtectedMarketOrderAsync(symbolId, side, volume, entryProtection, label, comment, enableExtendedHours, cancellationToken);
		}
		// The two nulls between comment and enableExtendedHours are fixed here; only the protected
		// path above takes an entry protection.
		return innerClient.PlaceMarketOrderAsync(symbolId, side, volume, label, comment, null, null, enableExtendedHours, cancellationToken);
	}

	/// <summary>
	/// Follows the same flow as PlaceMarketOrderAsync, but the capability test is SupportsPending,
	/// so a kind allowed for market orders can still be rejected here. In the protected call,
	/// limitPrice and stopPrice move after entryProtection in the argument order.
	/// </summary>
	public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
		long symbolId,
		ProtoOAOrderType orderType,
		ProtoOATradeSide side,
		long volume,
		double? limitPrice = null,
		double? stopPrice = null,
		string label = null,
		string comment = null,
		BrokerEntryProtection entryProtection = null,
		bool? enableExtendedHours = null,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		if (entryProtection != null)
		{
			entryProtection.EnsureValid();
			if (!LiveBrokerCapabilities.TryGet<IInteractiveBrokersProtectedOrders>(innerClient, out var protectedOrders)
				|| !protectedOrders.EntryProtectionCapabilities.SupportsPending(entryProtection.Kind))
			{
				throw new NotSupportedException(hd.jz.Hf());
			}
			return protectedOrders.PlaceProtectedPendingOrderAsync(symbolId, orderType, side, volume, entryProtection, limitPrice, stopPrice, label, comment, enableExtendedHours, cancellationToken);
		}
		return innerClient.PlacePendingOrderAsync(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment, enableExtendedHours, cancellationToken);
	}

	/// <summary>
	/// expectedSide is forwarded along with the volume, so the wrapped client receives the side the
	/// caller expects the position to have.
	/// </summary>
	public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(long positionId, long volume, ProtoOATradeSide expectedSide, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ClosePositionVolumeAsync(positionId, volume, expectedSide, cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.ClosePositionAsync(positionId, volume, cancellationToken);
	}

	/// <summary>
	/// Calls the wrapped client directly without consulting SupportsAmendPositionProtection, so
	/// checking that flag first is up to the caller.
	/// </summary>
	public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
		long positionId,
		double? stopLoss = null,
		double? takeProfit = null,
		bool clearStopLoss = false,
		bool clearTakeProfit = false,
		CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.AmendPositionProtectionAsync(positionId, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.AmendPendingOrderAsync(orderId, limitPrice, stopPrice, cancellationToken);
	}

	public Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.CancelOrderAsync(orderId, cancellationToken);
	}

	/// <summary>
	/// Always throws InvalidOperationException synchronously, before any task is created;
	/// cancellationToken is ignored.
	/// </summary>
	public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		throw new InvalidOperationException(hd.jz.FB());
	}

	public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetTrendbarsAsync(symbolId, period, fromTimestamp, toTimestamp, cancellationToken);
	}

	public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default(CancellationToken))
	{
		return innerClient.GetTickDataAsync(symbolId, quoteType, fromTimestamp, toTimestamp, cancellationToken);
	}

	public event EventHandler<TradePrintBatch> TradePrintsReceived;

	/// <summary>
	/// An unsupported subscription is reported as a faulted task through Task.FromException rather
	/// than a synchronous throw. The NotSupportedException therefore appears only when the task is
	/// awaited or observed.
	/// </summary>
	public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(innerClient, out var tradePrintStream))
		{
			return Task.FromException(new NotSupportedException(hd.jz.HG()));
		}
		return tradePrintStream.SubscribeTradePrintsAsync(symbolId, cancellationToken);
	}

	/// <summary>
	/// Unsubscribing on a client without trade prints is a no-op that completes at once, unlike the
	/// subscribe above, which fails.
	/// </summary>
	public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(innerClient, out var tradePrintStream))
		{
			return Task.CompletedTask;
		}
		return tradePrintStream.UnsubscribeTradePrintsAsync(symbolId, cancellationToken);
	}

	/// <summary>
	/// With no subscribers, the batch is dropped by the null-conditional invoke; with subscribers,
	/// the wrapper is reported as sender and the batch is passed unchanged.
	/// </summary>
	private void OnTradePrintsReceived(object sender, TradePrintBatch batch)
	{
		this.TradePrintsReceived?.Invoke(this, batch);
	}

	/// <summary>
	/// Handlers are detached before innerClient.Dispose, so events the wrapped client raises while
	/// disposing are not forwarded to this wrapper's subscribers. The wrapped client's event lists
	/// also stop referencing this object.
	/// </summary>
	public void Dispose()
	{
		if (LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(innerClient, out var tradePrintStream))
		{
			tradePrintStream.TradePrintsReceived -= OnTradePrintsReceived;
		}
		// The optional sources are found with as-casts here, while the constructor used TryGet. A
		// null result skips the matching unsubscribe.
		ILiveBrokerMarketDataContinuitySource liveBrokerMarketDataContinuitySource = innerClient as ILiveBrokerMarketDataContinuitySource;
		ILiveBrokerAccountPositions liveBrokerAccountPositions = innerClient as ILiveBrokerAccountPositions;
		innerClient.SpotEventReceived -= OnSpotEventReceived;
		innerClient.ExecutionEventReceived -= OnExecutionEventReceived;
		innerClient.OrderErrorEventReceived -= OnOrderErrorEventReceived;
		if (liveBrokerMarketDataContinuitySource != null)
		{
			liveBrokerMarketDataContinuitySource.MarketDataStreamFaulted -= OnMarketDataStreamFaulted;
		}
		if (liveBrokerAccountPositions != null)
		{
			liveBrokerAccountPositions.AccountPositionChanged -= OnAccountPositionChanged;
		}
		innerClient.Dispose();
	}

	/// <summary>
	/// Each forwarding handler below follows the same pattern: it reads the event once through the
	/// null-conditional invoke, raises it with this as sender and passes the payload object through
	/// unchanged.
	/// </summary>
	private void OnSpotEventReceived(object sender, ProtoOASpotEvent spotEvent)
	{
		this.SpotEventReceived?.Invoke(this, spotEvent);
	}

	/// <summary>
	/// Market data faults reach subscribers only if the constructor found a continuity source on
	/// the wrapped client.
	/// </summary>
	private void OnMarketDataStreamFaulted(object sender, LiveBrokerMarketDataFault fault)
	{
		this.MarketDataStreamFaulted?.Invoke(this, fault);
	}

	private void OnExecutionEventReceived(object sender, ProtoOAExecutionEvent executionEvent)
	{
		this.ExecutionEventReceived?.Invoke(this, executionEvent);
	}

	private void OnOrderErrorEventReceived(object sender, ProtoOAOrderErrorEvent orderErrorEvent)
	{
		this.OrderErrorEventReceived?.Invoke(this, orderErrorEvent);
	}

	private void OnAccountPositionChanged(object sender, LiveBrokerAccountPosition position)
	{
		this.AccountPositionChanged?.Invoke(this, position);
	}
}
