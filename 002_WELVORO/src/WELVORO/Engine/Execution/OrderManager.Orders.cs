/*
 * Accepts, validates, queues, cancels and fills orders for an order manager, and closes positions
 * at stop-loss and take-profit levels. A submitted order is checked by FindSubmissionRefusal,
 * rounded to tick, stored in the history list, and indexed in three pending collections: a list, a
 * map by id and lists by symbol. ProcessOrders, and for market orders placed at a bar's close
 * ProcessNewOrdersAtClose, later take each order out through RemovePending and hand it to
 * FillOrder. A stop-limit order can instead stay pending as Triggered through ReplacePending.
 * Every change of state replaces the order in the history through its id index and is published on
 * the event bus.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Order entry, cancellation, protection levels and the fills of pending orders on bars.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    public bool HasPendingOrders(Symbol symbol) => _pendingOrdersBySymbol.TryGetValue(symbol, out var orders) && orders.Count != 0;

    /// <summary>
    /// Validates an order and queues it; it fills on a later bar, or at this bar's close when the
    /// engine processes new orders at the close. A refused order comes back rejected.
    /// </summary>
    public Order SubmitOrder(Order order)
    {
        // Validation runs before the warm-up check, so an invalid order throws even during
        // warm-up.
        OrderLifecycleValidator.Validate(order);
        // Orders during warm-up are refused without being recorded.
        if (IsWarmingUp?.Invoke() ?? false)
            return order.Reject("System is in warm-up period. New orders are blocked.", order.SubmittedTime);
        if (order.Id <= 0)
            throw new InvalidOperationException("Order id must be assigned before submission.");

        // A refused order is still stored and published, so it shows up in history; only warm-up
        // refusals leave no trace.
        var refusal = FindSubmissionRefusal(order);
        if (refusal is not null)
        {
            var rejected = order.Reject(refusal, order.SubmittedTime);
            StoreOrder(rejected);
            Publish(new OrderEvent(rejected, OrderStatus.New));
            return rejected;
        }

        var submitted = ApplyPriceRounding(order).Submit();
        StoreOrder(submitted);
        // The three pending collections must stay in step; RemovePending and ReplacePending update
        // them together by order id.
        _pendingOrders.Add(submitted);
        _pendingOrdersById[submitted.Id] = submitted;
        if (!_pendingOrdersBySymbol.TryGetValue(submitted.Symbol, out var symbolOrders))
            _pendingOrdersBySymbol[submitted.Symbol] = symbolOrders = new List<Order>();
        symbolOrders.Add(submitted);
        // Only a pure reduction marks the symbol as closed for the submission date: a reversal
        // (null) or an increase (true) does not. WasClosedToday reads this set.
        if (IncreasesPosition(submitted) is false)
            _closedSymbolDays.Add((submitted.Symbol, submitted.SubmittedTime.Date));
        Publish(new OrderEvent(submitted, OrderStatus.New));
        return submitted;
    }

    /// <summary>Submits orders together: one refusal rejects the whole batch.</summary>
    private IReadOnlyList<Order> SubmitOrders(IReadOnlyList<Order> orders)
    {
        if (orders.Count == 0)
            return Array.Empty<Order>();
        // Warm-up rejections here are neither stored nor published, as in SubmitOrder.
        if (IsWarmingUp?.Invoke() ?? false)
            return orders.Select(order => order.Reject("System is in warm-up period. New orders are blocked.", order.SubmittedTime)).ToArray();
        // Every order is screened first, and the first reason found is given to the whole batch.
        // When none is refused, each order still goes through SubmitOrder and its own checks.
        var refusal = orders.Select(FindSubmissionRefusal).FirstOrDefault(reason => reason is not null);
        if (refusal is null)
            return orders.Select(SubmitOrder).ToArray();

        var rejected = orders.Select(order => order.Reject(refusal, order.SubmittedTime)).ToArray();
        foreach (var order in rejected)
        {
            StoreOrder(order);
            Publish(new OrderEvent(order, OrderStatus.New));
        }

        return rejected;
    }

    private string? FindSubmissionRefusal(Order order)
    {
        // Checks run in a fixed order and the first match is returned. `IncreasesPosition(order)
        // != false` treats a reversal (null) like an increase, so reversing orders face the size,
        // halt and index-universe rules.
        if (!_accountsBySymbol.ContainsKey(order.Symbol))
            return $"Symbol {order.Symbol} is not routed through an execution account.";
        if (!ValidateOrderSize(order.Symbol, order.Quantity, out var sizeReason) && IncreasesPosition(order) != false)
            return "Order Validation Failed: " + sizeReason;
        // Exit and reduce-only orders may only shrink the position.
        if (order.Intent is OrderIntent.Exit or OrderIntent.ReduceOnly && IncreasesPosition(order) != false)
            return "Close order would open or increase a position.";
        if (_newEntriesHalted && IncreasesPosition(order) != false)
            return _haltReason ?? "Trading is halted. Only orders that reduce exposure are accepted.";
        // A buy stop-limit needs limit ≥ stop, and a sell needs limit ≤ stop. For example, a buy
        // with stop 100 and limit 99 is refused.
        if (order.Type == OrderType.StopLimit && (order.IsBuy ? order.LimitPrice < order.StopPrice : order.LimitPrice > order.StopPrice))
            return "Stop-limit order limit price is on the wrong side of its stop price.";
        if (IndexUniverse is not null && IncreasesPosition(order) != false && !IndexUniverse.IsMember(order.Symbol.Ticker, order.SubmittedTime))
            return $"Symbol {order.Symbol.Ticker} is not contained in index universe '{IndexUniverse.IndexId}' on {IndexUniverse.ExchangeDate(order.SubmittedTime):yyyy-MM-dd}.";
        return null;
    }

    /// <summary>
    /// True when the order opens or adds to a position, false when it only reduces one, and null
    /// when it reduces and then reverses the position.
    /// </summary>
    private bool? IncreasesPosition(Order order)
    {
        // Example: with a long position of 10, a buy of 5 gives true, a sell of 4 gives false, and
        // a sell of 15 gives null because it would leave a short of 5. Remaining quantity is used,
        // so partly filled orders compare only what is left.
        var position = _positionManager.GetPosition(order.Symbol);
        if (position.IsFlat || position.IsLong == order.IsBuy)
            return true;
        return order.RemainingQuantity <= Math.Abs(position.Quantity) ? false : null;
    }

    public bool ValidateOrderSize(Symbol symbol, decimal quantity, out string reason)
    {
        reason = string.Empty;
        // Symbols with no quantity rules accept any size, and the reason stays empty.
        if (!_quantityRules.TryGetValue(symbol, out var rules))
            return true;
        if (quantity < rules.Minimum)
        {
            reason = $"Order size {quantity} below minimum {rules.Minimum}";
            return false;
        }
        if (quantity > rules.Maximum)
        {
            reason = $"Order size {quantity} exceeds maximum {rules.Maximum}";
            return false;
        }
        // The step is counted from the minimum, not from zero. With minimum 1 and step 0.5, a size
        // of 2.5 passes ((2.5−1)%0.5 = 0) and 2.25 fails (remainder 0.25).
        if (rules.EnforceStep && rules.Step > 0m && (quantity - rules.Minimum) % rules.Step != 0m)
        {
            reason = $"Order size {quantity} violates lot step {rules.Step} (min {rules.Minimum})";
            return false;
        }
        return true;
    }

    private Order ApplyPriceRounding(Order order)
    {
        if (!GetRoundPricesToTick(order.Symbol))
            return order;
        // Returns a modified copy; missing limit or stop prices stay null.
        return order with
        {
            LimitPrice = order.LimitPrice is { } limit ? RoundPriceToTick(order.Symbol, limit) : null,
            StopPrice = order.StopPrice is { } stop ? RoundPriceToTick(order.Symbol, stop) : null
        };
    }

    /// <summary>The open trade that a closing market order for the whole position would close.</summary>
    private long? FindClosingTradeId(Order order)
    {
        var position = _positionManager.GetPosition(order.Symbol);
        // Only an opposite-side order for exactly the whole position size qualifies. Any other
        // size, a same-side order or a flat position gives null.
        if (position.IsFlat || position.IsLong == order.IsBuy || order.Quantity != Math.Abs(position.Quantity))
            return null;
        return _openTradesBySymbol.TryGetValue(order.Symbol, out var trade) ? trade.Id : null;
    }

    public bool CancelOrder(long orderId, DateTime cancelTime)
    {
        // Unknown ids, and orders that are no longer pending, return false without publishing
        // anything.
        if (!_pendingOrdersById.TryGetValue(orderId, out var order))
            return false;
        RemovePending(order);
        var cancelled = order.Cancel(cancelTime);
        ReplaceStoredOrder(cancelled);
        // The event carries the status the order had before cancellation, next to the cancelled
        // order.
        Publish(new OrderEvent(cancelled, order.Status));
        return true;
    }

    public void CancelAllOrders(Symbol symbol, DateTime cancelTime)
    {
        // The list is copied first because CancelOrder removes entries from it, and may delete it,
        // while the loop runs.
        foreach (var order in _pendingOrdersBySymbol.TryGetValue(symbol, out var orders) ? orders.ToArray() : [])
            CancelOrder(order.Id, cancelTime);
    }

    /// <summary>
    /// Compares against the date of the current execution time, which ProcessOrders and
    /// ProcessNewOrdersAtClose set, not the wall-clock date.
    /// </summary>
    public bool WasClosedToday(Symbol symbol, long? positionId = null) => _closedSymbolDays.Contains((symbol, _executionTime.Date));

    /// <summary>Netting accounts hold no broker positions, so none was closed.</summary>
    public bool WasHedgePositionClosedToday(long positionId)
    {
        if (positionId <= 0) throw new ArgumentOutOfRangeException(nameof(positionId), positionId, "Position id must be positive.");
        return false;
    }

    public bool SetStopLoss(Symbol symbol, decimal stopPrice, long? positionId = null) =>
        SetProtection(symbol, stopPrice, null, positionId);

    public bool SetTakeProfit(Symbol symbol, decimal takeProfitPrice, long? positionId = null) =>
        SetProtection(symbol, null, takeProfitPrice, positionId);

    /// <summary>Sets a level on the open position; false when the symbol is flat.</summary>
    private bool SetProtection(Symbol symbol, decimal? stopLoss, decimal? takeProfit, long? positionId)
    {
        var position = _positionManager.GetPosition(symbol);
        // Only the netting position is supported. Any positive position id returns false, as does
        // a flat symbol.
        if (position.IsFlat || positionId is > 0)
            return false;
        // Direction is captured when the protection is created. Later calls change only the levels
        // and SetBarTime.
        if (!_positionProtections.TryGetValue(symbol, out var protection))
            _positionProtections[symbol] = protection = new PositionProtection { Symbol = symbol, IsLong = position.IsLong, SetBarTime = _executionTime };
        // Levels are always rounded to tick here, even when price rounding for orders is turned
        // off for the symbol.
        if (stopLoss.HasValue) protection.StopLoss = RoundPriceToTick(symbol, stopLoss.Value);
        if (takeProfit.HasValue) protection.TakeProfit = RoundPriceToTick(symbol, takeProfit.Value);
        protection.SetBarTime = _executionTime;
        return true;
    }

    public decimal? GetStopLoss(Symbol symbol) => _positionProtections.GetValueOrDefault(symbol)?.StopLoss;

    public decimal? GetTakeProfit(Symbol symbol) => _positionProtections.GetValueOrDefault(symbol)?.TakeProfit;

    public void ClearStopLoss(Symbol symbol)
    {
        if (_positionProtections.TryGetValue(symbol, out var protection)) protection.StopLoss = null;
    }

    public void ClearTakeProfit(Symbol symbol)
    {
        if (_positionProtections.TryGetValue(symbol, out var protection)) protection.TakeProfit = null;
    }

    /// <summary>
    /// Expires, triggers and fills the symbol's pending orders against a bar, then checks the
    /// position's stop-loss and take-profit against its range. Orders submitted after the bar
    /// opened wait for a later bar.
    /// </summary>
    public void ProcessOrders(Bar bar, DateTime? lastBarEndTime, bool gapProcessing = false, bool processProtections = true)
    {
        // Execution time moves forward even under broker-managed execution, so WasClosedToday and
        // SetProtection see the current bar.
        _executionTime = bar.Timestamp;
        if (_brokerManagedExecution)
            return;
        // The pending list is copied because expiry and fills remove orders from it during the
        // loop.
        foreach (var order in _pendingOrdersBySymbol.TryGetValue(bar.Symbol, out var orders) ? orders.ToArray() : [])
        {
            // An order submitted after the bar's timestamp is left for a later bar.
            if (order.SubmittedTime > bar.Timestamp)
                continue;
            // An expiry at or before this bar's timestamp wins over any fill on this bar, and the
            // expiry time itself is recorded as the order's time.
            if (order.ExpirationTime is { } expiry && expiry <= bar.Timestamp)
            {
                RemovePending(order);
                var expired = order.Expire(expiry);
                ReplaceStoredOrder(expired);
                Publish(new OrderEvent(expired, order.Status));
                continue;
            }

            ProcessOrderOnBar(order, bar);
        }

        // Protections are checked after pending orders, so a fill on this bar can change or
        // flatten the position before stop and target are tested.
        if (processProtections)
            ProcessProtection(bar);
    }

    /// <summary>Fills the market orders submitted at this bar's close at the close.</summary>
    public void ProcessNewOrdersAtClose(Bar bar)
    {
        _executionTime = bar.EndTime;
        if (_brokerManagedExecution)
            return;
        foreach (var order in _pendingOrdersBySymbol.TryGetValue(bar.Symbol, out var orders) ? orders.ToArray() : [])
        {
            // Only market orders stamped at or after the bar's end are filled here. Earlier orders
            // and non-market orders wait for ProcessOrders on the next bar.
            if (order.Type != OrderType.Market || order.SubmittedTime < bar.EndTime)
                continue;
            // The close quote plus slippage; buys pay the ask.
            var (bid, ask) = GetBarQuote(bar, false);
            // When the symbol has no configured tick size, 0.01 is used for slippage rounding.
            var price = NativeEngine.ApplySlippage(order.IsBuy ? ask : bid, GetSlippageBps(bar.Symbol), order.IsBuy, _tickSizes.GetValueOrDefault(bar.Symbol, 0.01m), GetRoundPricesToTick(bar.Symbol));
            RemovePending(order);
            FillOrder(order, price, bar.EndTime);
        }
    }

    private void ProcessOrderOnBar(Order order, Bar bar)
    {
        var symbol = order.Symbol;
        // Under the source bid/ask model, this call throws when quotes are missing, before the
        // null-forgiving reads below run.
        var (bidOpen, askOpen) = GetBarQuote(bar, true);
        var bidAskTrigger = GetExecutionSpreadModel(symbol) == ExecutionSpreadModel.SourceBidAsk;
        // With source bid/ask, triggers use each side's own high and low, and the spread passed
        // below is 0 because the quotes already include it. Otherwise both sides use the bar's
        // high and low, and the model spread is applied.
        var (bidHigh, askHigh) = bidAskTrigger ? (bar.SourceBidAsk!.Value.BidHigh, bar.SourceBidAsk.Value.AskHigh) : (bar.High, bar.High);
        var (bidLow, askLow) = bidAskTrigger ? (bar.SourceBidAsk!.Value.BidLow, bar.SourceBidAsk.Value.AskLow) : (bar.Low, bar.Low);
        // The tick size is looked up at the limit price, else the stop price, else the bar open.
        var reference = order.LimitPrice ?? order.StopPrice ?? bar.Open;
        var roundToTick = GetRoundPricesToTick(symbol);
        var decision = NativeEngine.GetPendingOrderFillPrice(
            (int)order.Type,
            order.IsBuy,
            bidAskTrigger,
            false,
            order.Status == OrderStatus.Triggered,
            bar.Open,
            bar.High,
            bar.Low,
            bidOpen,
            askOpen,
            bidHigh,
            askHigh,
            bidLow,
            askLow,
            order.LimitPrice.GetValueOrDefault(),
            order.StopPrice.GetValueOrDefault(),
            bidAskTrigger ? 0m : GetSpread(symbol),
            GetSlippageBps(symbol),
            roundToTick ? GetTickSize(symbol, reference) : _tickSizes.GetValueOrDefault(symbol, 0.01m),
            roundToTick);

        // A stop-limit whose stop was reached but whose limit was not keeps waiting as triggered.
        if (decision.StopTriggered && !decision.HasFill && order.Type == OrderType.StopLimit)
        {
            var triggered = order with { Status = OrderStatus.Triggered, TriggeredTime = bar.Timestamp };
            // The triggered order replaces the old one in the pending collections and in history,
            // so later bars see the Triggered status.
            ReplacePending(order, triggered);
            return;
        }

        if (!decision.HasFill)
            return;

        var time = bar.Timestamp;
        // The margin check uses the computed fill price and applies only when the account enforces
        // margin and the order does not purely reduce the position. A refused order leaves pending
        // and is published as rejected.
        if (State(symbol).Config.EnforceMargin && IncreasesPosition(order) != false && !HasSufficientMargin(order, decision.FillPrice, time, out var marginReason))
        {
            RemovePending(order);
            var rejected = order.Reject(marginReason, time);
            ReplaceStoredOrder(rejected);
            Publish(new OrderEvent(rejected, order.Status));
            return;
        }

        RemovePending(order);
        FillOrder(order, decision.FillPrice, time);
    }

    private (decimal BidPrice, decimal AskPrice) GetBarQuote(Bar bar, bool atOpen)
    {
        if (GetExecutionSpreadModel(bar.Symbol) == ExecutionSpreadModel.SourceBidAsk)
        {
            // The source bid/ask model requires quote data on every bar and throws
            // InvalidDataException when it is absent.
            var quote = bar.SourceBidAsk ?? throw new InvalidDataException("Bar for " + bar.Symbol + " is missing bid/ask quote data.");
            return atOpen ? (quote.BidOpen, quote.AskOpen) : (quote.BidClose, quote.AskClose);
        }

        // Other models build bid and ask from a single price, the open or the close.
        return GetSyntheticQuote(bar.Symbol, atOpen ? bar.Open : bar.Close);
    }

    public (decimal BidPrice, decimal AskPrice) GetBarOpenQuote(Bar bar) => GetBarQuote(bar, true);

    public (decimal BidPrice, decimal AskPrice) GetBarCloseQuote(Bar bar) => GetBarQuote(bar, false);

    /// <summary>Closes the position when the bar's range reaches its stop-loss or take-profit; the stop wins a tie.</summary>
    private void ProcessProtection(Bar bar)
    {
        if (!_positionProtections.TryGetValue(bar.Symbol, out var protection))
            return;
        var position = _positionManager.GetPosition(bar.Symbol);
        if (position.IsFlat)
        {
            // A protection left on a flat symbol is discarded here, so a new position starts
            // without old levels.
            _positionProtections.Remove(bar.Symbol);
            return;
        }

        decimal? exit = null;
        // A gap past the level fills at the open, not at the level. For a long with stop 100, a
        // bar opening at 98 exits at 98; for a long with target 110, a bar opening at 112 exits at
        // 112.
        if (protection.StopLoss is { } stop && (position.IsLong ? bar.Low <= stop : bar.High >= stop))
            exit = position.IsLong ? Math.Min(bar.Open, stop) : Math.Max(bar.Open, stop);
        else if (protection.TakeProfit is { } target && (position.IsLong ? bar.High >= target : bar.Low <= target))
            exit = position.IsLong ? Math.Max(bar.Open, target) : Math.Min(bar.Open, target);
        if (exit is not { } price)
            return;

        // The exit order is built already submitted and is filled directly. It never enters the
        // pending collections and skips the submission and margin checks.
        var order = Order.Market(bar.Symbol, Math.Abs(position.Quantity), position.IsLong ? OrderDirection.Sell : OrderDirection.Buy, bar.Timestamp, OrderIntent.Exit, submissionSource: OrderSubmissionSource.Algorithm).Submit();
        StoreOrder(order);
        FillOrder(order, price, bar.Timestamp);
    }

    private bool HasSufficientMargin(Order order, decimal fillPrice, DateTime time, out string reason)
    {
        reason = string.Empty;
        var account = State(order.Symbol);
        // Required margin comes from remaining quantity, fill price, contract size and leverage,
        // and is converted into the account currency at the fill time.
        var required = ConvertProfitToAccount(order.Symbol, NativeEngine.CalculateRequiredMargin(order.RemainingQuantity, fillPrice, GetContractSize(order.Symbol), GetLeverage(order.Symbol)), time);
        // Equity uses the current-close price lookup when one is set, otherwise each position's
        // average price. Used margin is then subtracted.
        var available = GetAccountEquity(account, _getCurrentClosePrice ?? (position => position.AveragePrice), time) - GetUsedMargin(account, time);
        // Equal amounts pass; only a shortfall is refused and recorded in LastMarginRefusal.
        if (required <= available)
            return true;
        LastMarginRefusal = new MarginRefusal(order.Id, required, available, account.Config.AccountCurrency);
        reason = $"Insufficient margin: required {required:F2}, available {available:F2}";
        return false;
    }

    private void StoreOrder(Order order)
    {
        // The index records where the order sits in history so ReplaceStoredOrder can overwrite
        // it. Storing the same id twice points the index at the newer entry.
        _orderHistoryIndexById[order.Id] = _orderHistory.Count;
        _orderHistory.Add(order);
    }

    private void ReplaceStoredOrder(Order order)
    {
        // An order with no history entry is appended instead of replaced.
        if (_orderHistoryIndexById.TryGetValue(order.Id, out var index))
            _orderHistory[index] = order;
        else
            StoreOrder(order);
    }

    private void RemovePending(Order order)
    {
        _pendingOrders.RemoveAll(candidate => candidate.Id == order.Id);
        _pendingOrdersById.Remove(order.Id);
        if (_pendingOrdersBySymbol.TryGetValue(order.Symbol, out var orders))
        {
            orders.RemoveAll(candidate => candidate.Id == order.Id);
            // Empty symbol lists are deleted, so HasPendingOrders and the processing loops see no
            // entry for that symbol.
            if (orders.Count == 0)
                _pendingOrdersBySymbol.Remove(order.Symbol);
        }
    }

    private void ReplacePending(Order order, Order replacement)
    {
        // The order must be present in all three pending collections; otherwise FindIndex returns
        // −1 and the indexer throws.
        _pendingOrders[_pendingOrders.FindIndex(candidate => candidate.Id == order.Id)] = replacement;
        _pendingOrdersById[order.Id] = replacement;
        var orders = _pendingOrdersBySymbol[order.Symbol];
        orders[orders.FindIndex(candidate => candidate.Id == order.Id)] = replacement;
        ReplaceStoredOrder(replacement);
    }

    private void Publish(EngineEvent evt) => _eventBus.Publish(evt);
}
