/*
 * Simulates order fills for a trading venue against in-memory position, order and deal state.
 * ExecuteOrder fills an order at a given price. On a netting account it looks up the symbol's
 * single position and either opens it, adds to it at a volume-weighted price, reduces it, closes
 * it or flips it to the other side; on other accounts it always opens a new position.
 * ClosePositionVolume closes part or all of a position with a synthetic opposite market order.
 * Both write Clones into positionsById, add deals to dealHistory, register orders through
 * UpsertOrder and return execution events, while the profit, currency and trigger helpers turn
 * prices into scaled account amounts and check orders against quotes.
 */
using System.IO;
using System.Threading;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using App.Memory;
using Localization;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Requires order.TradeData to be set. Returns the final OrderFilled event as the primary
    /// event, together with every event produced in sequence: one event normally, or two when a
    /// netting position is flipped.
    /// </summary>
    private ExecutionGroup ExecuteOrder(
        ProtoOAOrder order,
        decimal executionPrice,
        long quoteTimestamp,
        double? stopLossPrice,
        double? takeProfitPrice
    )
    {
        var tradeData = order.TradeData ?? throw new InvalidDataException(StringTable.StringAt86());

        // Non-netting accounts skip the lookup, so existingPosition stays null and each fill opens
        // its own position.
        var existingPosition = IsNettingAccount ? FindPosition(tradeData.SymbolId) : null;

        // Capacity 2 matches the largest case: a partial-fill event for the consumed side followed
        // by the final filled event.
        var executionEvents = new List<ProtoOAExecutionEvent>(2);
        ProtoOAClosePositionDetail? closeDetail = null;
        ProtoOAPosition resultPosition;
        long dealVolume;

        if (existingPosition is null)
        {
            // The new position ID is drawn from nextDealId through Interlocked.Increment, so
            // concurrent callers get distinct values.
            var positionId = Interlocked.Increment(ref nextDealId);
            resultPosition = CreatePosition(
                positionId,
                executionPrice,
                quoteTimestamp,
                new ProtoOATradeData(tradeData),
                stopLossPrice,
                takeProfitPrice
            );
            // The dictionary receives a Clone rather than resultPosition itself, keeping the
            // returned instance apart from the stored entry.
            positionsById[positionId] = resultPosition.Clone();
            if (IsNettingAccount)
                netPositionIdsBySymbol[tradeData.SymbolId] = positionId;

            dealVolume = tradeData.Volume;
        }
        else
        {
            var existingTradeData = existingPosition.TradeData;
            if (existingTradeData is null)
            {
                throw new InvalidDataException(
                    $"{StringTable.StringAt87()}{existingPosition.PositionId}{StringTable.StringAt82()}"
                );
            }

            // Opposite side on a netting position. Take an existing Buy of 100000. A Sell of 30000
            // reduces it to a Buy of 70000, a Sell of 100000 closes it, and a Sell of 150000
            // consumes all 100000 and leaves a Sell of 50000 under the same position ID.
            if (existingTradeData.TradeSide != tradeData.TradeSide)
            {
                // A one-netting account shares one POSITION_ID per symbol, so an opposite order modifies
                // that aggregate exposure instead of opening an independent legacy/hedged bucket.
                var overlapVolume = Math.Min(existingTradeData.Volume, tradeData.Volume);
                // The close detail covers only the overlapping volume and is measured against the
                // existing position's open price. It is built before branching so that all three
                // outcomes can attach it to a deal.
                closeDetail = BuildClosePositionDetail(
                    existingPosition,
                    executionPrice,
                    overlapVolume
                );

                // Reduce case: the position stays open with the leftover volume, and the deal
                // volume equals the whole order volume.
                if (tradeData.Volume < existingTradeData.Volume)
                {
                    var reducedPosition = existingPosition.Clone();
                    reducedPosition.TradeData = new ProtoOATradeData(existingTradeData)
                    {
                        Volume = existingTradeData.Volume - tradeData.Volume
                    };
                    // The order's stop-loss and take-profit arguments are applied to the reduced
                    // position before it is stored.
                    ApplyPositionProtection(reducedPosition, stopLossPrice, takeProfitPrice);
                    reducedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusOpen;
                    reducedPosition.UtcLastUpdateTimestamp = quoteTimestamp;
                    positionsById[existingPosition.PositionId] = reducedPosition.Clone();

                    resultPosition = reducedPosition;
                    dealVolume = tradeData.Volume;
                }
                else if (tradeData.Volume == existingTradeData.Volume)
                {
                    // Exact close: the returned snapshot has zero volume, no protection and Closed
                    // status, while the stored entry is removed.
                    var closedPosition = existingPosition.Clone();
                    closedPosition.TradeData = new ProtoOATradeData(existingTradeData)
                    {
                        Volume = 0
                    };
                    closedPosition.ClearStopLoss();
                    closedPosition.ClearTakeProfit();
                    closedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusClosed;
                    closedPosition.UtcLastUpdateTimestamp = quoteTimestamp;

                    // Both maps are cleared, so the next order on this symbol finds no position
                    // and opens a fresh one with a new ID.
                    positionsById.Remove(existingPosition.PositionId);
                    netPositionIdsBySymbol.Remove(tradeData.SymbolId);

                    resultPosition = closedPosition;
                    dealVolume = tradeData.Volume;
                }
                else
                {
                    // The closed side is fully consumed by the opposing order. Represent it with a
                    // terminal zero-volume lifecycle event before creating the new residual side.
                    var consumedPosition = existingPosition.Clone();
                    consumedPosition.TradeData = new ProtoOATradeData(existingTradeData)
                    {
                        Volume = 0
                    };
                    consumedPosition.ClearStopLoss();
                    consumedPosition.ClearTakeProfit();
                    consumedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusClosed;
                    consumedPosition.UtcLastUpdateTimestamp = quoteTimestamp;

                    // The consumed side is reported as a partial fill of the same OrderId. Its
                    // volume is the existing position's volume and its status is Accepted, because
                    // the order still has residual volume to fill.
                    var closingOrder = order.Clone();
                    closingOrder.PositionId = existingPosition.PositionId;
                    closingOrder.OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted;
                    closingOrder.TradeData = new ProtoOATradeData(tradeData)
                    {
                        Volume = existingTradeData.Volume
                    };
                    closingOrder.ExecutionPrice = (double)executionPrice;
                    closingOrder.ExecutedVolume = existingTradeData.Volume;
                    closingOrder.UtcLastUpdateTimestamp = quoteTimestamp;

                    // This first deal carries the close detail for the consumed volume. The final
                    // deal below then records only the residual opening.
                    var closingDeal = CreateDeal(
                        closingOrder.OrderId,
                        existingPosition.PositionId,
                        tradeData.SymbolId,
                        tradeData.TradeSide,
                        existingTradeData.Volume,
                        executionPrice,
                        quoteTimestamp,
                        closeDetail
                    );
                    dealHistory.Add(closingDeal);
                    executionEvents.Add(new ProtoOAExecutionEvent
                    {
                        ExecutionType = ProtoOAExecutionType.OrderPartialFill,
                        Order = closingOrder,
                        Position = consumedPosition,
                        Deal = closingDeal
                    });

                    var residualTradeData = new ProtoOATradeData(tradeData)
                    {
                        Volume = tradeData.Volume - existingTradeData.Volume
                    };
                    // The residual side reuses the existing PositionId and is re-registered for
                    // the symbol, so the netting account still has one ID per symbol.
                    resultPosition = CreatePosition(
                        existingPosition.PositionId,
                        executionPrice,
                        quoteTimestamp,
                        residualTradeData,
                        stopLossPrice,
                        takeProfitPrice
                    );
                    positionsById[existingPosition.PositionId] = resultPosition.Clone();
                    netPositionIdsBySymbol[tradeData.SymbolId] = existingPosition.PositionId;

                    dealVolume = residualTradeData.Volume;
                    // Cleared so the final deal, which opens the residual volume, does not repeat
                    // the close detail already attached to closingDeal.
                    closeDetail = null;
                }
            }
            else
            {
                // Same-side add. checked makes an overflowing sum throw OverflowException instead
                // of wrapping. Example: 100000 at 1.1000 plus 50000 at 1.1300 gives (110000 +
                // 56500) / 150000 = 1.1100.
                var mergedVolume = checked(existingTradeData.Volume + tradeData.Volume);
                var mergedPrice = (
                                      (decimal)existingPosition.Price * existingTradeData.Volume
                                      + executionPrice * tradeData.Volume
                                  )
                                  / mergedVolume;

                var updatedPosition = existingPosition.Clone();
                updatedPosition.Price = (double)mergedPrice;
                updatedPosition.TradeData = new ProtoOATradeData(existingTradeData)
                {
                    Volume = mergedVolume
                };
                updatedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusOpen;
                updatedPosition.UtcLastUpdateTimestamp = quoteTimestamp;
                // Protection is applied after the merge, so the order's stop-loss and take-profit
                // arguments go onto the combined position.
                ApplyPositionProtection(updatedPosition, stopLossPrice, takeProfitPrice);
                positionsById[existingPosition.PositionId] = updatedPosition.Clone();

                resultPosition = updatedPosition;
                dealVolume = tradeData.Volume;
            }
        }

        // ExecutedVolume on the filled order is always the full order volume, even in the flip
        // case, where the deal records only the residual.
        var filledOrder = order.Clone();
        filledOrder.PositionId = resultPosition.PositionId;
        filledOrder.OrderStatus = ProtoOAOrderStatus.OrderStatusFilled;
        filledOrder.ExecutionPrice = (double)executionPrice;
        filledOrder.ExecutedVolume = tradeData.Volume;
        filledOrder.UtcLastUpdateTimestamp = quoteTimestamp;
        UpsertOrder(filledOrder);

        // dealVolume differs from the order volume only in the flip case, where it holds the
        // residual opening volume.
        var deal = CreateDeal(
            filledOrder.OrderId,
            resultPosition.PositionId,
            tradeData.SymbolId,
            tradeData.TradeSide,
            dealVolume,
            executionPrice,
            quoteTimestamp,
            closeDetail
        );
        dealHistory.Add(deal);

        var filledEvent = new ProtoOAExecutionEvent
        {
            ExecutionType = ProtoOAExecutionType.OrderFilled,
            Order = filledOrder,
            Position = resultPosition,
            Deal = deal
        };
        executionEvents.Add(filledEvent);

        return new ExecutionGroup(filledEvent, executionEvents);
    }

    /// <summary>
    /// A null requestedCloseVolume closes the whole position. Other values must lie in the range
    /// from 1 to the current volume, or ArgumentOutOfRangeException is thrown. A null
    /// executionTimestampUtc falls back to GetCurrentTime().
    /// </summary>
    private ProtoOAExecutionEvent ClosePositionVolume(
        ProtoOAPosition position,
        long? requestedCloseVolume,
        decimal? executionPriceOverride,
        DateTime? executionTimestampUtc = null)
    {
        var tradeData = position.TradeData
                        ?? throw new InvalidOperationException(StringTable.StringAt88());

        var closeVolume = requestedCloseVolume ?? tradeData.Volume;
        if (closeVolume <= 0 || closeVolume > tradeData.Volume)
        {
            throw new ArgumentOutOfRangeException(
                StringTable.StringAt89(),
                closeVolume,
                $"{StringTable.StringAt90()}{tradeData.Volume}{StringTable.StringAt91()}");
        }

        var remainingVolume = tradeData.Volume - closeVolume;

        var executionTime = executionTimestampUtc ?? GetCurrentTime();
        // new DateTimeOffset(DateTime) takes the DateTime's Kind into account: a Utc value is used
        // as is, and any other Kind is treated as local time before the conversion to Unix
        // milliseconds.
        var quoteTimestamp = new DateTimeOffset(executionTime).ToUnixTimeMilliseconds();
        var orderId = Interlocked.Increment(ref nextOrderId);

        decimal executionPrice;
        // Without an override, a Buy position is closed at the bid and a Sell position at the ask,
        // taken from the quote at executionTime.
        if (executionPriceOverride.HasValue)
        {
            executionPrice = executionPriceOverride.GetValueOrDefault();
        }
        else
        {
            var quote = GetQuote(tradeData.SymbolId, executionTime);
            executionPrice = tradeData.TradeSide == ProtoOATradeSide.Buy
                ? quote.Bid
                : quote.Ask;
        }

        // Closing means trading the opposite side for the requested volume.
        var closingSide = tradeData.TradeSide == ProtoOATradeSide.Buy
            ? ProtoOATradeSide.Sell
            : ProtoOATradeSide.Buy;

        var closingTradeData = new ProtoOATradeData(tradeData)
        {
            TradeSide = closingSide,
            Volume = closeVolume
        };

        // The synthetic market order is created already Filled and is linked to the position
        // through the last argument.
        var order = CreateOrder(
            orderId,
            ProtoOAOrderType.Market,
            ProtoOAOrderStatus.OrderStatusFilled,
            closingTradeData,
            quoteTimestamp,
            null,
            null,
            position.PositionId
        );
        order.ExecutionPrice = (double)executionPrice;
        order.ExecutedVolume = closeVolume;

        // Computed from the original position, before its volume is reduced, so the detail
        // reflects the open price and the closed amount.
        var closeDetail = BuildClosePositionDetail(position, executionPrice, closeVolume);

        ProtoOAPosition resultPosition;
        // A partial close keeps the position open in positionsById. A full close removes it and
        // returns a zero-volume Closed snapshot.
        if (remainingVolume > 0)
        {
            var reducedTradeData = new ProtoOATradeData(tradeData)
            {
                Volume = remainingVolume
            };

            var reducedPosition = position.Clone();
            reducedPosition.TradeData = reducedTradeData;
            reducedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusOpen;
            reducedPosition.UtcLastUpdateTimestamp = quoteTimestamp;

            positionsById[position.PositionId] = reducedPosition.Clone();
            resultPosition = reducedPosition;
        }
        else
        {
            var closedPosition = position.Clone();
            closedPosition.TradeData = new ProtoOATradeData(tradeData)
            {
                Volume = 0
            };
            closedPosition.PositionStatus = ProtoOAPositionStatus.PositionStatusClosed;
            closedPosition.UtcLastUpdateTimestamp = quoteTimestamp;

            positionsById.Remove(position.PositionId);
            // netPositionIdsBySymbol is only kept for netting accounts, so the entry is removed
            // only there.
            if (IsNettingAccount)
                netPositionIdsBySymbol.Remove(tradeData.SymbolId);

            resultPosition = closedPosition;
        }

        UpsertOrder(order);

        var deal = CreateDeal(
            orderId,
            position.PositionId,
            tradeData.SymbolId,
            closingSide,
            closeVolume,
            executionPrice,
            quoteTimestamp,
            closeDetail
        );

        dealHistory.Add(deal);

        return new ProtoOAExecutionEvent
        {
            ExecutionType = ProtoOAExecutionType.OrderFilled,
            Order = order,
            Position = resultPosition,
            Deal = deal
        };
    }

    /// <summary>
    /// Returns 0 when the position has no trade data or closedVolume is not positive, and throws if
    /// the symbol has no state. Profit is (closePrice - open price) × direction × native volume ×
    /// ContractMultiplier, converted to account currency, scaled by 10^moneyDigits and rounded away
    /// from zero. Example: a Buy opened at 1.1000 and closed at 1.1050, with native volume 1000 and
    /// multiplier 1, gives 5; with moneyDigits 2 that returns 500.
    /// </summary>
    private long CalculateRealizedProfit(ProtoOAPosition position, decimal closePrice, long closedVolume)
    {
        var tradeData = position.TradeData;
        if (tradeData is null)
            return 0;

        if (closedVolume <= 0)
            return 0;

        if (!symbolStates.TryGetValue(tradeData.SymbolId, out var instrument))
        {
            throw new InvalidDataException(
                $"{StringTable.StringAt92()}{tradeData.SymbolId}{StringTable.StringAt81()}{position.PositionId}{StringTable.StringAt91()}");
        }

        var direction = tradeData.TradeSide == ProtoOATradeSide.Buy
            ? 1m
            : -1m;

        var nativeVolume = instrument.QuantityContract.ConvertTransportToNative(closedVolume);
        var priceDelta = closePrice - (decimal)position.Price;
        var profitCurrencyAmount = priceDelta * direction * nativeVolume * instrument.QuantityContract.ContractMultiplier;

        var accountProfit = ConvertToAccountCurrency(
            instrument.ProfitCurrency,
            profitCurrencyAmount,
            GetCurrentTime());

        return (long)decimal.Round(
            accountProfit * GetScaleFactor(),
            0,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Returns false for an unknown symbol, or when conversion throws InvalidDataException or
    /// InvalidOperationException; any other exception propagates. accountAmount is 0 whenever false
    /// is returned.
    /// </summary>
    public bool TryConvertProfitToAccountCurrency(
            long symbolId,
            decimal amount,
            out decimal accountAmount)
    {
        accountAmount = 0;

        if (!symbolStates.TryGetValue(symbolId, out var instrument))
            return false;

        // When the currencies match ordinally, the amount passes through unchanged without needing
        // any quote.
        if (string.Equals(
                instrument.ProfitCurrency,
                accountCurrency,
                StringComparison.Ordinal))
        {
            accountAmount = amount;
            return true;
        }

        try
        {
            accountAmount = ConvertToAccountCurrency(
                instrument.ProfitCurrency,
                amount,
                GetCurrentTime());
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Converts through a configured route keyed by the (source, account) currency pair. The
    /// route's instrument is resolved to a symbol ID, its quote must be fresh enough, and the
    /// native engine applies the bid/ask, inverting when the route goes from quote to base. A
    /// missing route, a missing instrument or a stale quote each throw InvalidDataException.
    /// </summary>
    private decimal ConvertToAccountCurrency(
        string sourceCurrency,
        decimal sourceAmount,
        DateTime executionTimestampUtc)
    {
        if (string.Equals(sourceCurrency, accountCurrency, StringComparison.Ordinal))
            return sourceAmount;

        if (!conversionRoutes.TryGetValue(
                (sourceCurrency, accountCurrency),
                out var route))
        {
            throw new InvalidDataException(
                $"{StringTable.StringAt93()}{sourceCurrency}{StringTable.StringAt94()}{accountCurrency}{StringTable.StringAt95()}");
        }

        if (!instrumentsByName2.TryGetValue(
                route.InstrumentId,
                out var instrumentContract))
        {
            throw new InvalidDataException(
                StringTable.StringAt96() + route.Id + StringTable.StringAt97());
        }

        // GetOrCreateSymbolId lets a conversion instrument be quoted even when it is not one of
        // the traded symbols.
        var symbolId = GetOrCreateSymbolId(instrumentContract.SymbolName, instrumentContract);
        var quote = GetQuote(symbolId, executionTimestampUtc);

        // A quote stamped after the execution time, or older than MaxQuoteAge, is rejected.
        // Example: with MaxQuoteAge of 5 seconds, a quote at 12:00:00 fails for an execution at
        // 12:00:07.
        if (quote.TimestampUtc > executionTimestampUtc
            || executionTimestampUtc - quote.TimestampUtc > route.MaxQuoteAge)
        {
            throw new InvalidDataException(
                $"{StringTable.StringAt96()}{route.Id}{StringTable.StringAt98()}{executionTimestampUtc.ToString(StringTable.StringAt99())}{StringTable.StringAt100()}{route.MaxQuoteAge}{StringTable.StringAt91()}");
        }

        return NativeEngine.ConvertCurrencyAmount(
            sourceAmount,
            quote.Bid,
            quote.Ask,
            route.Direction == CurrencyConversionDirection.InverseQuoteToBase);
    }

    /// <summary>
    /// Returns 10^moneyDigits as a decimal by repeated multiplication, so moneyDigits 0 gives 1 and
    /// moneyDigits 2 gives 100.
    /// </summary>
    private decimal GetScaleFactor()
    {
        var multiplier = 1m;
        for (uint index = 0; index < moneyDigits; index++)
            multiplier *= 10m;

        return multiplier;
    }

    /// <summary>
    /// An order without trade data is treated as a Buy. Limit orders trigger when the price is at
    /// or better than the limit (a Buy when ask ≤ limit). Stop and StopLimit orders trigger when
    /// the price reaches the stop (a Buy when ask ≥ stop).
    /// </summary>
    private bool IsOrderTriggered(ProtoOAOrder order, Quote2 quote)
    {
        var side = order.TradeData?.TradeSide ?? ProtoOATradeSide.Buy;
        switch (order.OrderType)
        {
            case ProtoOAOrderType.Limit:
                return side == ProtoOATradeSide.Buy
                    ? quote.Ask <= (decimal)order.LimitPrice
                    : quote.Bid >= (decimal)order.LimitPrice;

            case ProtoOAOrderType.Stop:
                return side == ProtoOATradeSide.Buy
                    ? quote.Ask >= (decimal)order.StopPrice
                    : quote.Bid <= (decimal)order.StopPrice;

            case ProtoOAOrderType.StopLossTakeProfit:
            case ProtoOAOrderType.MarketRange:
                return false;

            // Only the stop price is tested here. The limit price of a StopLimit order plays no
            // part in this method.
            case ProtoOAOrderType.StopLimit:
                return side == ProtoOATradeSide.Buy
                    ? quote.Ask >= (decimal)order.StopPrice
                    : quote.Bid <= (decimal)order.StopPrice;

            default:
                return false;
        }
    }

    /// <summary>
    /// A non-positive LimitPrice means no limit constraint, so the check returns true. Otherwise it
    /// repeats the Limit test: a Buy needs ask ≤ limit and a Sell needs bid ≥ limit.
    /// </summary>
    private static bool IsLimitPriceReached(ProtoOAOrder order, Quote2 quote)
    {
        var side = order.TradeData?.TradeSide ?? ProtoOATradeSide.Buy;
        if (order.LimitPrice <= 0)
            return true;

        return side == ProtoOATradeSide.Buy
            ? quote.Ask <= (decimal)order.LimitPrice
            : quote.Bid >= (decimal)order.LimitPrice;
    }
}
