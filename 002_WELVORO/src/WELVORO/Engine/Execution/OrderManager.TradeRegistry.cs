using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Manages the execution, tracking, and lifecycle of trading orders and the
/// positions they create or modify
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Determines whether any market orders were submitted at or before the given timestamp for the specified symbol
    /// </summary>
    /// <param name="symbol">The symbol for which to check for new market orders</param>
    /// <param name="fillTime">The timestamp used to filter market orders by their submission time</param>
    /// <returns>true if there are outstanding market orders for the specified symbol with a submission time at or before the provided timestamp;
    /// otherwise, false</returns>
    public bool HasNewMarketOrdersAtTick(Symbol symbol, DateTime fillTime)
    {
        // No market order is treated as new while csc is set.
        if (csc)
            return false;

        var state = GetState(symbol);
        if (!state.HasPendingOrders)
            return false;

        if (!cpc.TryGetValue(symbol, out var orders))
            return false;

        if (orders.Count == 0)
            return false;

        var hasNew = false;

        foreach (var order in orders)
        {
            // Orders submitted after fillTime do not count, even when they are market orders.
            if (order.SubmittedTime <= fillTime)
            {
                if (order.Type == OrderType.Market)
                    hasNew = true;
            }
        }

        return hasNew;
    }

    /// <summary>
    /// Determines whether any protection orders exist for the specified symbol
    /// </summary>
    /// <param name="symbol">The symbol for which to check for protection orders</param>
    /// <returns>true if at least one protection order exists for the specified symbol; otherwise, false</returns>
    public bool HasProtectionOrders(Symbol symbol) => GetState(symbol).HasProtectionOrders;

    /// <summary>
        /// Determines whether there are any recorded open trades for the specified symbol
        /// </summary>
        /// <param name="symbol">The symbol to check for open trades</param>
        /// <returns>true if at least one open trade exists for the specified symbol; otherwise, false</returns>
    public bool HasOpenTrades(Symbol symbol) => GetState(symbol).HasOpenTrades;

    /// <summary>
    /// Retrieves a read-only list of all open swap positions within the current context
    /// </summary>
    /// <returns>A read-only collection of open swap positions</returns>
    public IReadOnlyList<SwapPositionSnapshot> GetOpenSwapPositions()
    {
        // Returns a shared empty array when both modes hold no trades.
        if (cqz.Count == 0 && cpl.Count == 0)
            return System.Array.Empty<SwapPositionSnapshot>();

        var positions = new List<SwapPositionSnapshot>(cqz.Count + cpl.Count);

        // Hedge mode: multiple positions per symbol
        foreach (var (tradeId, trade) in cqz)
        {
            // Every hedge trade must have matching position metadata; a gap throws rather than
            // dropping the trade.
            var metadata = coz.GetHedgePosition(tradeId);
            if (metadata is null)
                throw new InvalidOperationException($"Missing HEDGE position metadata for open trade {trade.Id}, execution ID {tradeId}.");
            positions.Add(new SwapPositionSnapshot(
                trade.Id,
                tradeId,
                metadata.Symbol,
                metadata.IsLong ? TradeDirection.Long : TradeDirection.Short,
                metadata.Quantity,
                NormalizeTimestamp(trade.EntryTime)
            ));
        }

        // Net mode: one position per symbol
        foreach (var (symbol, trade) in cpl)
        {
            // position.Quantity is signed here, so a flat position counts as missing and the
            // magnitude is reported separately: -3 becomes Short with quantity 3.
            if (!coz.TryGetOpenPosition(symbol, out var position) || position.IsFlat)
                throw new InvalidOperationException($"Missing aggregate NET position or exposure metadata for open trade {trade.Id} on {symbol}.");

            positions.Add(new SwapPositionSnapshot(
                trade.Id,
                null,  // Net mode: no execution ID
                symbol,
                position.IsLong ? TradeDirection.Long : TradeDirection.Short,
                Math.Abs(position.Quantity),
                NormalizeTimestamp(trade.EntryTime)
            ));
        }

        return positions;
    }

    private static DateTime NormalizeTimestamp(DateTime timestamp)
    {
        // Only checks the Kind; the value is never converted, so Local or Unspecified times throw.
        if (timestamp.Kind is not DateTimeKind.Utc)
            throw new InvalidOperationException("OrderManager trade timestamps must be UTC.");

        return timestamp;
    }

    private bool HasActiveProtection(Symbol symbol)
    {
        // cqv is consulted in every accounting mode; cqw is scanned only in hedge mode.
        if (cqv.ContainsKey(symbol))
            return true;

        if (GetAccountingMode(symbol) != PositionAccountingMode.Hedge)
            return false;

        foreach (var protection in cqw.Values)
        {
            if (protection.Symbol == symbol)
                return true;
        }

        return false;
    }

    private bool HasOpenExposure(Symbol symbol)
    {
        // Outside hedge mode cpl holds at most one trade per symbol, so a key lookup is enough.
        if (GetAccountingMode(symbol) != PositionAccountingMode.Hedge)
            return cpl.ContainsKey(symbol);

        foreach (var trade in cqz.Values)
        {
            if (trade.Symbol == symbol)
                return true;
        }

        return false;
    }


    /// <summary>
    /// Indicates whether stop-out checks should currently be evaluated
    /// </summary>
    public bool ShouldCheckStopOut
    {
        get
        {
            // Protection states are refreshed first, so reading this property has side effects.
            RefreshProtectionStates();
            return cqi.Values.Any(RequiresStopOutCheck);
        }
    }

    private void AddAllTrade(Trade trade)
    {
        // The index is taken before Add, so it equals the slot the trade lands in.
        cpk[trade.Id] = cpj.Count;
        cpj.Add(trade);
        // cry is bumped on every add, replace and remove of cpj.
        cry++;
    }

    /// <summary>
    /// The replacement keeps the old trade's slot in cpj, so no other index in cpk moves.
    /// </summary>
    private void ReplaceTrade(Trade oldTrade, Trade newTrade)
    {
        if (!cpk.TryGetValue(oldTrade.Id, out var index))
            throw new InvalidDataException($"Hedge trade {oldTrade.Id} is missing from the OrderManager hedge audit index and cannot be replaced by {newTrade.Id}.");

        // The cra entry is kept only when the trade stays open under the same Id.
        if (!newTrade.IsOpen || oldTrade.Id != newTrade.Id)
            cra.Remove(oldTrade.Id);

        cpj[index] = newTrade;
        // Removing before re-adding lets the Id change; with an unchanged Id the entry simply
        // returns at the same index.
        cpk.Remove(oldTrade.Id);
        cpk[newTrade.Id] = index;
        cry++;
    }

    /// <summary>
    /// Swap-with-last removal keeps cpj dense and every cpk entry equal to its trade's slot in
    /// O(1); the order of cpj is not preserved.
    /// </summary>
    private void RemoveAllTrade(Trade closedTrade)
    {
        if (!cpk.Remove(closedTrade.Id, out var oldIndex))
            throw new InvalidDataException($"Pending close group {closedTrade.Id} points at missing trade.");

        cra.Remove(closedTrade.Id);

        var lastIndex = cpj.Count - 1;

        // When the closed trade already sits last, the swap is skipped and only RemoveAt runs.
        if (oldIndex != lastIndex)
        {
            var lastTrade = cpj[lastIndex];

            cpj[oldIndex] = lastTrade;
            cpk[lastTrade.Id] = oldIndex;
        }

        cpj.RemoveAt(lastIndex);
        cry++;
    }

    /// <summary>
    /// Sets the current execution time used for order processing and state transitions
    /// </summary>
    public void SetExecutionTime(DateTime executionTime)
    {
        // DateTime.MinValue is rejected even when its Kind is UTC.
        if (executionTime == default || executionTime.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Execution time must be a valid UTC timestamp.", nameof(executionTime));

        cru = executionTime;
        AdvanceExecutionTime(executionTime, false);
    }

    /// <summary>
    /// Starts a per-tick order submission context.
    ///
    /// Call this immediately before strategy execution.
    /// </summary>
    public void BeginTickOrderSubmissionContext(Symbol symbol, DateTime tickTime)
    {
        // Overwrites any previous context without checking it was ended.
        cri = (symbol, tickTime);
    }

    /// <summary>
    /// Clears the per-tick order submission context.
    ///
    /// Call this immediately after strategy execution.
    /// </summary>
    public void EndTickOrderSubmissionContext(Symbol symbol, DateTime tickTime)
    {
        // Only the matching symbol and tick time clear the context; a mismatched call leaves it
        // set.
        if (cri is { } active
            && active.Item1.Equals(symbol)
            && active.Item2 == tickTime)
        {
            cri = null;
        }
    }

    /// <summary>
    /// Records prices from the current tick that may be used to fill orders submitted in that same tick.
    /// bidPrice and askPrice are the BBO captured from the account this tick.
    /// </summary>
    public void ObserveTickExecutionPrices(Symbol symbol, DateTime tickTime, decimal fallbackPrice, decimal? bidPrice, decimal? askPrice)
    {
        // The tick time is recorded before choosing a path, so both paths see it.
        cru = tickTime;
        // The strict BBO path runs only once csc is set and both quotes are present; otherwise the
        // fallback price may be used.
        if (!csc
            || !bidPrice.HasValue
            || !askPrice.HasValue)
        {
            ObserveMarketPrices(symbol, fallbackPrice, bidPrice, askPrice);
        }
        else
        {
            ObserveResolvedExecutionPrices(symbol, tickTime, bidPrice.Value, askPrice.Value);
        }
    }

    /// <summary>
    /// Records a prevalidated BBO snapshot from the current simulation tick.
    ///
    /// Unlike <see cref="ObserveMarketPrices"/>, invalid quotes fail explicitly instead of falling
    /// back to an input price.
    /// </summary>
    public void ObserveResolvedExecutionPrices(
        Symbol symbol,
        DateTime observationTime,
        decimal bid,
        decimal ask)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (observationTime == default || observationTime.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Execution observation time must be a set UTC date.", nameof(observationTime));
        // A zero spread (ask equal to bid) is allowed; a crossed or non-positive quote throws.
        if (bid <= 0m || ask <= 0m || ask < bid)
            throw new InvalidDataException($"OrderManager received invalid BBO for {symbol}.");

        var observation = new MarketPrices(observationTime, bid, ask);
        crc[symbol] = observation;
        crd[symbol] = observation;
        cru = observationTime;
    }

    internal decimal GetTakeProfitMarkPrice(Symbol symbol, bool isLong)
    {
        if (!csc)
            throw new InvalidOperationException("OrderManager has not observed a current market snapshot.");

        // Direction is passed as a sign: 1 for long, -1 for short.
        return TryGetTakeProfitMarkPrice(symbol, isLong ? 1m : -1m, out var price)
            ? price
            : throw new InvalidDataException($"OrderManager cannot report take-profit operational prices for {symbol}.");
    }
}
