/*
 * Builds and checks the simulated venue's protocol objects: trade data, positions and orders,
 * along with the stop-loss, take-profit and volume rules applied to them. Entry protection takes
 * one of two paths. ApplyEntryProtection stores relative distances on an order as whole ticks of
 * 1/100000. ResolveOrderProtection later turns those ticks back into distances and, through
 * ComputeProtectionPrices, into absolute prices around the market price. Position lookups go
 * through netPositionIdsBySymbol and then positionsById, and FindPosition feeds
 * ResolveNettingSide. BuildClosePositionDetail is the only method here that writes the venue's own
 * fields, raising balance and balanceVersion on every call.
 */
using WELVORO.Core.LiveBroker;
using App.Memory;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    private ProtoOATradeData CreateTradeData(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label,
        string? comment)
    {
        // A null, empty or whitespace-only label falls back to "welvoro-sim:" followed by the
        // account id.
        ProtoOATradeData trade = new()
        {
            SymbolId = symbolId,
            TradeSide = side,
            Volume = volume,
            Label = string.IsNullOrWhiteSpace(label)
                ? $"welvoro-sim:{AccountId}" : label
        };

        // A missing or whitespace-only comment falls back to the connection's provider id.
        trade.Comment = string.IsNullOrWhiteSpace(comment)
            ? connectionOptions.ProviderId
            : comment;

        return trade;
    }

    private ProtoOAPosition CreatePosition(
        long positionId,
        decimal price,
        long timestamp,
        ProtoOATradeData trade,
        double? stopLoss,
        double? takeProfit)
    {
        // The decimal price is narrowed to double for the wire. Every position built here starts
        // in the open status.
        ProtoOAPosition position = new ProtoOAPosition
        {
            PositionId = positionId,

            Price = (double)price,

            PositionStatus =
                ProtoOAPositionStatus.PositionStatusOpen,

            UtcLastUpdateTimestamp = timestamp,

            TradeData = trade
        };

        // Stop-loss and take-profit are assigned only when supplied. Otherwise the fields stay
        // unset, so their presence flags stay false.
        if (stopLoss.HasValue)
            position.StopLoss = stopLoss.Value;

        if (takeProfit.HasValue)
            position.TakeProfit = takeProfit.Value;

        return position;
    }

    private static ProtoOAOrder CreateOrder(
        long orderId,
        ProtoOAOrderType type,
        ProtoOAOrderStatus status,
        ProtoOATradeData trade,
        long timestamp,
        double? limitPrice,
        double? stopPrice,
        long? positionId)
    {
        ProtoOAOrder order = new ProtoOAOrder
        {
            OrderId = orderId,

            OrderType = type,

            OrderStatus = status,

            TradeData = trade,

            UtcLastUpdateTimestamp = timestamp
        };

        // Optional prices and the position link are set only when present. This keeps
        // HasStopLoss-style flags meaningful for readers such as ResolveOrderProtection.
        if (limitPrice.HasValue)
            order.LimitPrice = limitPrice.Value;

        if (stopPrice.HasValue)
            order.StopPrice = stopPrice.Value;

        if (positionId.HasValue)
            order.PositionId = positionId.Value;

        return order;
    }

    private ProtoOAPosition
        FindPosition(long symbolId)
    {
        // Returns null when the symbol has no net position id, or when that id is not in
        // positionsById.
        if (!netPositionIdsBySymbol.TryGetValue(symbolId, out long positionId))
            return null;

        // A mapped position must carry trade data for the same symbol, be open, and have positive
        // volume. Otherwise the two maps disagree and the method throws instead of returning a
        // stale position. Missing trade data also throws, because null never equals symbolId.
        ProtoOAPosition position;            if (!positionsById.TryGetValue(
                positionId,
                out position))
            return null;

        // Cross-protocol contract breach.
        if (position.TradeData?.SymbolId != symbolId
            || position.PositionStatus !=
               ProtoOAPositionStatus
                   .PositionStatusOpen
            || position.TradeData.Volume <= 0)
        {
            throw new InvalidDataException(
                $"Simulated position mapping is inconsistent: "
                + "symbol=" +
                symbolId +
                ", position=" +
                positionId +
                ".");
        }

        return position;
    }

    private ProtoOATradeSide
        ?                    ResolveNettingSide(
            long symbolId,
            ProtoOATradeSide currentSide,
            long requestedVolume)
    {
        // On hedging accounts the requested side is used as is. On netting accounts, an
        // opposite-side request is compared with the open volume. For example, with an open Buy of
        // 100000, a Sell of 40000 returns Buy (the position shrinks), a Sell of 100000 returns
        // null (flat), and a Sell of 150000 returns Sell (the position flips).
        if (!IsNettingAccount)
            return currentSide;

        ProtoOAPosition position =
            FindPosition(symbolId);

        ProtoOATradeData trade =
            position?.TradeData;

        if (trade == null)
            return currentSide;

        if (trade.TradeSide == currentSide)
            return currentSide;

        if (requestedVolume <
            trade.Volume)
        {
            return trade.TradeSide;
        }

        if (requestedVolume ==
            trade.Volume)
        {
            return null;
        }

        return currentSide;
    }

    private bool
        AreProtectionsWithinQuote(
            long symbolId,
            ProtoOATradeSide?
                side,
            Quote2 quote,
            double? stopLoss,
            double? takeProfit)
    {
        // With no protection requested there is nothing to check. A null side, as
        // ResolveNettingSide returns for a flattening order, fails any requested protection. So
        // does a symbol with no state.
        if (!stopLoss.HasValue
            && !takeProfit.HasValue)
        {
            return true;
        }

        if (!side.HasValue)
            return false;

        if (!symbolStates.TryGetValue(
                symbolId,
                out SimulatedSymbol
                    specification))
        {
            return false;
        }

        if (stopLoss.HasValue)
        {
            if (!IsPriceAligned(
                    stopLoss.Value,
                    specification))
            {
                return false;
            }

            // A buy stop must lie strictly below the bid, and a sell stop strictly above the ask.
            // For example, with bid 1.10000 and ask 1.10020, a buy stop at 1.10000 fails and one
            // at 1.09990 passes.
            if (side == ProtoOATradeSide
                    .Buy)
            {
                if ((decimal)
                    stopLoss.Value
                    >= quote.Bid)
                {
                    return false;
                }
            }
            else
            {
                if ((decimal)
                    stopLoss.Value
                    <= quote.Ask)
                {
                    return false;
                }
            }
        }

        if (takeProfit.HasValue)
        {
            if (!IsPriceAligned(
                    takeProfit.Value,
                    specification))
            {
                return false;
            }

            // A buy target must lie strictly above the ask, and a sell target strictly below the
            // bid. This is the mirror image of the stop-loss test above.
            if (side == ProtoOATradeSide
                    .Buy)
            {
                if ((decimal)
                    takeProfit.Value
                    <= quote.Ask)
                {
                    return false;
                }
            }
            else
            {
                if ((decimal)
                    takeProfit.Value
                    >= quote.Bid)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool
        IsPriceAligned(
            double price,
            SimulatedSymbol specification)
    {
        // NaN, infinities, zero and negative prices fail before the decimal conversion is tried.
        if (!double.IsFinite(price)
            || price <= 0d)
        {
            return false;
        }

        // Doubles beyond decimal's range throw OverflowException on the cast. That exception is
        // caught and reported as misaligned.
        try
        {
            decimal value =
                (decimal)price;

            // cTrader sends broker prices in its
            // configured digits.
            // We validate alignment at the adapter
            // boundary rather than rounding silently.
            return specification
                .PriceContract
                .IsAligned(value);
        }
        catch (
            OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only supplied values overwrite the position. A null leaves the existing stop-loss or
    /// take-profit untouched rather than clearing it.
    /// </summary>
    private static void
        ApplyPositionProtection(
            ProtoOAPosition position,
            double? stopLoss,
            double? takeProfit)
    {
        if (stopLoss.HasValue)
            position.StopLoss =
                stopLoss.Value;

        if (takeProfit.HasValue)
            position.TakeProfit =
                takeProfit.Value;
    }


    private void ApplyEntryProtection(
        long symbolId,
        ProtoOAOrder order,
        BrokerEntryProtection entryProtection)
    {
        // A null protection leaves the order without stop-loss or take-profit.
        if (entryProtection == null)
            return;

        // Guard against invalid command surfaces as
        // well as invalid command values.
        entryProtection.EnsureValid();

        SimulatedSymbol specification =
            GetSeries(symbolId);

        // Relative distances are stored as whole ticks via ToWireVolume, so 0.0015 becomes 150.
        // They are converted back to prices only when ResolveOrderProtection runs.
        if (entryProtection
                .Kind ==
            BrokerEntryProtectionKind
                .RelativeDistances)
        {
            if (entryProtection
                    .StopLoss
                    .HasValue)
            {
                order.RelativeStopLoss =
                    ToWireVolume(
                        entryProtection
                            .StopLoss
                            .Value);
            }

            if (entryProtection
                    .TakeProfit
                    .HasValue)
            {
                order.RelativeTakeProfit =
                    ToWireVolume(
                        entryProtection
                            .TakeProfit
                            .Value);
            }

            return;
        }

        // Kinds other than RelativeDistances and AbsolutePrices throw.
        if (entryProtection
                .Kind !=
            BrokerEntryProtectionKind
                .AbsolutePrices)
        {
            throw new
                InvalidDataException(
                    $"Unsupported entry-protection kind " +
                    $"{entryProtection.Kind}.");
        }

        // Absolute prices must already be aligned to the symbol's price contract. A misaligned
        // value throws instead of being rounded.
        if (entryProtection
                .StopLoss
                .HasValue)
        {
            if (specification.PriceContract
                    .IsAligned(
                        entryProtection
                    .StopLoss
                    .Value)
                == false)
            {
                throw new
                    InvalidDataException(
                        "WELVORO.Simulation accepted stop-loss " +
                        "does not satisfy its broker price " +
                        "contract.");
            }

            order.StopLoss =
                (double)
                entryProtection
                    .StopLoss
                    .Value;
        }

        if (entryProtection
                .TakeProfit
                .HasValue)
        {
            if (specification.PriceContract
                    .IsAligned(
                        entryProtection
                    .TakeProfit
                    .Value)
                == false)
            {
                throw new
                    InvalidDataException(
                        "WELVORO.Simulation accepted take-profit " +
                        "does not satisfy its broker price " +
                        "contract.");
            }

            order.TakeProfit =
                (double)
                entryProtection
                    .TakeProfit
                    .Value;
        }
    }

    private
        (
            double? StopLoss,
            double? TakeProfit)
        ComputeProtectionPrices(
            long symbolId,
            ProtoOATradeSide?
                side,
            decimal marketPrice,
            BrokerEntryProtection
                entryProtection)
    {
        // Absolute prices pass straight through as doubles. A relative kind with a null side
        // yields no protection.
        if (entryProtection ==
            null)
        {
            return (null, null);
        }

        entryProtection.EnsureValid();

        if (entryProtection
                .Kind ==
            BrokerEntryProtectionKind
                .AbsolutePrices)
        {
            return
                (
                    entryProtection
                        .StopLoss
                        .HasValue
                        ? (double?)
                        (double)
                        entryProtection
                            .StopLoss
                            .Value
                        : null,

                    entryProtection
                        .TakeProfit
                        .HasValue
                        ? (double?)
                        (double)
                        entryProtection
                            .TakeProfit
                            .Value
                        : null
                );
        }

        if (entryProtection
                .Kind !=
            BrokerEntryProtectionKind
                .RelativeDistances
            || !side.HasValue)
        {
            return (null, null);
        }

        SimulatedSymbol specification =
            GetSeries(symbolId);

        // A buy stop sits below the market price and a buy target above it; sells are the reverse.
        // For example, a buy at 1.10000 with distances 0.0015 and 0.0030 gives a stop of 1.09850
        // and a target of 1.10300. Decimal overflow throws OverflowException.
        decimal? simulatedStopLoss =
            entryProtection
                .StopLoss
                .HasValue
                ? (decimal?)
                (side == ProtoOATradeSide
                    .Buy
                    ? checked(
                        marketPrice -
                        entryProtection
                            .StopLoss
                            .Value)

                    : checked(
                        marketPrice +
                        entryProtection
                            .StopLoss
                            .Value))
                : null;

        decimal? simulatedTakeProfit =
            entryProtection
                .TakeProfit
                .HasValue
                ? (decimal?)
                (side == ProtoOATradeSide
                    .Buy
                    ? checked(
                        marketPrice +
                        entryProtection
                            .TakeProfit
                            .Value)

                    : checked(
                        marketPrice -
                        entryProtection
                            .TakeProfit
                            .Value))
                : null;

        // If either derived price is off the price contract, both results become NaN.
        // IsPriceAligned rejects NaN, so AreProtectionsWithinQuote will refuse a pair like this.
        if (simulatedStopLoss.HasValue
            && specification
                .PriceContract
                .IsAligned(
                    simulatedStopLoss.Value)
            == false)
        {
            return (double.NaN, double.NaN);
        }

        if (simulatedTakeProfit.HasValue
            && specification
                .PriceContract
                .IsAligned(
                    simulatedTakeProfit.Value)
            == false)
        {
            return (double.NaN, double.NaN);
        }

        return
            (
                (double?)
                simulatedStopLoss,

                (double?)
                simulatedTakeProfit
            );
    }

    private (double? StopLoss, double? TakeProfit)
        ResolveOrderProtection(ProtoOAOrder order,
          decimal marketPrice)
    {
        // Without relative fields, the order's absolute stop-loss and take-profit are returned as
        // they stand. Unset fields become null.
        if (!order.HasRelativeStopLoss
            && !order.HasRelativeTakeProfit)
        {
            return (
                order.HasStopLoss
                    ? (double?)order.StopLoss
                    : null,
                order.HasTakeProfit
                    ? (double?)order.TakeProfit
                    : null);
        }

        // Relative fields, when present, take precedence over any absolute ones. Ticks are divided
        // by 100000 to undo ToWireVolume, so 150 becomes 0.0015. They are then priced against the
        // supplied market price.
        BrokerEntryProtection protection =
            BrokerEntryProtection
                .RelativeDistances(
                    order.HasRelativeStopLoss
                        ? (decimal?)
                            order.RelativeStopLoss
                              / 100000m
                        : null,
                    order.HasRelativeTakeProfit
                        ? (decimal?)
                            order.RelativeTakeProfit
                              / 100000m
                        : null);

        return ComputeProtectionPrices(
            order.TradeData?.SymbolId ?? 0L,
            order.TradeData?.TradeSide,
            marketPrice,
            protection);
    }

    private static long
        ToWireVolume(decimal distance)
    {
        // Distances become whole ticks at 100000 per unit, so 0.0015 gives 150. A zero or negative
        // distance throws. So does a fractional tick count such as 0.000015, which gives 1.5, and
        // a count above long.MaxValue.
        decimal ticks =
            distance *
            100000m;

        if (distance <= decimal.Zero
            || ticks !=
               decimal.Truncate(ticks)
            || ticks > long.MaxValue)
        {
            throw new
                InvalidDataException(
                    "Simulated broker contract requires " +
                    "positive whole-tick relative protection.");
        }

        return (long)ticks;
    }

    private ProtoOAClosePositionDetail
        BuildClosePositionDetail(
            ProtoOAPosition position,
            decimal closePrice,
            long closedVolume)
    {
        // The realized profit is added to the running balance and the balance version is bumped,
        // both with overflow checking. Calling this twice for one close would count the profit
        // twice. Commission, swap and conversion fee are always reported as zero.
        long simulatedGrossProfit =
            CalculateRealizedProfit(
                position,
                closePrice,
                closedVolume);

        balance =
            checked(
                balance +
                simulatedGrossProfit);

        balanceVersion =
            checked(
                balanceVersion + 1);

        return new
            ProtoOAClosePositionDetail
        {
            EntryPrice =
                position.Price,

            ClosedVolume =
                closedVolume,

            GrossProfit =
                simulatedGrossProfit,

            Commission =
                0,

            Swap =
                0,

            PnlConversionFee =
                0,

            Balance =
                balance,

            BalanceVersion =
                balanceVersion,

            MoneyDigits =
                moneyDigits
        };
    }


    private bool

        IsVolumeValid(
            long symbolId,
            long quantity)
    {
        // Without quote/static symbol data,
        // do not accept a simulated order whose
        // quantity cannot be validated.
        if (!symbolStates.TryGetValue(
                symbolId,
                out SimulatedSymbol
                    specification))
        {
            return false;
        }

        if (quantity <= 0L)
            return false;

        LiveBrokerQuantityContract
            contract =
                specification
                    .QuantityContract;

        decimal nativeVolume =
            contract
                .ConvertTransportToNative(
                    quantity);

        if (nativeVolume <
            contract
                .MinimumQuantity)
        {
            return false;
        }

        if (nativeVolume >
            contract
                .MaximumQuantity)
        {
            return false;
        }

        // The quantity must sit on a whole step counted from the minimum. For example, with
        // minimum 0.01 and step 0.01, a quantity of 0.05 leaves remainder 0 and passes, while
        // 0.055 leaves 0.005 and fails.
        decimal ratio =
            (nativeVolume -
             contract
                 .MinimumQuantity)
            %
            contract
                .QuantityStep;

        return ratio ==
               decimal.Zero;
    }
}
