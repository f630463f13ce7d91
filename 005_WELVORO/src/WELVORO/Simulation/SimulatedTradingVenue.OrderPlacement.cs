using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using App.Collections;
using App.Memory;
using Google.Protobuf;
using Localization;

namespace WELVORO.Simulation;

/// <summary>
/// Provides a simulated cTrader-style trading venue.
/// The class owns simulated order and position books and generated IDs.
/// Market orders, pending orders and close operations produce the same
/// execution events a live venue would send.
/// </summary>
public sealed partial class SimulatedTradingVenue : IDisposable
{
    #region 1. Public API

    #region 1.1 PlaceMarketOrderAsync

    /// <summary>
    /// Create a filled market order, mutate position state,
    /// and publish the same execution shape the cTrader adapter consumes.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default)
    {
        // 1. Reject disposed venues and volumes the symbol cannot trade.
        ThrowIfDisposed();
        if (!IsVolumeValid(symbolId, volume))
            return PublishExecutionAsync();

        // 2. Resolve the current quote so the market order fills against the session quote snapshot.
        var quote = GetQuote(symbolId, GetCurrentTime());
        var acceptedExecutions = new List<ProtoOAExecutionEvent>();
        // Buys fill at the ask and sells at the bid. For order-flow symbols the book execution
        // below may overwrite this price.
        decimal executionPrice = side == ProtoOATradeSide.Buy ? quote.Ask : quote.Bid;
        if (IsOrderFlowSymbol(symbolId))
        {
            // 3. Order-flow symbols execute against the simulated book, which may move the fill price.
            string? rejection;
            lock (syncRoot)
            {
                // Protections are checked against the quote before the book is touched, so a
                // rejected order consumes no liquidity.
                var preNettingSide = ResolveNettingSide(symbolId, side, volume);
                (double? StopLoss, double? TakeProfit) preProtectionPrices;
                try
                {
                    preProtectionPrices = ComputeProtectionPrices(symbolId, preNettingSide, executionPrice, entryProtection);
                }
                catch (Exception ex) when (ex is InvalidDataException or OverflowException)
                {
                    preProtectionPrices = (double.NaN, double.NaN);
                }

                if (!AreProtectionsWithinQuote(symbolId, preNettingSide, quote, preProtectionPrices.StopLoss, preProtectionPrices.TakeProfit))
                {
                    rejection = StringTable.StringAt79();
                }
                else
                {
                    TryExecuteOrder(symbolId, side, volume, out executionPrice, out rejection, acceptedExecutions);
                }
            }

            // Book executions are published after the lock is released, so handlers never run
            // while syncRoot is held. They are published even when the order is then rejected, and
            // always before the rejection event.
            foreach (var accepted in acceptedExecutions)
            {
                executionEvent?.Invoke(this, accepted);
            }

            // A book rejection returns before any order is created, so no order id is used and no
            // state is saved.
            if (rejection != null)
            {
                var rejectedResult = CreateErrorEvent(rejection);
                executionEvent?.Invoke(this, rejectedResult);
                return Task.FromResult(rejectedResult);
            }
        }

        var executionTradeData = CreateTradeData(symbolId, side, volume, label, comment);
        // The DateTimeOffset constructor takes its offset from the DateTime Kind, so the Unix
        // milliseconds are right only when the quote time is marked UTC.
        var executionTimestamp = new DateTimeOffset(quote.TimestampUtc);
        var executionTimestampMilliseconds = executionTimestamp.ToUnixTimeMilliseconds();

        // 4. Build the order and its executions under the state lock.
        ProtoOAExecutionEvent executionResult;
        IReadOnlyList<ProtoOAExecutionEvent> resultExecutions;
        lock (syncRoot)
        {
            // 5. Resolve broker-side protection prices for the side the order nets into.
            var nettingSide = ResolveNettingSide(symbolId, side, volume);
            (double? StopLoss, double? TakeProfit) protectionPrices;
            try
            {
                protectionPrices = ComputeProtectionPrices(symbolId, nettingSide, executionPrice, entryProtection);
            }
            catch (Exception ex) when (ex is InvalidDataException or OverflowException)
            {
                // Only these two exception types become NaN prices and go on to the quote check.
                // Any other exception propagates out of the method.
                protectionPrices = (double.NaN, double.NaN);
            }

            // 6. Reject the order when its protections do not fit the current quote.
            if (!AreProtectionsWithinQuote(symbolId, nettingSide, quote, protectionPrices.StopLoss, protectionPrices.TakeProfit))
            {
                // The rejection is only built here. Like the fill, it is published after the lock
                // is released.
                executionResult = CreateErrorEvent(StringTable.StringAt79());
                resultExecutions = new SingleItemList<ProtoOAExecutionEvent>(executionResult);
            }
            else
            {
                // 7. Create the filled order and execute it at the resolved price.
                var order = CreateOrder(Interlocked.Increment(ref nextOrderId), ProtoOAOrderType.Market, ProtoOAOrderStatus.OrderStatusFilled, executionTradeData, executionTimestampMilliseconds, null, null, null);

                // This price is the one resolved above, either the quote side or the price moved
                // by the book.
                var orderExecution = ExecuteOrder(order, executionPrice, executionTimestampMilliseconds, protectionPrices.StopLoss, protectionPrices.TakeProfit);
                executionResult = orderExecution.FinalExecution;
                resultExecutions = orderExecution.Executions;
            }
        }

        // 8. Persist the state once the order has been filled.
        if (executionResult.ExecutionType == ProtoOAExecutionType.OrderFilled)
        {
            // Only a fill is persisted. Any other outcome returns without saving.
            SaveState();
        }

        // Events are raised after the save, so handlers see the state that was persisted.
        foreach (var acceptedExecution in resultExecutions)
        {
            executionEvent?.Invoke(this, acceptedExecution);
        }

        return Task.FromResult(executionResult);
    }

    #endregion 1.1

    #region 1.2 PlacePendingOrderAsync

    /// <summary>
    /// Create a simulated pending order and publish an accepted state without moving synthetic positions.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default)
    {
        // 1. Reject disposed venues and volumes the symbol cannot trade.
        ThrowIfDisposed();
        if (!IsVolumeValid(symbolId, volume))
            return PublishExecutionAsync();

        var tradeData = CreateTradeData(symbolId, side, volume, label, comment);
        var acceptedExecutions = new List<ProtoOAExecutionEvent>();

        // 2. Create and register the order under the state lock.
        ProtoOAOrder order;
        lock (syncRoot)
        {
            // Pending orders are stamped with the venue's current time. Market orders use the
            // quote timestamp instead.
            var updateTimestamp = GetCurrentTime();
            var updateTimestampOffset = new DateTimeOffset(updateTimestamp);
            var updateTimestampMilliseconds = updateTimestampOffset.ToUnixTimeMilliseconds();
            // Market and pending orders share this counter, so order ids are unique across both
            // kinds.
            var realOrderId = Interlocked.Increment(ref nextOrderId);

            // 3. Update the order response summary so downstream status feedback includes size, text, and timestamp.
            order = CreateOrder(realOrderId, orderType, ProtoOAOrderStatus.OrderStatusAccepted, tradeData, updateTimestampMilliseconds, limitPrice, stopPrice, null);
            ApplyEntryProtection(symbolId, order, entryProtection);

            // 4. Store the order and queue it in the symbol's book when one exists.
            var state = GetOrCreateSymbolState(symbolId, updateTimestamp, acceptedExecutions);
            // A protobuf clone is a deep copy, so later changes to the returned order do not reach
            // the stored one.
            ordersById[realOrderId] = order.Clone();
            UpsertOrder(order);
            // When no symbol state exists, the order is still stored by id but is not queued in
            // any book.
            if (state != null)
            {
                GetOrCreateQueuedOrder(state, order);
            }
        }

        // 5. Persist the state and publish the pending executions and the acceptance.
        SaveState();
        foreach (var acceptedExecution in acceptedExecutions)
        {
            executionEvent?.Invoke(this, acceptedExecution);
        }

        // The acceptance is published last, after any executions produced while the symbol state
        // was created.
        var accepted = new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderAccepted, Order = order };
        executionEvent?.Invoke(this, accepted);
        return Task.FromResult(accepted);
    }

    #endregion 1.2

    #region 1.4 ClosePositionAsync

    /// <summary>
    /// Close a position fully or partially and publish the resulting execution
    /// so the fill and the remaining exposure are visible downstream.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default)
    {
        // 1. Reject disposed venues.
        ThrowIfDisposed();

        // 2. Resolve the close under the state lock.
        ProtoOAExecutionEvent result;
        List<ProtoOAExecutionEvent> acceptedOrderExecutions = new();
        lock (syncRoot)
        {
            // An unknown id gives a rejection that carries only the id.
            if (!positionsById.TryGetValue(positionId, out var position))
            {
                result = new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = StringTable.StringAt80(),
                    Position = new ProtoOAPosition { PositionId = positionId }
                };
            }
            else if (position.TradeData is null)
            {
                // The throw leaves the lock, so nothing is saved or published.
                throw new InvalidDataException($"{StringTable.StringAt81()}{positionId}{StringTable.StringAt82()}");
            }
            else if (volume.HasValue
                     && (volume.Value <= 0
                         || volume.Value > position.TradeData.Volume
                         || (volume.Value != position.TradeData.Volume && !IsVolumeValid(position.TradeData.SymbolId, volume.Value))))
            {
                // A close volume must be positive and no larger than the position. A partial close
                // must also be a tradable volume, but closing the full volume skips that check.
                result = new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = StringTable.StringAt83(),
                    Position = position.Clone()
                };
            }
            else if (IsOrderFlowSymbol(position.TradeData.SymbolId))
            {
                // 3. Order-flow symbols close through an opposite order against the simulated book.
                var oppositeSide = position.TradeData.TradeSide == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
                // A null volume closes the whole position.
                var closeVolume = volume ?? position.TradeData.Volume;
                decimal executionPrice;
                string? rejection;
                TryExecuteOrder(position.TradeData.SymbolId, oppositeSide, closeVolume, out executionPrice, out rejection, acceptedOrderExecutions);
                if (rejection is not null)
                {
                    result = CreateErrorEvent(rejection);
                    result.Position = position.Clone();
                }
                else if (!positionsById.TryGetValue(positionId, out var currentPosition))
                {
                    // The book execution can change or remove the position, so it is looked up
                    // again after TryExecuteOrder.
                    result = new ProtoOAExecutionEvent
                    {
                        ExecutionType = ProtoOAExecutionType.OrderRejected,
                        ErrorCode = StringTable.StringAt80(),
                        Position = new ProtoOAPosition { PositionId = positionId }
                    };
                }
                else if (currentPosition.TradeData is null)
                {
                    // This rejection reports the position as it was before the book execution.
                    result = new ProtoOAExecutionEvent
                    {
                        ExecutionType = ProtoOAExecutionType.OrderRejected,
                        ErrorCode = StringTable.StringAt83(),
                        Position = position.Clone()
                    };
                }
                else if (volume.HasValue && volume.Value > currentPosition.TradeData.Volume)
                {
                    // The book may have shrunk the position below the requested volume.
                    result = new ProtoOAExecutionEvent
                    {
                        ExecutionType = ProtoOAExecutionType.OrderRejected,
                        ErrorCode = StringTable.StringAt80(),
                        Position = new ProtoOAPosition { PositionId = positionId }
                    };
                }
                else
                {
                    // The close uses the refreshed position and the price from the book.
                    result = ClosePositionVolume(currentPosition, volume, executionPrice, null);
                }
            }
            else
            {
                // No price is passed for symbols without order flow.
                result = ClosePositionVolume(position, volume, null, null);
            }
        }

        // 4. Persist the state and publish the executions produced by the close.
        SaveState();
        // The state is saved on every path that returns, including rejections. Book executions are
        // published before the close result.
        foreach (var acceptedExecution in acceptedOrderExecutions)
        {
            executionEvent?.Invoke(this, acceptedExecution);
        }

        // 5. Notify live consumers about the venue response so adapters can update connections, account caches, and UI state.
        executionEvent?.Invoke(this, result);
        return Task.FromResult(result);
    }

    #endregion 1.4

    #endregion 1
}
