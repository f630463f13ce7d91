/*
 * Lists the still-working stop and limit orders for one symbol that this client counts as its own
 * protection, and returns nothing in crypto mode. It gathers the symbol's order snapshots and
 * drops finished, replaced, priceless or fully filled ones. An order is then kept only if
 * something marks it as owned: its client id, its bracket class, a bracket parent, or pending or
 * indexed protective state. Parent and replacement chains are followed to decide whether the
 * protected entry has filled. Survivors become LiveBrokerProtectionOrder values, sorted newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId)
    {
        // Crypto mode, and a non-positive or unknown symbol id below, both return an empty array
        // rather than null.
        if (UseCrypto)
        {
            return Array.Empty<LiveBrokerProtectionOrder>();
        }

        if (symbolId <= 0L || !symbolEntries.TryGetValue(symbolId, out SymbolEntry state))
        {
            return Array.Empty<LiveBrokerProtectionOrder>();
        }

        string ticker = state.Symbol.Ticker;
        // Keys are hashed Alpaca order ids, which is why parent ids are passed through HashOrderId
        // before lookups in this map.
        Dictionary<long, OrderSnapshot> byAlpacaOrderId = CollectSymbolOrders(ticker);
        // Submission and update times travel with each order only so the final sort can use them.
        List<(DateTime SubmittedAtUtc, DateTime UpdatedAtUtc, LiveBrokerProtectionOrder Order)> candidates = new List<(DateTime, DateTime, LiveBrokerProtectionOrder)>();
        foreach ((long ownerAlpacaOrderId, OrderSnapshot ownerDto) in byAlpacaOrderId)
        {
            if (IsOrderFinished(ownerDto))
            {
                continue;
            }

            // An order whose index record names a replacement has been superseded, so only the
            // newer version is reported.
            if (orderIndex.TryGetOrder(ownerAlpacaOrderId, out OrderRecord? ownerRecord) && !string.IsNullOrWhiteSpace(ownerRecord.ReplacedByAlpacaOrderId))
            {
                continue;
            }

            // An order with neither a stop nor a limit price cannot act as protection.
            if (!(ownerDto.StopPrice > 0m) && !(ownerDto.LimitPrice > 0m))
            {
                continue;
            }

            // The remaining quantity is clamped at zero. For example, quantity 10 with 4 filled
            // leaves 6, and an overfill gives 0, which is skipped.
            decimal remaining = Math.Max(0m, ownerDto.Quantity - ownerDto.FilledQuantity);
            if (remaining <= 0m)
            {
                continue;
            }

            string? ownerClass = ownerDto.OrderClass?.Trim().ToLowerInvariant();
            // A positive result is treated as the root entry id; zero or less means no root was
            // found.
            long protectiveAlpacaOrderId = ResolveRootOrderId(ownerAlpacaOrderId, ownerDto, byAlpacaOrderId);
            bool isStandalone = protectiveAlpacaOrderId <= 0L && string.IsNullOrWhiteSpace(ownerDto.ParentAlpacaOrderId);
            // Linked or chained orders with no root and no parent have nothing to protect and are
            // dropped.
            if (isStandalone && (ownerClass == Resources.Messages.LinkedOrderClass() || ownerClass == Resources.Messages.ChainedOrderClass()))
            {
                continue;
            }

            OrderSnapshot? parent = null;
            if (!string.IsNullOrWhiteSpace(ownerDto.ParentAlpacaOrderId) && byAlpacaOrderId.TryGetValue(HashOrderId(ownerDto.ParentAlpacaOrderId), out OrderSnapshot? parentDto))
            {
                parent = parentDto;
            }

            string? parentClass = parent?.OrderClass?.Trim().ToLowerInvariant();

            // Without a root, ownership must come from one of these: the owned client-id prefix,
            // the order's own bracket class, a bracket parent that has the prefix or is a pending
            // protective order, or pending or indexed protective state for this order.
            if (protectiveAlpacaOrderId <= 0L)
            {
                bool isOwned = (ownerDto.ClientOrderId?.StartsWith(Resources.Messages.OwnedClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false)
                    || string.Equals(ownerClass, Resources.Messages.BracketOrderClass(), StringComparison.OrdinalIgnoreCase)
                    || (parent != null
                        && string.Equals(parentClass, Resources.Messages.BracketOrderClass(), StringComparison.OrdinalIgnoreCase)
                        && ((parent.ClientOrderId?.StartsWith(Resources.Messages.OwnedClientOrderIdPrefix(), StringComparison.OrdinalIgnoreCase) ?? false)
                            || (pendingOrders.TryGetValue(HashOrderId(parent.AlpacaOrderId), out ProtectionState parentState) && parentState.IsProtectiveOrder)))
                    || (pendingOrders.TryGetValue(ownerAlpacaOrderId, out ProtectionState ownerState) && ownerState.IsProtectiveOrder)
                    || (orderIndex.TryGetOrder(ownerAlpacaOrderId, out OrderRecord? ownedRecord) && ownedRecord.IsProtectiveOrder);
                if (!isOwned)
                {
                    continue;
                }
            }

            bool parentIsOwned = false;
            OrderSnapshot? chainParent = null;
            if (!string.IsNullOrWhiteSpace(ownerDto.ParentAlpacaOrderId))
            {
                string? chainId = ownerDto.ParentAlpacaOrderId;
                HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The walk follows parent and replacement links for at most 8 hops, and the
                // visited set stops cycles. It ends early once an indexed record in the chain is
                // protective.
                for (int hops = 0; hops < 8; hops++)
                {
                    if (string.IsNullOrWhiteSpace(chainId) || !visited.Add(chainId))
                    {
                        break;
                    }

                    long chainKey = HashOrderId(chainId);
                    if (orderIndex.TryGetOrder(chainKey, out OrderRecord? chainRecord) && chainRecord.IsProtectiveOrder)
                    {
                        parentIsOwned = true;
                        break;
                    }

                    chainParent = byAlpacaOrderId.TryGetValue(chainKey, out OrderSnapshot? chainDto) ? chainDto : null;
                    // The snapshot's replacement id is preferred, and the index record's is used
                    // only when the snapshot has none.
                    string? nextId = !string.IsNullOrWhiteSpace(chainParent?.ReplacedByAlpacaOrderId) ? chainParent!.ReplacedByAlpacaOrderId : chainRecord?.ReplacedByAlpacaOrderId;
                    if (string.IsNullOrWhiteSpace(nextId))
                    {
                        break;
                    }

                    chainId = nextId;
                }
            }

            if (!parentIsOwned)
            {
                if (chainParent != null)
                {
                    if (!string.Equals(chainParent.OrderClass?.Trim(), Resources.Messages.BracketOrderClass(), StringComparison.OrdinalIgnoreCase))
                    {
                        // A finished parent counts as unfilled only with zero fill, while a
                        // working parent counts as unfilled until completely filled. For example,
                        // a working parent with quantity 10 and 10 filled keeps the child, but 5
                        // filled skips it.
                        bool parentNotFilled = IsOrderFinished(chainParent) ? chainParent.FilledQuantity <= 0m : chainParent.FilledQuantity < chainParent.Quantity;
                        if (parentNotFilled)
                        {
                            continue;
                        }
                    }
                }
                else if (string.Equals(ownerDto.RawStatus, Resources.Messages.HeldStatus(), StringComparison.OrdinalIgnoreCase)
                    && (ownerClass == Resources.Messages.LinkedOrderClass() || ownerClass == Resources.Messages.ChainedOrderClass())
                    && protectiveAlpacaOrderId > 0L
                    && orderIndex.TryGetOrder(protectiveAlpacaOrderId, out OrderRecord? rootRecord))
                {
                    // For a held linked or chained child with an indexed root, an unfilled root is
                    // followed along its replacements. The set guards against loops. The child is
                    // skipped if the last root reached still has no fill.
                    HashSet<string> seenReplacements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (rootRecord.FilledQuantity <= 0m
                        && !string.IsNullOrWhiteSpace(rootRecord.ReplacedByAlpacaOrderId)
                        && seenReplacements.Add(rootRecord.ReplacedByAlpacaOrderId)
                        && orderIndex.TryGetOrderByAlpacaId(rootRecord.ReplacedByAlpacaOrderId, out OrderRecord? replacement))
                    {
                        rootRecord = replacement;
                    }

                    if (rootRecord.FilledQuantity <= 0m)
                    {
                        continue;
                    }
                }
            }

            string? label = null;
            // The label comes from the bracket entry first, then from pending protection. It later
            // decides the algorithm-order flag.
            if (protectiveAlpacaOrderId > 0L)
            {
                if (orderIndex.TryGetEntry(protectiveAlpacaOrderId, out BracketOrder? entry))
                {
                    label = entry.Label;
                }
                else if (pendingOrders.TryGetValue(protectiveAlpacaOrderId, out ProtectionState protection))
                {
                    label = protection.Label;
                }
            }

            ProtoOAOrderType orderType = ownerDto.OrderType;
            // Stop and StopLimit orders report only their stop price, and plain Limit orders
            // report only their limit price. Other types yield neither value and are skipped.
            bool isStopOrder = orderType == ProtoOAOrderType.Stop || orderType == ProtoOAOrderType.StopLimit;
            decimal? stopLoss = isStopOrder && ownerDto.StopPrice > 0m ? ownerDto.StopPrice : null;
            decimal? takeProfit = ownerDto.OrderType == ProtoOAOrderType.Limit && ownerDto.LimitPrice > 0m ? ownerDto.LimitPrice : null;
            if (!stopLoss.HasValue && !takeProfit.HasValue)
            {
                continue;
            }

            // The remaining quantity is converted to nano units, and the root id is passed as null
            // when none was resolved.
            candidates.Add((ownerDto.SubmittedAtUtc, ownerDto.UpdatedAtUtc, new LiveBrokerProtectionOrder(ownerAlpacaOrderId, symbolId, ownerDto.Side == ProtoOATradeSide.Buy, ToNanoUnits(remaining), stopLoss, takeProfit, protectiveAlpacaOrderId > 0L ? protectiveAlpacaOrderId : null, BrokerOrderLabelRules.IsAlgorithmOrderLabel(label))));
        }

        // Sorting is by submission time, newest first, then by update time, then by higher order
        // id, so ties resolve deterministically.
        return candidates.OrderByDescending(x => x.SubmittedAtUtc).ThenByDescending(x => x.UpdatedAtUtc).ThenByDescending(x => x.Order.OrderId).Select(x => x.Order).ToArray();
    }
}
