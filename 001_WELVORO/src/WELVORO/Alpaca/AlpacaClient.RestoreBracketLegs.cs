/*
 * Scans a snapshot list for leg-less orders that link to a parent, fetches each parent (following
 * its replacement chain) and, when that parent is filled and finished, registers its still-open
 * legs in orderIndex and appends them to the returned list. IDs collected from the input first go
 * into a case-insensitive ledger, so parents and legs that are already present are not added
 * twice. For each parent, the index updates run in a fixed order: relink the position, apply the
 * fill, read the entry, then register each leg. Crypto mode and empty input return the list
 * unchanged.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;
using OpenAPI;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private async Task<IReadOnlyList<OrderSnapshot>> RestoreMissingBracketLegsAsync(IReadOnlyList<OrderSnapshot> orders, CancellationToken cancellationToken)
    {
        // In crypto mode the input instance is returned as is, with no broker lookups.
        if (UseCrypto)
        {
            return orders;
        }

        if (orders.Count == 0)
        {
            return orders;
        }

        // queuedParents keeps pendingParents free of duplicates while preserving first-seen order.
        var queuedParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ledger = new OrderIdCollector { SeenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        // Counts how many leg-less orders point at each parent ID. A count of two or more later
        // excludes that parent.
        var replacementCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var pendingParents = new List<(string ParentId, long? PositionId)>();

        foreach (var order in orders)
        {
            // Every input order's IDs must be in the ledger before the second pass, because that
            // pass skips parents and legs already seen.
            CollectOrderIds(order, ref ledger);
        }

        foreach (var order in orders)
        {
            var orderClass = order.OrderClass?.Trim();
            var legs = order.Legs;
            // Only orders with an empty class or one of the two resource-defined classes are
            // candidates.
            if (!string.IsNullOrEmpty(orderClass)
                && !string.Equals(orderClass, Resources.Messages.CQ(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(orderClass, Resources.Messages.Eb(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Orders that already carry legs need nothing restored.
            if (legs != null && legs.Count > 0)
            {
                continue;
            }

            // Orders with no resolvable parent link cannot be traced back and are ignored.
            if (!TryGetOrderLinks(order, out var parentId, out var positionId))
            {
                continue;
            }

            replacementCounts[parentId] = replacementCounts.GetValueOrDefault(parentId) + 1;
            if (queuedParents.Add(parentId))
            {
                pendingParents.Add((parentId, positionId));
            }
        }

        if (pendingParents.Count == 0)
        {
            return orders;
        }

        List<OrderSnapshot>? merged = null;
        foreach (var (parentKey, positionId) in pendingParents)
        {
            // A parent whose ID already appears in the input is already represented, so it is not
            // fetched again.
            if (ledger.SeenKeys.Contains(parentKey))
            {
                continue;
            }

            // For example, if two leg-less orders both name parent P, the count is 2 and P is
            // skipped.
            if (replacementCounts.GetValueOrDefault(parentKey) >= 2)
            {
                continue;
            }

            OrderSnapshot? parent = null;
            try
            {
                var currentId = parentKey;
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var attempts = 0;
                // Follows the replacement chain for at most 8 hops. The visited set stops cycles.
                // Example: P is replaced by Q, and Q by R, where R is filled. The loop fetches P,
                // Q and R, then stops at R, leaving parent equal to R.
                while (!string.IsNullOrWhiteSpace(currentId) && attempts < 8 && visited.Add(currentId))
                {
                    attempts++;
                    parent = await GetOrderByIdAsync(currentId, cancellationToken).ConfigureAwait(false);
                    // The walk stops at a missing order, at an order that has any fill, or at one
                    // with no successor.
                    if (parent == null
                        || parent.FilledQuantity > 0m
                        || string.IsNullOrWhiteSpace(parent.ReplacedByAlpacaOrderId))
                    {
                        break;
                    }

                    currentId = parent.ReplacedByAlpacaOrderId;
                }
            }
            catch (AlpacaApiException ex)
            {
                // A failed fetch is logged and only this parent is skipped; the remaining parents
                // still run.
                logger?.LogWarning(ex, Resources.Messages.LE(), parentKey);
                continue;
            }

            var parentLegs = parent?.Legs;
            if (parent == null || parentLegs == null || parentLegs.Count <= 0)
            {
                continue;
            }

            // Only the first resource-defined class qualifies as a parent, even though leg-less
            // orders also accept the second one.
            if (!string.Equals(parent.OrderClass?.Trim(), Resources.Messages.CQ(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (parent.FilledQuantity <= 0m)
            {
                continue;
            }

            if (!IsOrderFinished(parent))
            {
                continue;
            }

            // If the position was recorded under a different hashed ID, such as an earlier link in
            // the chain, it is moved onto the resolved parent's ID.
            var parentOrderId = HashOrderId(parent.AlpacaOrderId);
            if (positionId.HasValue && positionId.Value != parentOrderId)
            {
                orderIndex.RelinkEntry(positionId.Value, parentOrderId, parent.AlpacaOrderId);
            }

            orderIndex.ApplyFill(parentOrderId, parent.FilledQuantity, true);
            orderIndex.TryGetEntry(parentOrderId, out BracketOrder? bracket);

            foreach (var leg in parent.Legs)
            {
                if (IsOrderFinished(leg))
                {
                    continue;
                }

                // Add both checks for and reserves the leg ID, which prevents duplicates across
                // parents.
                if (!ledger.SeenKeys.Add(leg.AlpacaOrderId))
                {
                    continue;
                }

                // The copy is attached to the resolved parent and gets the first class when its
                // own is blank.
                var restored = leg with
                {
                    ParentAlpacaOrderId = parent.AlpacaOrderId,
                    OrderClass = string.IsNullOrWhiteSpace(leg.OrderClass) ? Resources.Messages.CQ() : leg.OrderClass,
                };

                var legOrderId = HashOrderId(restored.AlpacaOrderId);
                // If the leg replaces an order the index already knows, that record is repointed
                // to the leg's new hashed ID.
                if (!string.IsNullOrWhiteSpace(restored.ReplacesAlpacaOrderId)
                    && orderIndex.TryGetOrderByAlpacaId(restored.ReplacesAlpacaOrderId, out OrderRecord? replaced))
                {
                    orderIndex.ReplaceOrder(replaced.NumericOrderId, legOrderId, restored.AlpacaOrderId, parent.AlpacaOrderId);
                }

                var symbolId = ResolveSymbolId(restored.Symbol);
                // The side from the index entry is preferred; otherwise the parent's side is used.
                var side = bracket != null ? bracket.Side : (int)parent.Side;
                orderIndex.AddProtectionOrder(parentOrderId, parent.AlpacaOrderId, symbolId, restored.Symbol, side, legOrderId, restored.AlpacaOrderId, parent.AlpacaOrderId, bracket?.Label, bracket?.Comment, parent.AlpacaOrderId);
                TrackOrderWithLegs(restored);

                // The input list is copied only once, when the first leg is restored.
                merged ??= new List<OrderSnapshot>(orders);
                merged.Add(restored);
            }
        }

        // If nothing was restored, the original list instance is returned.
        return merged ?? orders;
    }
}
