/*
 * Handles futures contract rolls in continuous-series backtests. Each incoming signal bar is
 * appended to its symbol's history, which is pruned to the warmup window. Accepting a roll moves
 * the symbol to the next segment and shifts pending order prices onto the new contract. It then
 * rebuilds indicators by replaying that history at the new contract's raw prices, either at once
 * or later through ApplyDeferredSwitch. Roll notices are queued per symbol and handed to the
 * algorithm when a later bar for that symbol is delivered.
 */
using WELVORO.Core.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
#pragma warning disable MA0048 // Public engine execution members preserve the established BacktestEngine surface.

namespace WELVORO.Engine;

/// <summary>
/// Main backtesting engine that coordinates data loading, event processing, and strategy execution
/// </summary>
public sealed partial class BacktestEngine:IAlgorithmExecutionContext
{
    // Reference date of the bar, or of the configured end date when that lies later.
    private DateTime GetWarmupAnchor(DateTime barTime)
    {
        // Example: a bar on the 5th with a configured end date of the 20th anchors on the 20th's
        // reference date, while a bar after the end date anchors on its own date.
        DateTime barDate = ToUsReferenceDate(barTime);
        if (_configuredEndDate != null)
        {
            DateTime endDate = _configuredEndDate.Value;
            if (endDate > barDate) return ToUsReferenceDate(endDate);
        }

        return barDate;
    }

    private bool IsPositionFlat(Symbol symbol, SymbolState state)
    {
        // In hedging mode, flat means no hedge legs remain; otherwise the single net position
        // decides.
        if (state.AccountingMode == PositionAccountingMode.Hedging)
        {
            return _positionManager.GetHedgePositions(symbol).Count == 0;
        }

        return _positionManager.GetPosition(symbol).IsFlat;
    }

    // Appends a bar to the symbol's signal history; every 4096 additions the
    // history is pruned to the warmup window.
    private void RecordSignalBar(Bar bar)
    {
        // Bars for symbols without state are ignored, so their history is never built.
        if (_symbols.Count == 0 || !_symbols.TryGetValue(bar.Symbol, out SymbolState state))
        {
            return;
        }

        state.SignalHistory.Add(bar);
        // Pruning runs only once every 4096 additions to spread the cost of RemoveRange; between
        // prunes the history may hold older bars.
        int addsSincePrune = ++state.SignalAddsSincePrune;
        if (addsSincePrune < 4096)
        {
            return;
        }

        state.SignalAddsSincePrune = 0;
        // The cutoff is taken from the engine's current time, less one extra day. Example:
        // WarmupDays 10 at the 20th gives a cutoff of the 10th, then the 9th.
        TrimSignalHistoryBefore(state, GetWarmupCutoffFromAnchor(_currentTime).AddDays(-1));
    }

    private DateTime GetWarmupCutoffFromAnchor(DateTime anchor)
    {
        // A missing configuration or a negative WarmupDays counts as zero; .Date drops the time of
        // day so whole days are kept.
        DateTime warmupCutoff = ToUsReferenceDate(anchor).AddDays(-Math.Max(0, _configuration?.WarmupDays ?? 0));
        return warmupCutoff.Date;
    }

    // Drops entries older than the cutoff from a symbol's signal history.
    private static void TrimSignalHistoryBefore(SymbolState state, DateTime cutoff)
    {
        int removeCount = 0;
        // The scan stops at the first entry at or after the cutoff, so it relies on the history
        // being in ascending timestamp order.
        while (removeCount < state.SignalHistory.Count
               && state.SignalHistory[removeCount].Timestamp < cutoff)
        {
            removeCount++;
        }

        if (removeCount > 0)
        {
            state.SignalHistory.RemoveRange(0, removeCount);
        }
    }

    private void ResetIndicatorStacks(Symbol symbol, SymbolState state, int segment, DateTime switchTimeUtc)
    {
        // Here the cutoff comes from the switch time without the extra day used by periodic
        // pruning.
        TrimSignalHistoryBefore(state, GetWarmupCutoffFromAnchor(switchTimeUtc));

        if (_algorithm == null)
        {
            return;
        }

        // Algorithms without this interface keep their indicator state, yet they still receive the
        // replayed bars below.
        if (_algorithm is IIndicatorHistoryReset resettable)
        {
            resettable.ResetIndicators(symbol);
        }

        // A reset stack replays from zero, so a partially-built non-chart
        // series bar built from pre-reset raw bars must not bleed into the
        // replay.
        _renkoBuilders.Remove(symbol);
        _heikinAshiBuilders.Remove(symbol);

        if (state.SignalHistory.Count == 0)
        {
            return;
        }

        // Each stored bar is converted to raw prices of the new segment and fed through the same
        // non-chart conversion and aggregation as live bars. This rebuilds indicators on the new
        // contract's basis.
        foreach (Bar bar in state.SignalHistory)
        {
            Bar rawBar = state.Map.ToRawBar(bar, segment);
            foreach (Bar updateBar in AggregateBarsForUpdate(ToNonChartUpdateBars(rawBar)))
            {
                _algorithm.UpdateIndicatorsForBar(updateBar);
            }
        }
    }

    private void AcceptRoll(
        Symbol symbol,
        SymbolState state,
        int rollIndex,
        DateTime rollTimeUtc,
        decimal rolledQuantity,
        bool deferIndicatorReset)
    {
        var map = state.Map;
        // Roll index i moves the symbol from segment i to segment i + 1.
        int fromIndex = rollIndex;
        int toIndex = rollIndex + 1;

        state.Segment = toIndex;
        state.LastSwitchTimeUtc = rollTimeUtc;
        state.LastPendingClose = null;

        FuturesRollEvent roll = map.Rolls[rollIndex];
        FuturesRollInfo info = new FuturesRollInfo
        {
            ContinuousSymbol = symbol,
            FromContract = roll.FromSymbol,
            ToContract = roll.ToSymbol,
            RollTimeUtc = roll.RollTimeUtc,
            FromPrice = roll.FromPrice,
            ToPrice = roll.ToPrice,
            AdjustmentMode = map.Mode,
            Adjustment = roll.Adjustment,
            IsLive = false,
            RolledQuantity = rolledQuantity,
        };

        // Records the executed roll time and the quantity carried for this roll index, even if the
        // notice is later dropped.
        state.ExecutedRollTimes.Add(rollTimeUtc);
        state.RolledQuantities[rollIndex] = rolledQuantity;

        // Ladder-stop prices shift onto the new contract's basis.
        _orderManager.ShiftPendingOrderPrices(symbol, price => map.ShiftPrice(price, fromIndex, toIndex));

        // Once the run has stopped or a stop is requested, the state change still happens but no
        // notice is produced.
        if (!_isRunning || _isStopRequested)
        {
            info = null;
        }

        if (deferIndicatorReset)
        {
            // Stores the new segment, switch time and notice; ApplyDeferredSwitch later performs
            // the reset and enqueues the notice.
            state.DeferredSwitch = (toIndex, rollTimeUtc, info);
            return;
        }

        ResetIndicatorStacks(symbol, state, toIndex, rollTimeUtc);

        if (info != null)
        {
            // The notice is only queued here; it reaches the algorithm on the next
            // DeliverRollNotifications call for this symbol.
            state.Notifications.Enqueue(info);
        }
    }

    private void ApplyDeferredSwitch(Symbol symbol, SymbolState state)
    {
        if (state.DeferredSwitch == null)
        {
            return;
        }

        var deferred = state.DeferredSwitch.Value;
        // Cleared before the reset so the deferred switch is applied at most once.
        state.DeferredSwitch = null;
        ResetIndicatorStacks(symbol, state, deferred.Item1, deferred.Item2);

        if (deferred.Item3 != null)
        {
            state.Notifications.Enqueue(deferred.Item3);
        }
    }

    private bool DeliverRollNotifications(Bar bar)
    {
        if (_symbols.Count == 0 || !_symbols.TryGetValue(bar.Symbol, out SymbolState state))
        {
            return false;
        }

        // The queue is drained even when the algorithm does not consume rolls, so notices are
        // discarded instead of accumulating.
        while (state.Notifications.TryDequeue(out FuturesRollInfo info))
        {
            if (_algorithm is IFuturesRollConsumer consumer)
            {
                consumer.OnFuturesContractRolled(info);
            }
        }

        // True means the symbol is known, whether or not any notice was delivered.
        return true;
    }

    private (decimal price, string message) ResolvePrice(PriceSeries bars, DateTime time, decimal? fallbackPrice, decimal defaultPrice, string label)
    {
        // The series value at the time wins; otherwise the fallback and then the default are used,
        // each returned with a message built from the label and the time.
        decimal? price = bars != null ? bars.ValueAt(time) : null;
        if (price.HasValue)
        {
            return (price.Value, null);
        }

        if (fallbackPrice.HasValue)
        {
            return (fallbackPrice.Value, $"{label}{time}");
        }

        return (defaultPrice, $"{label}{time}");
    }

    // Raw close of the newest signal bar ending at or before the given time,
    // provided that bar lies in the given segment.
    private static decimal? FindRawClose(SymbolState state, int segment, DateTime time)
    {
        // Walks from newest to oldest and skips bars ending after the time. The first remaining
        // bar decides: if it lies in another segment the result is null, with no search further
        // back.
        for (int i = state.SignalHistory.Count - 1; i >= 0; i--)
        {
            Bar sourceBar = state.SignalHistory[i];
            if (sourceBar.EndTime > time)
            {
                continue;
            }

            if (state.Map.SegmentAt(sourceBar.Timestamp) != segment)
            {
                return null;
            }

            return state.Map.ToRaw(sourceBar.Close, segment);
        }

        return null;
    }

    private List<(decimal qty, TradeDirection dir, string label, long? hedgeId, PositionProtection protection)> GetLivePositions(Symbol symbol, SymbolState state)
    {
        var list = new List<(decimal qty, TradeDirection dir, string label, long? hedgeId, PositionProtection protection)>();

        if (state.AccountingMode == PositionAccountingMode.Hedging)
        {
            // Hedge legs are ordered by Id so the result has a fixed order, each with its
            // protection snapshot.
            var hedges = _positionManager.GetHedgePositions(symbol)
                .OrderBy(h => h.Id)
                .ToList();
            foreach (HedgePosition h in hedges)
            {
                list.Add((h.Quantity, h.Direction, h.Label, h.Id, _orderManager.GetProtectionSnapshot(symbol, h.Id)));
            }

            return list;
        }

        Position pos = _positionManager.GetPosition(symbol);
        if (!pos.IsFlat)
        {
            // A net position is reported as an absolute quantity, with the sign giving the
            // direction; it has no label or hedge id.
            list.Add((Math.Abs(pos.Quantity), pos.IsLong ? TradeDirection.Buy : TradeDirection.Sell, null, null, _orderManager.GetProtectionSnapshot(symbol, null)));
        }

        return list;
    }

    private long ResolvePositionTradeId(Symbol symbol, long? hedgeId)
    {
        long? linkedId = null;
        long? currentId = null;

        // Among open trades for the symbol (and the hedge leg, if given), the smallest trade Id is
        // kept. The first one with an entry order and an entry in _closeProceedsByTrade supplies a
        // linked id, which takes precedence. If no trade matches, the result is 0.
        foreach (Trade trade in _orderManager.AllTrades)
        {
            if (!trade.IsOpen || !trade.Symbol.Equals(symbol))
            {
                continue;
            }

            if (hedgeId.HasValue && !IsCurrentPositionTrade(trade, symbol, hedgeId.Value))
            {
                continue;
            }

            if (!currentId.HasValue || trade.Id < currentId.Value)
            {
                currentId = trade.Id;
            }

            if (trade.EntryOrderId.HasValue && _closeProceedsByTrade.TryGetValue(trade.Id, out long legId))
            {
                linkedId ??= legId;
            }
        }

        if (linkedId.HasValue)
        {
            return linkedId.Value;
        }

        return currentId ?? 0;
    }
}
