/*
 * Reconciles one broker order snapshot into the shared `orderIndex`, `pendingOrders` and
 * `alpacaOrderIds` maps by working out what the order is and recording it under a hashed numeric
 * id. `SyncOrder` first settles the order's protection state and carries labels across any
 * replacement. It then places the order in exactly one branch: a bracket or OTO entry with legs,
 * an OCO group, an already-known protective or closing order, or a plain tracked entry. Fills are
 * applied as each record is written. `HasReplacement` and `ResolveGroupKey` are read-only lookups
 * on the same index.
 */
using System;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
    : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
      ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource,
      IDisposable,
      ILiveBrokerMinuteBarStream,
      ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerLatestQuoteSource,
      ILiveBrokerCapabilityGate,
      ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerProtectionOrderSource,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedExitOrderProbe,
      ILiveBrokerProtectionResizePolicy
{
    private void SyncOrder(OrderSnapshot order, ProtectionState? knownState = null, bool isEntry = false)
    {
        if (UseCrypto)
            return;

        if (!IsCryptoSymbol(order.Symbol))
            return;

        var symbolId = ResolveSymbolId(order.Symbol);
        var orderId = HashOrderId(order.AlpacaOrderId);

        // State comes from the first source that has it: the caller's `knownState`, then the
        // `pendingOrders` cache, and only then `ResolveOrder`.
        ProtectionState state;
        if (knownState.HasValue)
            state = knownState.Value;
        else if (!pendingOrders.TryGetValue(orderId, out state))
            state = ResolveOrder(order, orderId);

        // When this order replaces one already in the index, the old record moves to the new
        // numeric id before any classification. The later branches then see it as the same order,
        // and its label and comment survive when the new snapshot lacks them.
        if (!string.IsNullOrWhiteSpace(order.ReplacesAlpacaOrderId)
            && orderIndex.TryGetOrderByAlpacaId(order.ReplacesAlpacaOrderId, out var replaced))
        {
            if (replaced.IsProtectiveOrder)
            {
                // The rebuilt state keeps the replaced record's label and comment and falls back
                // to the current state's. It marks the order closing and protective, and resets
                // `LinkedEntryOrderId` to 0 so the entry link below is not re-attempted.
                orderIndex.ReplaceOrder(replaced.NumericOrderId, orderId, order.AlpacaOrderId, order.ParentAlpacaOrderId);
                var replacedState = new ProtectionState(
                    !string.IsNullOrWhiteSpace(replaced.Label) ? replaced.Label : state.Label,
                    !string.IsNullOrWhiteSpace(replaced.Comment) ? replaced.Comment : state.Comment,
                    symbolId,
                    order.Side,
                    order.UpdatedAtUtc,
                    true,
                    true,
                    0L);
                pendingOrders[orderId] = replacedState;
                state = replacedState;
            }
            else if (orderIndex.TryGetEntry(replaced.NumericOrderId, out var replacedEntry))
            {
                // A replaced entry is relinked rather than replaced, so its entry bookkeeping
                // follows the new id; both protective flags are cleared.
                orderIndex.RelinkEntry(replaced.NumericOrderId, orderId, order.AlpacaOrderId);
                var relinkedState = new ProtectionState(
                    !string.IsNullOrWhiteSpace(replacedEntry.Label) ? replacedEntry.Label : state.Label,
                    !string.IsNullOrWhiteSpace(replacedEntry.Comment) ? replacedEntry.Comment : state.Comment,
                    symbolId,
                    order.Side,
                    order.UpdatedAtUtc,
                    false,
                    false,
                    0L);
                pendingOrders[orderId] = relinkedState;
                state = relinkedState;
            }
        }

        var orderClass = order.OrderClass?.Trim().ToLowerInvariant();

        // This attaches a protective order that names a known entry but is not yet attached to any
        // entry in the index. The group key is the order's own id when it is OCO or carries legs,
        // so its siblings share it; a lone stop or limit gets null.
        if (state.IsProtectiveOrder
            && state.LinkedEntryOrderId > 0
            && !orderIndex.TryGetEntryOrderId(orderId, out _)
            && orderIndex.TryGetEntry(state.LinkedEntryOrderId, out var linkedEntry))
        {
            var groupKey = string.Equals(orderClass, Resources.Messages.OcoOrderClass(), StringComparison.OrdinalIgnoreCase)
                || (order.Legs != null && order.Legs.Count > 0)
                    ? order.AlpacaOrderId
                    : null;
            orderIndex.AddProtectionOrder(linkedEntry.EntryOrderId, linkedEntry.EntryAlpacaOrderId, symbolId, order.Symbol, linkedEntry.Side,
                orderId, order.AlpacaOrderId, order.ParentAlpacaOrderId, linkedEntry.Label, linkedEntry.Comment, groupKey);
            pendingOrders[orderId] = state;
        }

        // Linked means the order is a child or protection of something else; such orders are never
        // recorded as entries below.
        var isLinked = !string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId)
            || orderIndex.TryGetEntryOrderId(orderId, out _)
            || (orderIndex.TryGetOrder(orderId, out var existing) && existing.IsProtectiveOrder)
            || state.IsProtectiveOrder;

        // Tracked means the order is one of this client's entries: flagged by the caller, carrying
        // the entry client-id prefix, or already recorded as an entry.
        var isTracked = isEntry
            || (order.ClientOrderId?.StartsWith(Resources.Messages.EntryClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false)
            || orderIndex.TryGetEntry(orderId, out _);

        // `orderClass` was trimmed and lower-cased above, and these checks use plain `==`, so they
        // are case-sensitive against the resource strings.
        var hasAttachedLegs = orderClass == Resources.Messages.BracketOrderClass()
            || orderClass == Resources.Messages.OtoOrderClass();

        // A tracked bracket or OTO parent is recorded as the entry, and each leg is registered as
        // protection under it. Only bracket legs share the parent's id as group key; OTO legs get
        // null.
        if (hasAttachedLegs && !isLinked && isTracked)
        {
            orderIndex.RecordEntry(orderId, order.AlpacaOrderId, symbolId, order.Symbol, (int)order.Side, state.Label, state.Comment);
            // A fill is applied when quantity is positive or the order is finished, so a
            // cancelled, unfilled order still records its finished flag with quantity 0.
            if (order.FilledQuantity > 0m || IsOrderFinished(order))
                orderIndex.ApplyFill(orderId, order.FilledQuantity, IsOrderFinished(order));

            if (order.Legs == null)
                return;

            var groupKey = string.Equals(orderClass, Resources.Messages.BracketOrderClass(), StringComparison.OrdinalIgnoreCase)
                ? order.AlpacaOrderId
                : null;

            foreach (var leg in order.Legs)
            {
                var legId = HashOrderId(leg.AlpacaOrderId);
                orderIndex.AddProtectionOrder(orderId, order.AlpacaOrderId, symbolId, order.Symbol, (int)order.Side,
                    legId, leg.AlpacaOrderId, order.AlpacaOrderId, state.Label, state.Comment, groupKey);
                if (leg.FilledQuantity > 0m || IsOrderFinished(leg))
                    orderIndex.ApplyFill(legId, leg.FilledQuantity, IsOrderFinished(leg));
                pendingOrders[legId] = new ProtectionState(state.Label, state.Comment, symbolId, leg.Side, leg.UpdatedAtUtc, true, true, 0L);
                // Only unfinished legs get an Alpaca id mapping; finished legs stay in the index
                // and pending state only.
                if (!IsOrderFinished(leg))
                    alpacaOrderIds[legId] = leg.AlpacaOrderId;
            }

            return;
        }

        if (orderClass == Resources.Messages.OcoOrderClass() && order.Legs != null)
        {
            // An OCO whose parent is already linked to an entry attaches every leg to that entry,
            // grouped under the OCO's own id.
            if (orderIndex.TryGetEntryOrderId(orderId, out var entryOrderId)
                && orderIndex.TryGetEntry(entryOrderId, out var entry))
            {
                foreach (var leg in order.Legs)
                {
                    var legId = HashOrderId(leg.AlpacaOrderId);
                    orderIndex.AddProtectionOrder(entryOrderId, entry.EntryAlpacaOrderId, symbolId, order.Symbol, entry.Side,
                        legId, leg.AlpacaOrderId, order.AlpacaOrderId, entry.Label, entry.Comment, order.AlpacaOrderId);
                    if (leg.FilledQuantity > 0m || IsOrderFinished(leg))
                        orderIndex.ApplyFill(legId, leg.FilledQuantity, IsOrderFinished(leg));
                    pendingOrders[legId] = new ProtectionState(entry.Label, entry.Comment, symbolId, leg.Side, leg.UpdatedAtUtc, true, true, 0L);
                    if (!IsOrderFinished(leg))
                        alpacaOrderIds[legId] = leg.AlpacaOrderId;
                }

                return;
            }

            // An OCO not tied to an entry is recorded only if it is recognised as protection, by
            // client-id prefix or an existing protective record; any other OCO is ignored.
            var isProtectionOrder = (order.ClientOrderId?.StartsWith(Resources.Messages.ProtectionClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false)
                || (orderIndex.TryGetOrder(orderId, out var protection) && protection.IsProtectiveOrder);
            if (!isProtectionOrder)
                return;

            var label = Resources.Messages.ProtectionLabelPrefix() + order.Symbol;
            var comment = Resources.Messages.ProtectionCommentPrefix() + order.Symbol;
            // The parent is recorded with no parent id and grouped under itself. Its label and
            // comment are built from the symbol because no entry exists to inherit them from.
            orderIndex.RecordProtectionOrder(orderId, order.AlpacaOrderId, symbolId, order.Symbol, null, order.AlpacaOrderId, label, comment);

            foreach (var leg in order.Legs)
            {
                var legId = HashOrderId(leg.AlpacaOrderId);
                // Each leg names the OCO as both parent and group, so the whole group resolves to
                // one key.
                orderIndex.RecordProtectionOrder(legId, leg.AlpacaOrderId, symbolId, order.Symbol, order.AlpacaOrderId, order.AlpacaOrderId, label, comment);
                if (leg.FilledQuantity > 0m || IsOrderFinished(leg))
                    orderIndex.ApplyFill(legId, leg.FilledQuantity, IsOrderFinished(leg));
                pendingOrders[legId] = new ProtectionState(label, comment, symbolId, leg.Side, leg.UpdatedAtUtc, true, true, 0L);
                if (!IsOrderFinished(leg))
                    alpacaOrderIds[legId] = leg.AlpacaOrderId;
            }

            return;
        }

        // An order already known as protective or closing only needs its fill and pending state
        // refreshed. The state keeps the record's flags rather than recomputing them.
        if (orderIndex.TryGetOrder(orderId, out var record)
            && (record.IsProtectiveOrder || record.IsClosingOrder))
        {
            if (order.FilledQuantity > 0m || IsOrderFinished(order))
                orderIndex.ApplyFill(orderId, order.FilledQuantity, IsOrderFinished(order));

            pendingOrders[orderId] = new ProtectionState(
                !string.IsNullOrWhiteSpace(record.Label) ? record.Label : state.Label,
                !string.IsNullOrWhiteSpace(record.Comment) ? record.Comment : state.Comment,
                symbolId,
                order.Side,
                order.UpdatedAtUtc,
                record.IsClosingOrder,
                record.IsProtectiveOrder,
                0L);
            return;
        }

        // What remains becomes a plain entry only if it is tracked, unlinked and not flagged
        // closing or protective. It must also not be OCO and not carry a protection or exit
        // client-id prefix.
        if (!isTracked
            || isLinked
            || state.IsClosingOrder
            || state.IsProtectiveOrder
            || string.Equals(orderClass, Resources.Messages.OcoOrderClass(), StringComparison.OrdinalIgnoreCase)
            || (order.ClientOrderId?.StartsWith(Resources.Messages.ProtectionClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false)
            || (order.ClientOrderId?.StartsWith(Resources.Messages.ExitClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return;
        }

        orderIndex.RecordEntry(orderId, order.AlpacaOrderId, symbolId, order.Symbol, (int)order.Side, state.Label, state.Comment);
        if (order.FilledQuantity > 0m || IsOrderFinished(order))
            orderIndex.ApplyFill(orderId, order.FilledQuantity, IsOrderFinished(order));
    }

    /// <summary>
    /// Returns false for an unknown id; otherwise true only when the record names a non-blank
    /// replacing order.
    /// </summary>
    private bool HasReplacement(long orderId)
    {
        return orderIndex.TryGetOrder(orderId, out var record)
            && !string.IsNullOrWhiteSpace(record.ReplacedByAlpacaOrderId);
    }

    /// <summary>
    /// The key is chosen in order: the record's OCO group key, the record's parent id, the
    /// snapshot's parent id, then `fallback`. For example, a record with no group key and parent
    /// "P" yields "P" even if the snapshot names another parent.
    /// </summary>
    private string? ResolveGroupKey(long orderId, OrderSnapshot order, string? fallback)
    {
        if (orderIndex.TryGetOrder(orderId, out var record))
        {
            if (!string.IsNullOrWhiteSpace(record.OcoGroupKey))
                return record.OcoGroupKey;

            if (!string.IsNullOrWhiteSpace(record.ParentAlpacaOrderId))
                return record.ParentAlpacaOrderId;
        }

        return string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId) ? fallback : order.ParentAlpacaOrderId;
    }
}
