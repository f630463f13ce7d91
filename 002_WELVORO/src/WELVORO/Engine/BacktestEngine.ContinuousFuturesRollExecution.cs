/*
 * Handles continuous futures rolls that close a position without reopening it, plus the reporting
 * helpers around rolls. ExecuteContinuousFuturesRoll prices the outgoing contract and
 * market-closes each leg that GetOpenContinuousRollLegs returns, filling them through orderManager
 * at that one price. It then spreads fill costs and logs the roll as a warning. Next it seeds the
 * native quote with the incoming contract's price, completes the roll with nothing reopened and
 * stores a ContinuousFuturesRollRecord. The other methods average fills, push quotes into
 * NativeCore, warn about rolls left pending, relabel trades by contract segment for audit and
 * build returns that merge roll legs by group.
 */
namespace WELVORO.Engine;

using Microsoft.Extensions.Logging;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Roll path that only closes. The record it writes always has AutoRoll false, ToPrice zero,
    /// ReopenedQuantity zero and no reopen orders.
    /// </summary>
    private void ExecuteContinuousFuturesRoll(
        Symbol symbol,
        SymbolState state,
        int rollingBar,
        DateTime executedAtUtc,
        ContinuousRollKind kind,
        FuturesAutoRollSource autoSource)
    {
        var map = state.Map;
        var roll = map.Rolls[rollingBar];
        var fromBar = state.ContractBars.TryGetValue(rollingBar, out var contracts) ? contracts.Item1 : null;

        decimal closePrice;
        string? closePriceSource;
        // When contract data is missing, no price is resolved: the map's FromPrice is used as is,
        // and no price source is added to the note.
        if (kind == ContinuousRollKind.MissingContractData)
        {
            closePrice = roll.FromPrice;
            closePriceSource = null;
        }
        else
        {
            (closePrice, closePriceSource) = ResolveContinuousRollPrice(
                fromBar,
                executedAtUtc,
                state.LastPendingClose,
                roll.FromPrice,
                roll.FromSymbol);
        }

        var oldLegs = GetOpenContinuousRollLegs(symbol, state);

        // Open trade quantities are captured before any close leg is filled, so
        // DistributeContinuousRollFillCosts receives the pre-roll quantities.
        var originals = orderManager.AllTrades
            .Where(x => x.Symbol == symbol && x.IsOpen)
            .ToDictionary(x => x.Id, x => x.Quantity);

        // Signed net size, with longs adding and shorts subtracting. For example, long 3 plus
        // short 1 gives 2, which is stored as ClosedQuantity.
        var returned = decimal.Zero;
        foreach (var (quantity, direction, _, _, _) in oldLegs)
            returned += direction == TradeDirection.Long ? quantity : -quantity;

        var closeOrders = new List<Order>();
        foreach (var (quantity, direction, tag, linkedId, _) in oldLegs)
        {
            // Each close goes opposite to its leg, is linked to the leg's id, and has its tag
            // replaced through the with expression.
            var closeOrder = Order.Market(
                symbol,
                quantity,
                direction == TradeDirection.Long ? OrderDirection.Sell : OrderDirection.Buy,
                executedAtUtc,
                OrderIntent.ClosePosition,
                linkedId,
                tag) with
            {
                Tag = "Roll closing leg"
            };

            closeOrders.Add(orderManager.FillContinuousRollLeg(closeOrder, closePrice, executedAtUtc));
        }

        decimal commission = default;
        DistributeContinuousRollFillCosts(state, rollingBar, closeOrders, originals, null, ref commission);

        decimal spreadAndSlippageCost = default;
        // Cost is measured against the roll close price. A buy filled above it costs money, and so
        // does a sell filled below it. For example, selling 2 at 99.5 against 100 with contract
        // size 50 costs 0.5 × 2 × 50 = 50.
        foreach (var close in closeOrders.Where(x => x.FillPrice.HasValue))
            spreadAndSlippageCost += (close.IsBuy ? close.FillPrice!.Value - closePrice : closePrice - close.FillPrice!.Value) * close.FilledQuantity * state.ContractSize;

        // Protection is cleared only outside Dynamic accounting, and only when legs were actually
        // closed.
        if (state.AccountingMode != PositionAccountingMode.Dynamic && oldLegs.Count > 0)
            orderManager.ClearProtection(symbol);

        var note = kind == ContinuousRollKind.LastSafeDayClose
            ? $"{roll.FromSymbol} final safe close; {state.Schedules[rollingBar].LastSafeDate:yyyy-MM-dd}; Adjustment not added to PnL."
            : roll.FromSymbol + " unavailable; Adjustment not added to PnL.";
        if (closePriceSource is not null)
            note = note + "; close price: " + closePriceSource;

        importWarnings.Add(note);
        auditErrors.Add(note);
        logger?.LogWarning("Continuous futures roll: {Note}", note);

        // The quote is seeded from the incoming contract's bar. The pending price for the next
        // roll index and roll.ToPrice are the other inputs to the resolution. A non-positive
        // result leaves the quote unchanged.
        SetSymbolSourceBidAsk(
            symbol,
            state,
            ResolveContinuousRollPrice(
                state.ContractBars.TryGetValue(rollingBar, out var toContracts) ? toContracts.Item2 : null,
                executedAtUtc,
                GetPendingRollPrice(state, rollingBar + 1, executedAtUtc),
                roll.ToPrice,
                roll.ToSymbol).Item1);

        // Completion is called with zero and false, which matches the record below showing no
        // reopened quantity.
        CompleteContinuousFuturesRoll(symbol, state, rollingBar, executedAtUtc, decimal.Zero, false);

        continuousRollRecords.Add(new ContinuousFuturesRollRecord
        {
            Symbol = symbol,
            FromContract = roll.FromSymbol,
            ToContract = roll.ToSymbol,
            RollTimeUtc = roll.RollTimeUtc,
            ExecutedAtUtc = executedAtUtc,
            Kind = kind,
            AutoRoll = false,
            AutoRollSource = autoSource,
            FromPrice = closePrice,
            ToPrice = decimal.Zero,
            AdjustmentMode = map.Mode,
            Adjustment = roll.Adjustment,
            ClosedQuantity = returned,
            ReopenedQuantity = decimal.Zero,
            CloseOrderIds = closeOrders.Select(x => x.Id).ToArray(),
            ReopenOrderIds = Array.Empty<long>(),
            CloseFillPrice = GetAverageFillPrice(closeOrders),
            Commission = commission,
            SpreadAndSlippageCost = spreadAndSlippageCost,
            Note = note
        });
    }

    /// <summary>
    /// Quantity-weighted mean of fills. Orders with no fill price or no positive filled quantity
    /// are skipped, and null is returned if none remain. For example, 2 at 100 and 1 at 103 give
    /// 303 / 3 = 101.
    /// </summary>
    private static decimal? GetAverageFillPrice(IReadOnlyList<Order> orders)
    {
        var quantity = decimal.Zero;
        var amount = decimal.Zero;

        foreach (var order in orders)
        {
            if (order.FillPrice is not decimal fillPrice || order.FilledQuantity <= decimal.Zero) continue;
            quantity += order.FilledQuantity;
            amount += fillPrice * order.FilledQuantity;
        }

        return quantity <= decimal.Zero ? null : amount / quantity;
    }

    /// <summary>
    /// With SourceBidAsk, bid and ask both equal the mid, so there is no spread. Otherwise
    /// orderManager builds a synthetic quote around the mid.
    /// </summary>
    private void SetSymbolSourceBidAsk(Symbol symbol, SymbolState state, decimal midPrice)
    {
        if (midPrice <= decimal.Zero)
            return;

        decimal bid;
        decimal ask;
        if (state.SpreadModel == ExecutionSpreadModel.SourceBidAsk)
        {
            bid = midPrice;
            ask = midPrice;
        }
        else
        {
            (bid, ask) = orderManager.GetSyntheticQuote(symbol, midPrice);
        }

        NativeCore.UpdateTickPrice(
            ToNativeSymbol(symbol),
            midPrice,
            bid,
            ask);
    }

    /// <summary>
    /// Writes one warning per symbol whose SyntheticPendingBars is still positive, to both the
    /// import warnings and the audit errors.
    /// </summary>
    private void LogUnfilledPendingRolls()
    {
        foreach (var (symbol, state) in symbolStates)
        {
            if (state.SyntheticPendingBars <= 0) continue;

            var message = $"{symbol.Ticker}: roll was not filled because open orders were not filled within {state.SyntheticPendingBars} market bars.";
            importWarnings.Add(message);
            auditErrors.Add(message);
        }
    }

    /// <summary>
    /// Edits the array in place and returns that same array. Trades of symbols without state, or
    /// with a negative InitialSegment, are left untouched.
    /// </summary>
    private Trade[] NormalizeRollTradesForAudit(Trade[] trades)
    {
        if (symbolStates.Count == 0) return trades;

        for (var index = 0; index < trades.Length; index++)
        {
            var trade = trades[index];
            if (!symbolStates.TryGetValue(trade.Symbol, out var state)) continue;
            if (state.InitialSegment < 0) continue;

            // Without a recorded segment, the segment is the initial one plus the number of
            // executed rolls strictly after entry, capped at the last segment. For example,
            // initial segment 1 with two later rolls in a 4-segment map gives min(3, 3) = 3.
            if (!state.RollClosedTradeSegments.TryGetValue(trade.Id, out var reportingSegment))
            {
                var rollCount = 0;
                foreach (var rollTime in state.ExecutedRollTimes)
                {
                    if (rollTime <= trade.EntryTime) continue;
                    rollCount++;
                }

                reportingSegment = Math.Min(state.InitialSegment + rollCount, state.Map.SegmentCount - 1);
            }

            var isRollLeg = entryRollGroupIds.TryGetValue(trade.Id, out var rollGroupId);
            trades[index] = trade with
            {
                FuturesContract = state.Map.ContractOf(reportingSegment),
                ChartEntryPrice = state.Map.ToAdjusted(trade.EntryPrice, reportingSegment),
                ChartExitPrice = trade.ExitPrice is decimal exit
                    ? state.Map.ToAdjusted(exit, reportingSegment)
                    : null,
                IsRollLeg = isRollLeg,
                RollGroupId = isRollLeg ? rollGroupId : null
            };
        }

        return trades;
    }

    /// <summary>
    /// A closed trade with no roll group adds its own net profit, with null counted as zero, and
    /// open trades without a group are skipped. Roll-grouped trades are summed per group and
    /// appended after all ungrouped returns in ascending group id. A group with any open leg adds
    /// nothing.
    /// </summary>
    internal static List<decimal> ComputeContinuousFuturesBarReturns(IReadOnlyList<Trade> trades)
    {
        var returns = new List<decimal>(trades.Count);
        Dictionary<long, (decimal Profit, bool HasOpenLeg)>? rollGroups = null;

        foreach (var trade in trades)
        {
            if (trade.RollGroupId is not long rollGroupId)
            {
                if (trade.IsOpen) continue;
                returns.Add(trade.NetProfitReportingCurrency ?? decimal.Zero);
                continue;
            }

            rollGroups ??= new Dictionary<long, (decimal Profit, bool HasOpenLeg)>();
            var group = rollGroups.GetValueOrDefault(rollGroupId);
            rollGroups[rollGroupId] = (
                group.Profit + (trade.NetProfitReportingCurrency ?? decimal.Zero),
                group.HasOpenLeg || trade.IsOpen);
        }

        if (rollGroups is not null)
        {
            foreach (var (_, group) in rollGroups.OrderBy(pair => pair.Key))
            {
                if (group.HasOpenLeg) continue;
                returns.Add(group.Profit);
            }
        }

        return returns;
    }
}
