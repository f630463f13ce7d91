/*
 * Members of the Alpaca client that talk to the trading REST API and the market-data socket. Reads
 * of orders, assets, the account and positions go through GetJsonAsync or SendWithRetryAsync, and
 * their JSON is turned into snapshot records before the document is disposed. Order placement,
 * crypto orders and position closing all build one request body in SubmitOrderAsync. Amend,
 * owned-entry and exit-plan calls copy their arguments into small holder objects whose own async
 * methods do the work. Market-data subscription changes are computed under depthLock against the
 * live socket and sent outside the lock, with registrations rolled back when the stream change
 * fails.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>The most orders one list request asks for.</summary>
    private const int MaximumOrderSnapshotHydration = 500;

    /// <summary>Raised whenever a validated depth or trade subscription changes the live stream.</summary>
    private long MarketDataValidationGeneration;

    /// <summary>
    /// The order ids already reached while walking an order and its legs.
    /// </summary>
    private struct OrderIdCollector
    {
        /// <summary>
        /// A default instance leaves this set null, so it must be allocated before any id is added.
        /// </summary>
        public HashSet<string> SeenKeys;
    }

    /// <summary>
    /// Whether the order being linked is still waiting on a retry; the linked entry order is a
    /// fallback parent only then.
    /// </summary>
    private struct ClientFlagPair
    {
        /// <summary>
        /// In a default instance this is false, so the entry order is not used as a fallback
        /// parent.
        /// </summary>
        public bool IsRetryPending;
    }

    /// <summary>
    /// With forceReconnect, ForceReconnectAsync clears the authenticated flag, resubscribes and
    /// runs the receive loop again even on a live session; otherwise ReconnectAsync decides what to
    /// do.
    /// </summary>
    private Task EnsureTradingConnectionAsync(bool forceReconnect, CancellationToken cancellationToken)
        => forceReconnect ? ForceReconnectAsync(cancellationToken) : ReconnectAsync(cancellationToken);

    /// <summary>
    /// The market-data counterpart: forcing resubscribes and sets isConnected through
    /// ForceReconnectMarketDataAsync.
    /// </summary>
    private Task EnsureMarketDataConnectionAsync(bool forceReconnect, CancellationToken cancellationToken)
        => forceReconnect ? ForceReconnectMarketDataAsync(cancellationToken) : ReconnectMarketDataAsync(cancellationToken);

    /// <summary>
    /// Sends the running market-data stream the changes between the symbol sets it holds and the
    /// ones now wanted, then waits until the stream confirms exactly the wanted sets.
    /// </summary>
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        // Quotes come from all known symbol names and bars from the owned symbols only; the third
        // set passed is always empty.
        var wanted = new MarketDataBatch(GetAllSymbolNames(), GetOwnedSymbolNames(), Array.Empty<string>());
        IWebSocketConnection? session;
        string[] removedQuotes;
        string[] removedBars;
        string[] addedQuotes;
        string[] addedBars;
        // The session, the stored wanted sets and the four differences are read together under
        // depthLock, so they describe one state of the stream; the sends happen after the lock
        // because C# does not allow await inside a lock statement.
        lock (depthLock)
        {
            session = streamConnection;
            // Stored before the null-session check below, so the wanted sets are recorded even
            // when no stream is open and this method throws.
            cachedSubscriptions = wanted;
            // Except is a set difference and also drops duplicates. With active quotes {AAPL,
            // msft} and wanted {MSFT, TSLA}, removedQuotes is {AAPL} and addedQuotes is {TSLA},
            // because msft and MSFT match under the case-insensitive comparer.
            removedQuotes = activeTickers.Except(wanted.Quotes, StringComparer.OrdinalIgnoreCase).ToArray();
            removedBars = barSymbols.Except(wanted.Bars, StringComparer.OrdinalIgnoreCase).ToArray();
            addedQuotes = wanted.Quotes.Except(activeTickers, StringComparer.OrdinalIgnoreCase).ToArray();
            addedBars = wanted.Bars.Except(barSymbols, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        // With no stream connection the change cannot be sent, so the call fails with
        // InvalidState.
        if (session is null)
            throw new System.Net.WebSockets.WebSocketException(WebSocketError.InvalidState);
        // The unsubscribe goes out before the subscribe, and each message is sent only when one of
        // its two lists is non-empty; an unchanged set sends neither.
        if (removedQuotes.Length > 0 || removedBars.Length > 0)
            await session.SendAsync(SerializeRequest("unsubscribe", removedQuotes, removedBars), cancellationToken).ConfigureAwait(false);
        if (addedQuotes.Length > 0 || addedBars.Length > 0)
            await session.SendAsync(SerializeRequest("subscribe", addedQuotes, addedBars), cancellationToken).ConfigureAwait(false);
        // The full wanted sets, not the differences, are passed here so the stream's confirmation
        // can be checked against the whole target.
        await SubscribeAsync(session, wanted.Quotes, wanted.Bars, wanted.UpdatedBars, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sends one message on the running market-data stream.</summary>
    private Task SendStreamMessageAsync(string message, CancellationToken cancellationToken)
    {
        // The connection is only read under depthLock; the send itself runs outside the lock.
        IWebSocketConnection? session;
        lock (depthLock)
            session = streamConnection;
        // The throw expression runs when this non-async method is called, so a missing session
        // throws at the call site instead of returning a faulted task.
        return session is null
            ? throw new System.Net.WebSockets.WebSocketException(WebSocketError.InvalidState)
            : session.SendAsync(message, cancellationToken);
    }

    /// <summary>Closes the market-data socket, so its loop connects again and resubscribes.</summary>
    private void RequestStreamReconnect()
    {
        IWebSocketConnection? session;
        lock (depthLock)
            session = streamConnection;
        // The close is started and its task discarded, so the method returns before the socket has
        // closed and a failed close is not seen here; with no session nothing happens.
        _ = session?.CloseAsync(WebSocketCloseStatus.NormalClosure, "resubscribe", CancellationToken.None);
    }

    private string GetRequiredSymbolLocked(long symbolId) => GetPositionSymbol(symbolId).Symbol.Ticker;

    /// <summary>Depth sequences of symbols no depth subscriber holds any more are dropped.</summary>
    private void DisposeTransientPriceSequences()
    {
        lock (depthLock)
        {
            // The keys are copied to an array first so that nothing is removed from aliasIds while
            // its own key collection is being enumerated.
            foreach (long symbolId in aliasIds.Keys.Where(id => !depthSubscriptions.ContainsKey(id)).ToArray())
                aliasIds.Remove(symbolId);
        }
    }

    /// <summary>
    /// Unlike ClearPriceSequencesLocked, this removes only the listed symbols and keeps the
    /// sequences of every other symbol.
    /// </summary>
    private void ResetPriceSequencesLocked(HashSet<long> symbolIds)
    {
        foreach (long symbolId in symbolIds)
            aliasIds.Remove(symbolId);
    }

    private void ClearPriceSequencesLocked() => aliasIds.Clear();

    /// <summary>
    /// All three depth caches are emptied together so none keeps a symbol that the others have
    /// dropped.
    /// </summary>
    private void ClearDepthBooksLocked()
    {
        depthBooks.Clear();
        depthSnapshots.Clear();
        latestDepthBySymbol.Clear();
    }

    /// <summary>
    /// The value counts milliseconds from the Unix epoch, so 1500 becomes 1.5 seconds after it,
    /// with Kind set to Utc.
    /// </summary>
    private static DateTime ConvertMillisToUtcDate(long milliseconds)
        => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;

    /// <summary>
    /// Aggregate with no seed folds left to right with PickNewerOrder: three snapshots A, B, C give
    /// PickNewerOrder(PickNewerOrder(A, B), C). It throws on an empty sequence, which a GroupBy
    /// group never is.
    /// </summary>
    private static OrderSnapshot AggregateOrders(IGrouping<string, OrderSnapshot> group)
        => group.Aggregate(PickNewerOrder);

    /// <summary>
    /// Orders placed or updated within a window, newest state of each, the list capped at maxRows.
    /// </summary>
    private async Task<IReadOnlyList<OrderSnapshot>> GetOrdersAsync(DateTime fromUtc, DateTime toUtc, int maxRows, CancellationToken cancellationToken)
        => (await GetDealsAsync("all", fromUtc, toUtc, maxRows, true, cancellationToken, true, false).ConfigureAwait(false)).Orders;

    /// <summary>
    /// One page of orders from the order list, each parsed with its legs. With tolerateIncomplete an
    /// order that cannot be read is left out instead of failing the page.
    /// </summary>
    private async Task<AcceptedOrderSet> GetDealsAsync(
        string status,
        DateTime? afterUtc,
        DateTime? untilUtc,
        int limit,
        bool tolerateIncomplete,
        CancellationToken cancellationToken,
        bool nested,
        bool ascending)
    {
        // The requested limit is capped at MaximumOrderSnapshotHydration and written in invariant
        // culture: 1000 becomes "500", 20 stays "20".
        var query = new Dictionary<string, string>
        {
            ["status"] = status,
            ["limit"] = Math.Min(limit, MaximumOrderSnapshotHydration).ToString(CultureInfo.InvariantCulture),
            ["nested"] = nested ? "true" : "false",
            ["direction"] = ascending ? "asc" : "desc"
        };
        // The time bounds go into the query only when given; with neither, the request is not
        // bounded by time.
        if (afterUtc.HasValue)
            query["after"] = FormatDateTime(afterUtc.Value);
        if (untilUtc.HasValue)
            query["until"] = FormatDateTime(untilUtc.Value);
        using JsonDocument document = await GetJsonAsync("/v2/orders", query, cancellationToken).ConfigureAwait(false);
        // The order list must be a JSON array; an object, such as an error body, fails here.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new AlpacaApiException("Alpaca order list response must be an array.");
        // With tolerateIncomplete, orders that cannot be read come back as records with no Order,
        // and the next line drops them.
        IReadOnlyList<BrokerOrderRecord> records = ParseOrders(document.RootElement, tolerateIncomplete);
        OrderSnapshot[] orders = records.Where(record => record.Order is not null).Select(record => record.Order).ToArray();
        // The count passed is the raw array length, so it includes the orders dropped above and
        // can be larger than orders.Length.
        return new AcceptedOrderSet(orders, document.RootElement.GetArrayLength());
    }

    /// <summary>
    /// A parent order known only from the order index, rebuilt from its record and one of its
    /// children so the child's tree can be resolved.
    /// </summary>
    private static OrderSnapshot SynthesizeParentOrderSnapshotWhenExactSnapshotUnavailable(OrderRecord parent, OrderSnapshot child)
        => new(
            parent.AlpacaOrderId,
            parent.Symbol,
            child.Quantity,
            parent.FilledQuantity,
            child.Side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy,
            ProtoOAOrderType.Market,
            parent.IsTerminal ? ProtoOAOrderStatus.OrderStatusFilled : ProtoOAOrderStatus.OrderStatusAccepted,
            null,
            null,
            null,
            child.SubmittedAtUtc,
            new DateTime(parent.UpdatedTicks, DateTimeKind.Utc),
            null,
            null,
            ReplacesAlpacaOrderId: parent.ReplacesAlpacaOrderId,
            ReplacedByAlpacaOrderId: parent.ReplacedByAlpacaOrderId,
            ParentAlpacaOrderId: parent.ParentAlpacaOrderId,
            IsPreservedUnobservedSnapshot: true);

    /// <summary>The asset of one symbol, read from the trading API's asset endpoint.</summary>
    private async Task<AssetInfo> FetchAssetAsync(SymbolEntry symbol, CancellationToken cancellationToken)
    {
        // The ticker is escaped as one path segment, so "BTC/USD" is sent as "BTC%2FUSD" and does
        // not add a route level.
        var request = new AssetRequest { AssetPath = Uri.EscapeDataString(symbol.Symbol.Ticker) };
        // The request method is passed as a factory, so each attempt of SendWithRetryAsync gets
        // its own request message.
        ApiResponse response = await SendWithRetryAsync(request.BuildAssetRequest, cancellationToken).ConfigureAwait(false);
        // A failed status becomes the API exception built from the body and status code, so no
        // asset is returned on error.
        if (!response.IsSuccess)
            throw BuildApiException(response.Payload, response.StatusCode);
        using JsonDocument document = JsonDocument.Parse(response.Payload);
        JsonElement asset = document.RootElement;
        // Symbol, status, tradable and fractionable must be present; a missing minimum size, trade
        // increment or price increment is read as 0.
        return new AssetInfo(
            GetRequiredString(asset, "symbol", "Alpaca asset"),
            GetRequiredString(asset, "status", "Alpaca asset"),
            RequireBooleanProperty(asset, "tradable"),
            RequireBooleanProperty(asset, "fractionable"),
            GetOptionalDecimal(asset, "min_order_size") ?? 0m,
            GetOptionalDecimal(asset, "min_trade_increment") ?? 0m,
            GetOptionalDecimal(asset, "price_increment") ?? 0m);
    }

    /// <summary>
    /// Cancels every leg of the given groups and reads each back, returning the quantity that filled
    /// before the cancel and the number of legs cancelled.
    /// </summary>
    private async Task<(decimal FilledQuantity, int CancelledCount)> ReduceLegsAsync(
        IReadOnlyList<CancelGroup> groups,
        CancellationToken cancellationToken,
        ProtectionMode? mode,
        string? reason,
        IReadOnlyDictionary<long, BrokerOrder> knownOrders)
    {
        // Only fill added after the known state is counted: if the known order had filled 2 and
        // the read-back shows 5, 3 is added. An order that is not found, or not filled beyond what
        // was known, adds nothing.
        decimal filled = 0m;
        int cancelled = 0;
        foreach (CancelGroup group in groups)
        {
            // One cancel is sent per group, to its primary order id, and then every leg of that
            // group is read back on its own.
            await SendCancelRequestAsync(group.PrimaryCancelAlpacaOrderId, cancellationToken, mode).ConfigureAwait(false);
            foreach (long orderId in group.AllLegOrderIdsInGroup)
            {
                OrderSnapshot? order = await FetchOrderRecordAsync(orderId, cancellationToken).ConfigureAwait(false);
                decimal before = knownOrders.TryGetValue(orderId, out BrokerOrder? known) ? known.FilledQuantity : 0m;
                if (order is not null && order.FilledQuantity > before)
                    filled += order.FilledQuantity - before;
                // The count goes up for each leg that is read back, whatever that read returns.
                cancelled++;
            }
        }
        return (filled, cancelled);
    }

    /// <summary>
    /// The single order behind the client's order calls: the request body in the trading API's
    /// field names, sent once through DispatchPayloadAsync.
    /// </summary>
    private async Task<OrderSnapshot> SubmitOrderAsync(
        string symbol,
        ProtoOATradeSide side,
        decimal quantity,
        string orderType,
        double? limitPrice,
        double? stopPrice,
        string? label,
        string? comment,
        bool? extendedHours,
        CancellationToken cancellationToken,
        ProtectionLevels protection,
        ProtectionMode? mode,
        string? timeInForce,
        string? clientOrderId,
        bool reduceOnly,
        Action? callback)
    {
        // The quantity is checked before any payload is built, so a rejected volume sends nothing.
        ValidateVolume(quantity, "volume");
        // Invariant culture keeps qty as "1.5" and never "1,5". A blank time in force becomes
        // "gtc" for crypto and "day" for equities. The client order id uses clientOrderId, then
        // label, then an empty string, together with the comment.
        var payload = new Dictionary<string, object>
        {
            ["symbol"] = symbol,
            ["qty"] = quantity.ToString(CultureInfo.InvariantCulture),
            ["side"] = FormatTradeSide(side),
            ["type"] = orderType,
            ["time_in_force"] = string.IsNullOrWhiteSpace(timeInForce) ? (UseCrypto ? "gtc" : "day") : timeInForce,
            ["client_order_id"] = CreateClientOrderId(clientOrderId ?? label ?? string.Empty, comment ?? string.Empty)
        };
        // Each price is first validated and converted to decimal, then formatted; an absent price
        // leaves its field out of the body.
        if (limitPrice.HasValue)
            payload["limit_price"] = FormatValidatedPrice(ToValidatedDecimal(limitPrice.Value, "limitPrice"));
        if (stopPrice.HasValue)
            payload["stop_price"] = FormatValidatedPrice(ToValidatedDecimal(stopPrice.Value, "stopPrice"));
        // The field is written only for true; both null and false leave it out.
        if (extendedHours == true)
            payload["extended_hours"] = true;
        // A buy that reduces is sent as "buy_to_close" and a sell as "sell_to_close";
        // ClosePositionWithMarketOrderAsync is the caller here that passes reduceOnly as true.
        if (reduceOnly)
            payload["position_intent"] = side == ProtoOATradeSide.Buy ? "buy_to_close" : "sell_to_close";
        // With both a stop loss and a take profit the order class is "bracket"; with only one of
        // them it is "oto"; with neither no order class is written.
        if (protection.StopLoss.HasValue || protection.TakeProfit.HasValue)
        {
            payload["order_class"] = protection.StopLoss.HasValue && protection.TakeProfit.HasValue ? "bracket" : "oto";
            WriteProtectionPayload(payload, protection);
        }

        OrderSnapshot order = await DispatchPayloadAsync(payload!, cancellationToken, mode, callback).ConfigureAwait(false);
        // Label and comment are kept under the hashed order id only when one is non-blank. A
        // missing label falls back to the order's client order id, then to an empty string.
        if (!string.IsNullOrWhiteSpace(label) || !string.IsNullOrWhiteSpace(comment))
            pendingOrders[HashOrderId(order.AlpacaOrderId)] = new ProtectionState(label ?? order.ClientOrderId ?? string.Empty, comment ?? string.Empty, ResolveSymbolId(symbol), side, order.UpdatedAtUtc);
        return order;
    }

    private async Task<ProtoOAExecutionEvent> PlaceOrderCoreAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice,
        double? stopPrice,
        string? label,
        string? comment,
        double? stopLoss,
        double? takeProfit,
        string timeInForce,
        bool extendedHours,
        string clientOrderId,
        bool? enableExtendedHours,
        CancellationToken cancellationToken,
        Action dispatchNotSentRejectionEmitter)
    {
        // The ticker comes from the symbol's position entry, and the crypto check runs before any
        // request is sent.
        string symbol = GetPositionSymbol(symbolId).Symbol.Ticker;
        ValidateCryptoSymbol(symbol);
        // The levels are checked against the side only when at least one is present, so an order
        // with no protection skips that check.
        ProtectionLevels protection = AreOptionalTimestampsClose(stopLoss, takeProfit);
        if (protection.StopLoss.HasValue || protection.TakeProfit.HasValue)
            ValidateProtectionLevels(side, protection);
        // Extended hours is true when extendedHours is set; otherwise enableExtendedHours is
        // passed as it is, null included. No protection mode or client order id is given, and the
        // order does not reduce a position.
        OrderSnapshot submitted = await SubmitOrderAsync(
            symbol,
            side,
            FromNanoUnits(volume),
            FormatOrderType(orderType),
            limitPrice,
            stopPrice,
            label,
            comment,
            extendedHours ? true : enableExtendedHours,
            cancellationToken,
            protection,
            null,
            timeInForce,
            null,
            false,
            dispatchNotSentRejectionEmitter).ConfigureAwait(false);
        // The output flag of ResolveOrderSnapshot is discarded; only the resolved snapshot is
        // used.
        OrderSnapshot order = ResolveOrderSnapshot(submitted, out _, false);
        // Only market orders pass their symbol id into the execution event; for every other order
        // type it is null.
        return ToExecutionEvent(order, orderType == ProtoOAOrderType.Market ? symbolId : null, protection);
    }

    private async Task<ProtoOAExecutionEvent> PlaceCryptoOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce,
        double? limitPrice,
        double? stopPrice,
        string? label,
        string? comment,
        Action dispatchBarrier,
        CancellationToken cancellationToken)
    {
        // Crypto orders are refused outright on an equities client, before the symbol is looked
        // up.
        if (!UseCrypto)
            throw new NotSupportedException("This Alpaca client is configured for equities.");
        string symbol = GetPositionSymbol(symbolId).Symbol.Ticker;
        ValidateCryptoSymbol(symbol);
        // No protection, no extended-hours value and no client order id are sent with crypto
        // orders.
        OrderSnapshot submitted = await SubmitOrderAsync(
            symbol, side, FromNanoUnits(volume), FormatOrderType(orderType), limitPrice, stopPrice, label, comment,
            null, cancellationToken, default, null, timeInForce, null, false, dispatchBarrier).ConfigureAwait(false);
        OrderSnapshot order = ResolveOrderSnapshot(submitted, out _, false);
        return ToExecutionEvent(order, orderType == ProtoOAOrderType.Market ? symbolId : null, default);
    }

    /// <summary>
    /// The arguments are copied into an AmendDispatch whose own AmendProtectionAsync does the work
    /// and receives the callback.
    /// </summary>
    private Task<ProtoOAExecutionEvent> AmendProtectionAsync(
        long positionId,
        double? stopLoss,
        double? takeProfit,
        bool skipStopLoss,
        bool skipTakeProfit,
        CancellationToken cancellationToken,
        Action callback)
        => new AmendDispatch
        {
            Client = this,
            PositionId = positionId,
            StopLoss = stopLoss,
            TakeProfit = takeProfit,
            SkipStopLoss = skipStopLoss,
            SkipTakeProfit = skipTakeProfit,
            CancelToken = cancellationToken
        }.AmendProtectionAsync(callback);

    /// <summary>
    /// The holder's field names differ from the arguments: stopLoss goes to stopPrice, takeProfit
    /// to limitPrice, clearStopLoss to flag, clearTakeProfit to reduceOnly, the position id to
    /// OrderId and holderVolume to symbolId.
    /// </summary>
    private Task<ProtoOAExecutionEvent> RunOwnedEntryAsync(
        long positionId,
        IReadOnlyList<long> entryOrderIds,
        double? stopLoss,
        double? takeProfit,
        bool clearStopLoss,
        bool clearTakeProfit,
        CancellationToken cancellationToken,
        long? holderVolume,
        IReadOnlyList<LiveBrokerOwnedEntry>? entries,
        Action callback)
        => new AmendSubmission
        {
            owner = this,
            OrderId = positionId,
            orderIds = entryOrderIds,
            stopPrice = stopLoss,
            limitPrice = takeProfit,
            flag = clearStopLoss,
            reduceOnly = clearTakeProfit,
            cancellation = cancellationToken,
            symbolId = holderVolume,
            entries = entries
        }.RunOwnedEntryAsync(callback);

    /// <summary>Closes the plan's volume of the symbol's position with one market order on the closing side.</summary>
    private Task<ProtoOAExecutionEvent> RunOwnedExitPlanAsync(
        LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan,
        bool? enableExtendedHours,
        CancellationToken cancellationToken,
        Action callback)
        => new ClosePositionStateHolder
        {
            Client = this,
            PositionId = plan.SymbolId,
            Price = plan.CloseVolume,
            Side = plan.ClosingSide,
            Label = plan.Label,
            Comment = plan.Comment,
            UseDefaults = enableExtendedHours,
            CancellationToken = cancellationToken
        }.ClosePositionAsync(callback);

    /// <summary>
    /// Closes a position with a market order on the opposite side: the given volume, or the whole
    /// position the broker reports when none is given.
    /// </summary>
    private async Task<ProtoOAExecutionEvent> ClosePositionWithMarketOrderAsync(
        long positionId,
        long? volume,
        bool? enableExtendedHours,
        ProtoOATradeSide? expectedSide,
        CancellationToken cancellationToken,
        Action callback)
    {
        // The requested volume is carried in EntryOrderId and the extended-hours choice in
        // HasProtectionOverride; the lines below read them back from there.
        var context = new ClosePositionContext
        {
            Owner = this,
            OrderId = positionId,
            EntryOrderId = volume,
            HasProtectionOverride = enableExtendedHours,
            Side = expectedSide,
            CancelToken = cancellationToken
        };
        // The position is looked up by its id. A missing position, or one whose quantity is zero
        // or less, gives an error event instead of an exception.
        Position? position = await FetchOrderAsync(context.OrderId, context.CancelToken).ConfigureAwait(false);
        if (position is null || position.Quantity <= 0m)
            return CreatePositionErrorEvent(context.OrderId, "POSITION_NOT_FOUND");
        // A short position closes with a buy and a long one with a sell. If the caller named a
        // side that differs from this, nothing is sent and an error event is returned.
        ProtoOATradeSide closingSide = position.IsShort ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;
        if (context.Side.HasValue && context.Side.Value != closingSide)
            return CreatePositionErrorEvent(context.OrderId, "POSITION_SIDE_MISMATCH");
        // The requested volume is capped at the position: a request that converts to 3 against a
        // position of 2 closes 2, and no volume closes all 2.
        decimal quantity = context.EntryOrderId.HasValue ? Math.Min(FromNanoUnits(context.EntryOrderId.Value), position.Quantity) : position.Quantity;
        // Passing true for reduceOnly marks the market order as closing through position_intent;
        // no prices, label, comment or protection are sent.
        OrderSnapshot submitted = await SubmitOrderAsync(
            position.Symbol, closingSide, quantity, FormatOrderType(ProtoOAOrderType.Market), null, null, null, null,
            context.HasProtectionOverride, context.CancelToken, default, null, null, null, true, callback).ConfigureAwait(false);
        OrderSnapshot order = ResolveOrderSnapshot(submitted, out _, false);
        return ToExecutionEvent(order, context.OrderId, default);
    }

    /// <summary>The fields the owned-entry protection amendment carries into RunOwnedEntryAsync.</summary>
    private sealed partial class AmendSubmission
    {
        public AlpacaClient owner;
        public long OrderId;
        public IReadOnlyList<long> orderIds;
        /// <summary>
        /// RunOwnedEntryAsync stores the stop loss here and the take profit in limitPrice.
        /// </summary>
        public double? stopPrice;
        public double? limitPrice;
        public bool flag;
        public bool reduceOnly;
        public CancellationToken cancellation;
        public long? symbolId;
        public IReadOnlyList<LiveBrokerOwnedEntry>? entries;
    }

    /// <summary>Orders of one position's symbol, and the side that closes it.</summary>
    private sealed class ExitOrderFilter
    {
        /// <summary>
        /// Orders match when their symbol equals this position's symbol, ignoring case.
        /// </summary>
        public Position symbol;
        public ProtoOATradeSide side;

        internal bool MatchesSymbol(OrderSnapshot order)
            => string.Equals(order.Symbol, symbol.Symbol, StringComparison.OrdinalIgnoreCase);

        /// <summary>Open orders on the closing side.</summary>
        internal bool IsActiveSide(OrderSnapshot order) => order.Side == side && !IsOrderFinished(order);
    }

    /// <summary>Builds a GET request for a route and query under the trading base address.</summary>
    private sealed class RequestBuilder
    {
        public string baseUrl;
        public IReadOnlyDictionary<string, string>? query;

        /// <summary>
        /// Each call builds a new request message, because HttpClient does not send the same
        /// message instance twice.
        /// </summary>
        internal HttpRequestMessage BuildRequest() => new(HttpMethod.Get, BuildRequestUri(baseUrl, query!));
    }

    /// <summary>The small selectors and tests the order and protection queries pass to LINQ.</summary>
    private sealed class DelegateCache
    {
        /// <summary>
        /// The class holds no state, so all callers share this one instance.
        /// </summary>
        public static readonly DelegateCache Instance = new();

        internal bool IsAcceptedOrder(OrderSnapshot order) => order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted;
        internal string GetOrderIdD(OrderSnapshot order) => order.AlpacaOrderId;
        internal decimal GetRemainingOfPositionC(BrokerOrder order) => order.RemainingQuantity;
        internal decimal GetRemainingOfPositionB(BrokerOrder order) => order.RemainingQuantity;
        internal long GetEntryOrderIdOfReduction(RemainingEntry entry) => entry.EntryOrderId;
        internal bool IsPositiveIdD(long id) => id > 0L;
        internal bool HasOwnedOrderIdPositive(LiveBrokerOwnedEntry entry) => entry.OrderId > 0L;
        internal long GetOwnedOrderId(LiveBrokerOwnedEntry entry) => entry.OrderId;
        /// <summary>
        /// Returns the group's key, which is the owned entry's order id.
        /// </summary>
        internal long BuildDepthLevel(IGrouping<long, LiveBrokerOwnedEntry> group) => group.Key;
        /// <summary>
        /// Each entry's filled volume is converted from nano units before it is summed, so the
        /// total is in the same units as position quantities.
        /// </summary>
        internal decimal AggregateOrders(IGrouping<long, LiveBrokerOwnedEntry> group) => group.Sum(entry => FromNanoUnits(entry.FilledVolume));
        internal decimal GetRemainingOfReduction(RemainingEntry entry) => entry.RemainingQuantity;
        internal decimal GetRemainingOfReductionAlternate(RemainingEntry entry) => entry.RemainingQuantity;
        /// <summary>
        /// Only managed orders that still have quantity left pass.
        /// </summary>
        internal bool IsManagedWithRemainingAlternate(BrokerOrder order) => order.IsManaged && order.RemainingQuantity > 0m;
        /// <summary>An exit order with no entry stands for the whole position, under entry id 0.</summary>
        internal BrokerOrder ClearEntryOrder(BrokerOrder order) => order.EntryOrderId.HasValue ? order : order with { EntryOrderId = 0L };
        internal long GetEntryOrderIdOrZeroAlternate(BrokerOrder order) => order.EntryOrderId ?? 0L;
        internal IEnumerable<long> GetAllLegOrderIds(CancelGroup group) => group.AllLegOrderIdsInGroup;
        internal bool HasStopPrice(BrokerOrder order) => order.StopPrice.HasValue;
        internal bool HasLimitPrice(BrokerOrder order) => order.LimitPrice.HasValue;
        internal bool HasStopPriceAlternate(BrokerOrder order) => order.StopPrice.HasValue;
        internal bool HasLimitPriceAlternate(BrokerOrder order) => order.LimitPrice.HasValue;
        internal long GetOrderIdOfPositionB(BrokerOrder order) => order.OrderId;
        internal long GetEntryOrderIdOfPending(OrderDetails order) => order.EntryOrderId;
        internal bool HasStopPricePendingOrder(OrderDetails order) => order.StopPrice.HasValue;
        internal bool HasLimitPricePendingOrder(OrderDetails order) => order.LimitPrice.HasValue;
        internal bool HasStopPricePendingAlternate2(OrderDetails order) => order.StopPrice.HasValue;
        internal bool HasLimitPricePendingAlternate(OrderDetails order) => order.LimitPrice.HasValue;
        internal bool HasStopLossLevel(Orders.ExitPlan plan) => plan.StopLoss.HasValue;
        internal bool HasTakeProfitLevel(Orders.ExitPlan plan) => plan.TakeProfit.HasValue;
    }

    /// <summary>The trading account's number, currency, cash balance and equity.</summary>
    private sealed record AccountSnapshot(string AccountNumber, string Currency, decimal Balance, decimal Equity);

    /// <summary>
    /// The account read sends no query; a missing currency is read as "USD", cash becomes the
    /// balance and equity stays equity.
    /// </summary>
    private async Task<AccountSnapshot> GetAccountAsync(CancellationToken cancellationToken)
    {
        using JsonDocument document = await GetJsonAsync("/v2/account", null!, cancellationToken).ConfigureAwait(false);
        JsonElement account = document.RootElement;
        return new AccountSnapshot(
            GetRequiredString(account, "account_number", "Alpaca account"),
            GetOptionalString(account, "currency") ?? "USD",
            GetDecimal(account, "cash"),
            GetDecimal(account, "equity"));
    }

    /// <summary>
    /// Subscribes quotes of the given symbols on the market-data stream; symbols already subscribed
    /// are left as they are.
    /// </summary>
    private async Task SubscribeSpotTickersAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken)
    {
        // A disposed client throws before any symbol lookup or wait.
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // Duplicate ids are removed first, and each remaining id is resolved before the gate is
        // taken, so an unknown id fails without holding it.
        SymbolEntry[] entries = symbolIds.Distinct().Select(GetPositionSymbol).ToArray();
        // The gate is held across the check, the registration and the stream change, and the
        // finally block releases it on every path, the early return included.
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only symbols that still need a ticker registration go on; if none do, nothing is
            // refreshed or sent.
            SymbolEntry[] pending = entries.Where(NeedsTickerRegistration).ToArray();
            if (pending.Length == 0)
                return;
            // The refresh runs before registration, so registration works on refreshed state.
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            // Only entries whose registration succeeds are kept, so a rollback removes just what
            // this call added.
            SymbolEntry[] registered = pending.Where(RegisterTicker).ToArray();
            try
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // When the stream change fails, the names registered by this call are removed, the
                // stream is stopped, and throw; rethrows the original exception with its stack.
                foreach (SymbolEntry entry in registered)
                    SymbolNamesById.TryRemove(entry.SymbolId, out _);
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }

    /// <summary>The market-data stream's greeting once the socket is open.</summary>
    private static bool IsMatchingJson(JsonElement message) => IsStreamMessage(message, "success", "connected");

    /// <summary>The market-data stream's answer to a valid key and secret.</summary>
    private static bool MatchesTypeAndStatus(JsonElement message) => IsStreamMessage(message, "success", "authenticated");

    /// <summary>The market-data stream's list of the symbols it now sends.</summary>
    private static bool MatchesType(JsonElement message) => IsStreamMessage(message, "subscription", null);

    /// <summary>
    /// Type is matched on the "T" field and text on "msg", both case-sensitive.
    /// {"T":"success","msg":"connected"} passes IsMatchingJson; a "subscription" message passes
    /// MatchesType whatever its msg; anything that is not a JSON object fails.
    /// </summary>
    private static bool IsStreamMessage(JsonElement message, string type, string? text)
        => message.ValueKind == JsonValueKind.Object
           && string.Equals(GetOptionalString(message, "T"), type, StringComparison.Ordinal)
           && (text is null || string.Equals(GetOptionalString(message, "msg"), text, StringComparison.Ordinal));

    /// <summary>The broker's open positions, a short one flagged and held as a positive quantity.</summary>
    private async Task<IReadOnlyList<Position>> FetchPositionsAsync(CancellationToken cancellationToken)
    {
        using JsonDocument document = await GetJsonAsync("/v2/positions", null!, cancellationToken).ConfigureAwait(false);
        // The positions endpoint must return an array; any other JSON shape throws.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new AlpacaApiException("Alpaca positions response was not a JSON array.");
        var positions = new List<Position>();
        foreach (JsonElement item in document.RootElement.EnumerateArray())
        {
            // Side "short" is matched ignoring case, and qty is taken as its absolute value, so a
            // short of -5 is held as 5 with isShort set; qty_available is made absolute too, or
            // left null.
            bool isShort = string.Equals(GetOptionalString(item, "side"), "short", StringComparison.OrdinalIgnoreCase);
            positions.Add(new Position(
                NormalizeSymbol(GetRequiredString(item, "symbol", "Alpaca position"), GetOptionalString(item, "asset_class")),
                Math.Abs(GetDecimal(item, "qty")),
                GetDecimal(item, "avg_entry_price"),
                isShort,
                GetAbsoluteDecimalOrNull(item, "qty_available")));
        }
        return positions;
    }

    /// <summary>
    /// The symbol id is resolved to its entry and the asset is read for that entry's ticker.
    /// </summary>
    private Task<AssetInfo> FetchSpecificationAsync(long symbolId, CancellationToken cancellationToken)
        => FetchAssetAsync(GetPositionSymbol(symbolId), cancellationToken);

    /// <summary>A fee activity belongs to an order's fill when it names the order and the fill's time.</summary>
    private static bool CryptoFeeCandidateMatchesBar(AlpacaCryptoFeeActivity activity, OrderSnapshot order, DateTime tradeAtUtc)
        => new CryptoFeeEvidenceMatcher { Order = order, ExpectedTime = tradeAtUtc }.MatchesEvidence((activity, false));

    /// <summary>
    /// The request, with its content, is disposed once the response arrives; the returned response
    /// belongs to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendTradingRequestAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A path with the non-null values appended as an escaped query string.</summary>
    private static string QueryPath(string path, IReadOnlyDictionary<string, string?> values)
    {
        // Null values are skipped and both keys and values are escaped: {a: "1", b: null, c: "x
        // y"} on "/p" gives "/p?a=1&c=x%20y". With no non-null values the path comes back
        // unchanged.
        string[] pairs = values.Where(pair => pair.Value is not null)
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value!))
            .ToArray();
        return pairs.Length == 0 ? path : path + "?" + string.Join("&", pairs);
    }

    /// <summary>The body of a successful response as JSON; any other status is the API's error.</summary>
    private static async Task<JsonDocument> AcceptedAsync(HttpResponseMessage response)
    {
        // The body is read before the status is checked, so an error response still carries its
        // text into the API exception.
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw BuildApiException(body, response.StatusCode);
        // A blank body is parsed as the JSON literal null, so the caller gets a document whose
        // root kind is Null instead of a parse error.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body);
    }

    private static bool TryResponseProperty(JsonElement element, string name, out JsonElement value)
    {
        // The kind check comes first because TryGetProperty throws on any element that is not an
        // object; in that case value stays default and false is returned.
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
    }

    /// <summary>
    /// Missing fields are reported under the "Alpaca account activity" context.
    /// </summary>
    private static string ReadRequiredText(JsonElement element, string name) => GetRequiredString(element, name, "Alpaca account activity");

    private static decimal ReadRequiredDecimal(JsonElement element, string name) => GetDecimal(element, name);

    private static string? ReadOptionalText(JsonElement element, string name) => GetOptionalString(element, name);

    /// <summary>
    /// Collects the client order ids of the orders it sees; the orders themselves pass through
    /// unchanged.
    /// </summary>
    private sealed class ClientOrderIdMapper
    {
        /// <summary>
        /// Keyed by the client order id of the first order seen with it.
        /// </summary>
        public Dictionary<string, OrderSnapshot> replacedOrders;
        public Dictionary<string, string> clientToAlpacaIds;
        public HashSet<string> pendingIds;

        internal OrderSnapshot ApplyClientOrderId(OrderSnapshot order)
        {
            // A client id seen again keeps its first Alpaca id, and the later order's Alpaca id
            // goes into pendingIds; blank client ids are skipped.
            if (!string.IsNullOrWhiteSpace(order.ClientOrderId) && !clientToAlpacaIds.TryAdd(order.ClientOrderId, order.AlpacaOrderId))
                pendingIds.Add(order.AlpacaOrderId);
            return order;
        }
    }
}
