/*
 * Applies a share split or reverse split to one symbol's live execution state in two phases. The
 * first phase builds scaled copies of the net position or the hedge positions and their trade
 * rows, open orders, reference prices, protection levels and cached quotes, and throws on any
 * missing or inconsistent row before anything is written. The second phase writes every staged
 * copy back: positions through positionManager, and trades, orders, protections and quotes into
 * the partial class's dictionaries. After the writes it clears the symbol cache, publishes the
 * order and trade changes as one event, and reapplies protection levels.
 */
using System.Globalization;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager
{
    /// <summary>
    /// Scales live position, trade and open-order state of a symbol for a split or reverse split.
    /// Every adjustment is validated and collected before any state is replaced. A reverse split
    /// cancels the symbol's open orders. The order and trade mutations are published as one event.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The split ratio is non-positive or leaves the share count unchanged.</exception>
    /// <exception cref="NotSupportedException">Fractional retention was not explicitly selected.</exception>
    /// <exception cref="InvalidDataException">Required position, trade or order state is unavailable or inconsistent.</exception>
    /// <exception cref="InvalidOperationException">The effective time is not expressed in UTC.</exception>
    public IReadOnlyList<CorporateActionSplitAuditTarget> ApplyCorporateActionSplit(
        Symbol symbol,
        decimal splitFrom,
        decimal splitTo,
        CorporateActionPolicy policy,
        DateTime effectiveAtUtc)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(policy);
        // Only retention of fractional shares is handled. This check runs before the ratio check,
        // so a call with both a bad policy and a bad ratio reports NotSupportedException.
        if (policy.FractionalSharePolicy != CorporateActionFractionalSharePolicy.RetainFractionalShares)
            throw new NotSupportedException(
                $@"Corporate action fractional-share policy '{policy.FractionalSharePolicy}' is not implemented for symbol '{symbol}'.");
        // Rejects a zero or negative side and an identity ratio such as 3:3, which would leave
        // every quantity unchanged. The exception names splitFrom even when splitTo is the bad
        // value.
        if (splitFrom <= 0m || splitTo <= 0m || splitFrom == splitTo)
            throw new ArgumentOutOfRangeException(
                nameof(splitFrom), "The split ratio must be positive and must change the share count.");
        policy.Validate(symbol);
        EnsureCorporateActionPolicyApplies(symbol, policy);
        // The UTC check runs after the policy checks, and a DateTime of Unspecified kind is
        // rejected just like Local.
        if (effectiveAtUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("The corporate action effective time must be expressed in UTC.");

        // Audit rows follow capture order: hedge trades by id or the single net trade come first,
        // then orders by id.
        List<CorporateActionSplitAuditTarget> audit = [];
        // These staging lists are filled during capture and drained during the write phase.
        // Nothing in them touches live state before that.
        List<(Order Before, Order After)> orderMutations = [];
        List<(HedgePosition PreviousHedge, HedgePosition ScaledHedge, Trade PreviousTrade, Trade ScaledTrade)>
            tradeMutations = [];
        List<(Order Before, Order After)> cancellations = [];
        // TradeId is null for the symbol-level protection and holds the tradeProtections key for
        // per-trade entries. The same value is handed back to ApplyProtectionLevels at the end.
        List<(PositionProtection Original, decimal? StopLoss, decimal? TakeProfit, long? TradeId)> protections = [];
        List<(long OrderId, decimal ReferencePrice)> referencePriceUpdates = [];
        // Set only in net mode when the position is not flat. Its presence later decides whether
        // the net position and trade row are written.
        NativeCorporateActionSplitAdjustment? positionAdjustment = null;
        Trade? previousNetTrade = null;
        Trade? scaledNetTrade = null;

        // Capture every mutation before touching state. An invalid item aborts the entire
        // adjustment instead of leaving one row scaled while another is not.
        if (GetAccountingMode(symbol) == PositionAccountingMode.Hedging)
        {
            // Hedges are visited in id order, so their audit rows and trade events come out in a
            // stable sequence.
            foreach (HedgePosition previousHedge in positionManager.GetHedgePositions(symbol).OrderBy(static h => h.Id))
            {
                // Each hedge needs an open trade row under its own id with the same direction,
                // quantity and entry price. Any mismatch aborts the whole split before any write.
                if (!hedgeTrades.TryGetValue(previousHedge.Id, out Trade? previousTrade))
                    throw new InvalidDataException(
                        $@"Hedge position {previousHedge.Id} for symbol '{symbol}' has no matching bounded trade row.");
                if (previousTrade.Direction != previousHedge.Direction)
                    throw new InvalidDataException(
                        $@"Hedge/trade direction mismatch for symbol '{symbol}' and hedge position {previousHedge.Id}.");
                if (previousTrade.Quantity != previousHedge.Quantity ||
                    previousTrade.EntryPrice != previousHedge.EntryPrice)
                    throw new InvalidDataException(
                        $@"Hedge/trade quantity or entry-price mismatch for symbol '{symbol}' and hedge position {previousHedge.Id}.");
                if (!previousTrade.IsOpen)
                    throw new InvalidDataException(
                        $@"Hedge position {previousHedge.Id} for symbol '{symbol}' has no open trade row.");
                // Rejects a hedge whose current entry in the position manager no longer equals the
                // snapshot being enumerated.
                if (positionManager.GetHedgePosition(previousHedge.Id) != previousHedge)
                    throw new InvalidDataException(
                        $@"Hedge position {previousHedge.Id} changed while capturing a corporate-action snapshot.");
                ValidateTradeRow(previousTrade);
                NativeCorporateActionSplitAdjustment hedgeAdjustment = NativeEngine.ApplyCorporateActionSplit(
                    previousHedge.Quantity, previousHedge.EntryPrice, splitFrom, splitTo);
                // Hedge rows keep direction separately, so the scaled quantity must stay strictly
                // positive here, unlike the signed net quantity below.
                if (hedgeAdjustment.Quantity <= decimal.Zero || hedgeAdjustment.Price <= decimal.Zero)
                    throw new InvalidDataException(
                        $@"Corporate action split for symbol '{symbol}' produced an invalid hedge position state.");
                // The hedge and its trade row receive identical scaled values, so the equality
                // checked above still holds after the write.
                HedgePosition scaledHedge = previousHedge with
                {
                    Quantity = hedgeAdjustment.Quantity,
                    EntryPrice = hedgeAdjustment.Price,
                };
                Trade scaledHedgeTrade = previousTrade with
                {
                    Quantity = hedgeAdjustment.Quantity,
                    EntryPrice = hedgeAdjustment.Price,
                };
                tradeMutations.Add((previousHedge, scaledHedge, previousTrade, scaledHedgeTrade));
                audit.Add(new CorporateActionSplitAuditTarget(
                    "Trade",
                    previousHedge.Id.ToString(CultureInfo.InvariantCulture),
                    previousHedge.Quantity,
                    scaledHedge.Quantity,
                    previousHedge.EntryPrice,
                    scaledHedge.EntryPrice,
                    "scaled"));
            }
        }
        else
        {
            Position currentPosition = positionManager.GetPosition(symbol);
            // A flat position has nothing to scale and needs no trade row. Orders, protections and
            // quotes are still processed.
            if (!currentPosition.IsFlat)
            {
                if (!netTrades.TryGetValue(symbol, out previousNetTrade))
                    throw new InvalidDataException(
                        $@"Net corporate-action split for symbol '{symbol}' requires one bounded net trade row.");
                ValidateNetTradeRow(previousNetTrade, currentPosition, symbol);
                ValidateTradeRow(previousNetTrade);
                positionAdjustment = NativeEngine.ApplyCorporateActionSplit(
                    currentPosition.Quantity, currentPosition.AveragePrice, splitFrom, splitTo);
                NativeCorporateActionSplitAdjustment canonical = positionAdjustment.Value;
                // The net quantity may be signed, as the Math.Abs below shows, so only zero is
                // rejected. The trade row stores the absolute value, while the audit keeps the
                // signed one.
                if (canonical.Quantity == decimal.Zero)
                    throw new InvalidDataException(
                        $@"Corporate action split for symbol '{symbol}' produced an invalid position state.");
                if (canonical.Price <= decimal.Zero)
                    throw new InvalidDataException(
                        $@"Corporate action split for symbol '{symbol}' produced an invalid position state.");
                scaledNetTrade = previousNetTrade with
                {
                    Quantity = Math.Abs(canonical.Quantity),
                    EntryPrice = canonical.Price,
                };
                audit.Add(new CorporateActionSplitAuditTarget(
                    "Trade",
                    "net",
                    currentPosition.Quantity,
                    canonical.Quantity,
                    currentPosition.AveragePrice,
                    canonical.Price,
                    "scaled"));
            }
        }

        // For example, splitFrom 1 and splitTo 2 is a forward split, while splitFrom 10 and
        // splitTo 1 is a reverse split.
        bool reverseSplit = splitTo < splitFrom;
        // EnsureSplitCapacity is called only for forward splits, since a reverse split cancels the
        // orders instead of growing them.
        if (!reverseSplit)
            EnsureSplitCapacity(symbol);

        foreach (Order order in GetOpenOrders(symbol).OrderBy(static o => o.Id))
        {
            // Both checks run before the branch, so even an order about to be canceled must pass
            // them, or the whole split aborts.
            ValidateOpenOrder(order);
            OrderLifecycleValidator.ValidatePendingRecovery(order);
            // Sets the audit's original price: the limit price, else the stop price, else the fill
            // price. An open order with none of the three aborts every adjustment.
            decimal originalPrice = order.LimitPrice ?? order.StopPrice ?? order.FillPrice
                ?? throw new InvalidDataException(
                    $@"Open order {order.Id} has no price to adjust for a corporate-action split.");
            if (reverseSplit)
            {
                // A reverse split cancels every open order of the symbol.
                cancellations.Add((order, order.Cancel(effectiveAtUtc)));
                // A canceled order's audit row repeats its quantity and price on both sides.
                audit.Add(new CorporateActionSplitAuditTarget(
                    "Order",
                    order.Id.ToString(CultureInfo.InvariantCulture),
                    order.Quantity,
                    order.Quantity,
                    originalPrice,
                    originalPrice,
                    "canceledReverseSplit"));
                continue;
            }
            // Orders this helper rejects keep their state, get no audit row and are not canceled.
            if (!IsSplitAdjustableOrder(order))
                continue;
            // DoNotIncrease keeps the remaining quantity unchanged. Otherwise, for example,
            // remaining 15 with splitFrom 2 and splitTo 3 gives 15 * 3 / 2 = 22.5, which is passed
            // to RoundSplitQuantity.
            decimal remainingQuantity = order.DoNotIncrease
                ? order.RemainingQuantity
                : RoundSplitQuantity(order.RemainingQuantity * splitTo / splitFrom);
            // If the rounded remainder is zero, the order is staged for cancellation instead of
            // being kept with nothing left to fill.
            if (remainingQuantity == decimal.Zero)
            {
                cancellations.Add((order, order.Cancel(effectiveAtUtc)));
                audit.Add(new CorporateActionSplitAuditTarget(
                    "Order",
                    order.Id.ToString(CultureInfo.InvariantCulture),
                    order.RemainingQuantity,
                    decimal.Zero,
                    originalPrice,
                    originalPrice,
                    "canceledNoRemainingQuantity"));
                continue;
            }
            // The filled part is scaled through the native call only when the order has a fill
            // price. Otherwise the filled quantity becomes zero and the fill price null.
            NativeCorporateActionSplitAdjustment? filledAdjustment = order.FillPrice is { } pendingFillPrice
                ? NativeEngine.ApplyCorporateActionSplit(order.FilledQuantity, pendingFillPrice, splitFrom, splitTo)
                : null;
            decimal filledQuantity = filledAdjustment?.Quantity ?? decimal.Zero;
            // Quantity is rebuilt from the scaled filled part plus the scaled remainder rather
            // than scaled directly.
            decimal totalQuantity = filledQuantity + remainingQuantity;
            // Limit and stop prices are passed through NormalizePrice, while entry-protection
            // levels below are scaled without it.
            decimal? limitPrice = order.LimitPrice is { } limit
                ? NormalizePrice(symbol, ScaleSplitPrice(limit, splitFrom, splitTo))
                : null;
            decimal? stopPrice = order.StopPrice is { } stop
                ? NormalizePrice(symbol, ScaleSplitPrice(stop, splitFrom, splitTo))
                : null;
            EntryProtection? entryProtection = order.EntryProtection;

            // Entry protection in Distance mode is copied unchanged. Other modes get their
            // stop-loss and take-profit scaled, and a missing level stays null.
            Order scaledOrder = order with
            {
                Quantity = totalQuantity,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                FillPrice = filledAdjustment?.Price,
                FilledQuantity = filledQuantity,
                EntryProtection = entryProtection is null || entryProtection.Mode == EntryProtectionMode.Distance
                    ? order.EntryProtection
                    : entryProtection with
                    {
                        StopLoss = entryProtection.StopLoss is { } entryStop
                            ? ScaleSplitPrice(entryStop, splitFrom, splitTo)
                            : null,
                        TakeProfit = entryProtection.TakeProfit is { } entryTake
                            ? ScaleSplitPrice(entryTake, splitFrom, splitTo)
                            : null,
                    },
            };
            // The scaled order must pass the same pending-recovery check as the original, so an
            // inconsistent result aborts before any write.
            OrderLifecycleValidator.ValidatePendingRecovery(scaledOrder);
            orderMutations.Add((order, scaledOrder));
            // Zero is only the audit fallback when the scaled order carries no price at all.
            decimal scaledPrice = scaledOrder.LimitPrice ?? scaledOrder.StopPrice ?? scaledOrder.FillPrice ?? decimal.Zero;
            audit.Add(new CorporateActionSplitAuditTarget(
                "Order",
                order.Id.ToString(CultureInfo.InvariantCulture),
                order.Quantity,
                scaledOrder.Quantity,
                originalPrice,
                scaledPrice,
                "scaled"));
            // A stored reference price is scaled and normalized like the limit price and staged
            // for the write phase.
            if (orderReferencePrices.TryGetValue(order.Id, out decimal referencePrice))
                referencePriceUpdates.Add((
                    order.Id,
                    NormalizePrice(symbol, ScaleSplitPrice(referencePrice, splitFrom, splitTo))));
        }

        // The symbol-level protection is staged with a null TradeId and both levels scaled.
        if (positionProtections.TryGetValue(symbol, out PositionProtection? originalProtection))
        {
            protections.Add((
                originalProtection,
                originalProtection.StopLoss is { } stop
                    ? ScaleSplitPrice(stop, splitFrom, splitTo)
                    : null,
                originalProtection.TakeProfit is { } take
                    ? ScaleSplitPrice(take, splitFrom, splitTo)
                    : null,
                null));
        }
        // Only entries with at least one level are taken. The symbol is matched by value
        // equality.
        foreach (var protection in tradeProtections
            .Where(static kvp => kvp.Value.StopLoss is not null || kvp.Value.TakeProfit is not null)
            .Where(kvp => Equals(kvp.Value.Symbol, symbol))
            .OrderBy(static kvp => kvp.Key))
        {
            // Reuses the variable from the symbol-level lookup. Each entry is staged with its own
            // key as TradeId.
            originalProtection = protection.Value;
            protections.Add((
                originalProtection,
                originalProtection.StopLoss is { } stop
                    ? ScaleSplitPrice(stop, splitFrom, splitTo)
                    : null,
                originalProtection.TakeProfit is { } take
                    ? ScaleSplitPrice(take, splitFrom, splitTo)
                    : null,
                protection.Key));
        }

        QuoteSnapshot? scaledLastQuote = null;
        QuoteSnapshot? scaledPreviousQuote = null;
        // The previous quote is scaled only when a last quote also exists. Timestamps are kept as
        // they are.
        if (lastQuotes.TryGetValue(symbol, out QuoteSnapshot lastQuote))
        {
            scaledLastQuote = new QuoteSnapshot(
                lastQuote.Timestamp,
                ScaleSplitPrice(lastQuote.Bid, splitFrom, splitTo),
                ScaleSplitPrice(lastQuote.Ask, splitFrom, splitTo));
            if (previousQuotes.TryGetValue(symbol, out QuoteSnapshot previousQuote))
                scaledPreviousQuote = new QuoteSnapshot(
                    previousQuote.Timestamp,
                    ScaleSplitPrice(previousQuote.Bid, splitFrom, splitTo),
                    ScaleSplitPrice(previousQuote.Ask, splitFrom, splitTo));
        }

        // Every adjustment has been validated; replace the live state.
        if (positionAdjustment is { } adjustment)
        {
            // The position manager takes the signed quantity, then the net trade row is replaced,
            // re-indexed under the symbol and tracked. Both null-forgiving uses are valid because
            // the two values are set together with positionAdjustment.
            positionManager.SetPosition(symbol, adjustment.Quantity, adjustment.Price);
            ReplaceTrade(previousNetTrade!, scaledNetTrade!);
            netTrades[symbol] = scaledNetTrade!;
            TrackTrade(scaledNetTrade!);
        }
        // Each hedge is written together with its trade row and re-indexed in hedgeTrades under
        // the same hedge id.
        foreach (var mutation in tradeMutations)
        {
            positionManager.ReplaceHedgePosition(mutation.ScaledHedge);
            ReplaceTrade(mutation.PreviousTrade, mutation.ScaledTrade);
            hedgeTrades[mutation.ScaledHedge.Id] = mutation.ScaledTrade;
            TrackTrade(mutation.ScaledTrade);
        }
        foreach (var (before, after) in orderMutations)
        {
            ReplaceOrder(before, after);
            StoreOrder(before.Id, after);
        }
        // Canceled orders are released and dropped from trackedOrders but still stored under their
        // id in canceled form. The cancellation is recorded with the reason
        // "CorporateActionSplit".
        foreach (var (before, canceled) in cancellations)
        {
            ReleaseOrder(before, false);
            trackedOrders.Remove(before.Id);
            StoreOrder(before.Id, canceled);
            RecordOrderCancellation(before.Id, "CorporateActionSplit");
        }
        // Levels are overwritten in place on the original protection objects, so every holder of
        // those objects sees the new values.
        foreach (var protection in protections)
        {
            protection.Original.StopLoss = protection.StopLoss;
            protection.Original.TakeProfit = protection.TakeProfit;
        }
        foreach (var (orderId, updatedReferencePrice) in referencePriceUpdates)
            orderReferencePrices[orderId] = updatedReferencePrice;
        if (scaledLastQuote.HasValue)
            lastQuotes[symbol] = scaledLastQuote.Value;
        if (scaledPreviousQuote.HasValue)
            previousQuotes[symbol] = scaledPreviousQuote.Value;

        // The cache is cleared after all writes and before publishing, so handlers do not read
        // stale symbol data.
        InvalidateSymbolCache(symbol);
        // In the event, scaled orders are listed before cancellations.
        CorporateActionOrderMutation[] orderEvents = orderMutations
            .Select(static mutation => new CorporateActionOrderMutation(mutation.Before, mutation.After))
            .Concat(cancellations.Select(static mutation => new CorporateActionOrderMutation(mutation.Before, mutation.After)))
            .ToArray();
        // Capacity is one slot for each hedge mutation, plus one when a net trade was scaled. The
        // net trade is listed first.
        List<CorporateActionTradeMutation> tradeEvents =
            new(tradeMutations.Count + (scaledNetTrade is not null ? 1 : 0));
        if (scaledNetTrade is not null)
            tradeEvents.Add(new CorporateActionTradeMutation(previousNetTrade!, scaledNetTrade));
        tradeEvents.AddRange(tradeMutations.Select(static mutation =>
            new CorporateActionTradeMutation(mutation.PreviousTrade, mutation.ScaledTrade)));
        // The event is skipped when nothing changed, for example a flat net position with no
        // adjustable or reverse-split orders. The returned audit is then empty too.
        if (orderEvents.Length != 0 || tradeEvents.Count > 0)
            eventBus.Publish(new CorporateActionMutationEvent(
                symbol,
                reverseSplit ? "ReverseSplit" : "Split",
                policy.Version,
                GetExecutionAccountId(symbol),
                orderEvents,
                tradeEvents,
                effectiveAtUtc));

        // Protection levels are reapplied only after the event has been published, using the
        // scaled values staged earlier.
        foreach (var protection in protections)
            ApplyProtectionLevels(
                symbol, protection.TradeId, protection.StopLoss, protection.TakeProfit, false, false);

        return audit;
    }
}
