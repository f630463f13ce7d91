/*
 * Reconciles a live run's pending orders and broker positions against broker snapshots.
 * ResolvePendingOrderState decides from a broker order, or failing that from an applied target
 * position, whether a pending order can be marked filled in the engine. PruneLocalOrders moves
 * triggered local orders to Accepted once their target position has been reconciled.
 * TryReconcilePosition decides whether a broker position belongs to the run, using a per-broker
 * owner map from GetPositionOwners and a run tag read from the position comment by
 * TryParseCommentTag. GetRecoveryWindow widens the time window and run-id set used when recovering
 * history across chained runs.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Diagnostics;
using WELVORO.Core.Models;
using WELVORO.Core.Policy;
using WELVORO.Platform;
using WELVORO.Platform.Contracts;
using Google.Protobuf;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Messages = Localization.Messages;
namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Checks run in a fixed order: no engine, then protective intent, then the broker order
        /// snapshot, then the applied target position. Resolved is returned only when the engine
        /// accepts the fill; AwaitingPrice and Unread leave the order to be retried.
        /// </summary>
        private static PendingOrderBrokerState ResolvePendingOrderState(
            LiveSessionEntry run, Order order, TrackedOrder mapping,
            IReadOnlyDictionary<long, ProtoOAOrder> brokerOrders,
            DateTime currentMarketTime)
        {
            // Without an engine nothing can be marked filled, so the order waits.
            if (run.Engine == null)
                return PendingOrderBrokerState.AwaitingPrice;

            // Protective exit orders are never settled from broker entry state.
            if (order.Intent is OrderIntent.StopLoss or OrderIntent.TakeProfit)
                return PendingOrderBrokerState.NotFilled;

            // A matching broker order takes precedence; the position path below is only reached
            // when there is no order id or the snapshot lacks that order.
            if (mapping.CTraderOrderId is { } brokerOrderId &&
                brokerOrders.TryGetValue(brokerOrderId, out var brokerOrder))
            {
                var brokerStatus = brokerOrder.OrderStatus;
                var isFilledStatus = brokerStatus == ProtoOAOrderStatus.OrderStatusFilled;
                // Any executed volume counts as a fill even if the status is not Filled, so
                // partial fills are handled here.
                var isFilled = isFilledStatus || brokerOrder.ExecutedVolume > 0;

                if (!isFilled)
                {
                    // An unfilled order that was rejected, expired or cancelled is final
                    // (NotFilled); any other unfilled status stays Unread.
                    var isClosed = brokerStatus == ProtoOAOrderStatus.OrderStatusRejected ||
                                   brokerStatus == ProtoOAOrderStatus.OrderStatusExpired ||
                                   brokerStatus == ProtoOAOrderStatus.OrderStatusCancelled;
                    return isClosed
                        ? PendingOrderBrokerState.NotFilled
                        : PendingOrderBrokerState.Unread;
                }

                // Without a fill price the engine cannot be updated, so the order waits.
                var fillPrice = ExtractFillPrice(brokerOrder, null);
                if (!fillPrice.HasValue)
                    return PendingOrderBrokerState.AwaitingPrice;

                decimal? partialQuantity = null;
                // Partial quantity is only computed when the status is not Filled. Example: order
                // quantity 10, executed volume converting to 4 gives partial 4; if it converts to
                // 10 or more, partialQuantity stays null and the fill is treated as full.
                if (!isFilledStatus)
                {
                    var executedQuantity = GetQuantityContract(run).ConvertTransportToNative(brokerOrder.ExecutedVolume);
                    if (executedQuantity < order.Quantity)
                        partialQuantity = executedQuantity;
                }

                // A missing LastUpdateTimestamp cannot be backdated before submission.
                var brokerUpdateTime = ToUtc(brokerOrder.UtcLastUpdateTimestamp)
                                       ?? currentMarketTime;
                // Clamp so the fill never predates submission: a broker time of 12:00:01 with
                // submission at 12:00:03 becomes 12:00:03.
                if (brokerUpdateTime < order.SubmittedTime)
                    brokerUpdateTime = order.SubmittedTime;

                // A false result from the engine maps to AwaitingPrice so the order is tried again
                // on a later pass.
                return run.Engine.Orders.MarkPendingOrderFilledAfterAuthoritativePosition(
                    order.Id,
                    brokerUpdateTime,
                    fillPrice.Value,
                    partialQuantity)
                    ? PendingOrderBrokerState.Resolved
                    : PendingOrderBrokerState.AwaitingPrice;
            }

            // The fallback needs a mapped position id, that position among the applied target
            // positions, and PositionMatchesOrder agreeing; otherwise the state is still unknown.
            if (mapping.CTraderPositionId is not { } positionId ||
                !run.LiveTargetPositions.TryGetValue(positionId, out var appliedPosition) ||
                !PositionMatchesOrder(run, order, appliedPosition))
            {
                return PendingOrderBrokerState.Unread;
            }

            // This path allows no partial fill: the position's lots must convert to exactly the
            // order quantity and its entry price must be positive.
            if (GetQuantityContract(run).ConvertLotsToNative(appliedPosition.QuantityLots) != order.Quantity ||
                appliedPosition.EntryPrice <= 0m)
            {
                return PendingOrderBrokerState.AwaitingPrice;
            }

            // The position carries no update time, so the current market time is used as the fill
            // time.
            var applied = run.Engine.Orders.MarkPendingOrderFilledAfterAuthoritativePosition(
                order.Id,
                currentMarketTime,
                appliedPosition.EntryPrice,
                null);
            return applied
                ? PendingOrderBrokerState.Resolved
                : PendingOrderBrokerState.AwaitingPrice;
        }

        /// <summary>
        /// Only entries with status Triggered whose target position id is in reconciledPositionIds
        /// and in LiveTargetPositions are changed; all others are left as they are.
        /// </summary>
        private static void PruneLocalOrders(LiveSessionEntry run, IReadOnlySet<long> reconciledPositionIds)
        {
            if (run.PendingBrokerLocalOrders.IsEmpty)
                return;

            // One timestamp is shared by every entry updated in this pass.
            var now = DateTime.UtcNow;
            // Iterates a snapshot so entries can be written back into the dictionary during the
            // loop.
            var pending = run.PendingBrokerLocalOrders.ToArray();

            for (int i = 0; i < pending.Length; i++)
            {
                var entry = pending[i];
                var dto = entry.Value;
                if (!string.Equals(dto.Status, "Triggered", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (dto.TargetPositionId is not { } positionId ||
                    !reconciledPositionIds.Contains(positionId) ||
                    !run.LiveTargetPositions.ContainsKey(positionId))
                {
                    continue;
                }

                // A blank reason becomes "Resolved"; an existing reason is kept.
                var reason = string.IsNullOrWhiteSpace(dto.Reason) ? "Resolved" : dto.Reason;
                // Replaces the entry with a copy instead of mutating it; only Status, UpdatedAt
                // and Reason differ from the original.
                run.PendingBrokerLocalOrders[entry.Key] = new LiveLocalOrderDto
                {
                    LocalOrderId = dto.LocalOrderId,
                    TargetPositionId = dto.TargetPositionId,
                    Symbol = dto.Symbol,
                    OrderType = dto.OrderType,
                    Status = "Accepted",
                    TriggerPrice = dto.TriggerPrice,
                    QuantityLots = dto.QuantityLots,
                    CreatedAt = dto.CreatedAt,
                    UpdatedAt = now,
                    TriggeredAt = dto.TriggeredAt,
                    Source = dto.Source,
                    Reason = reason
                };
            }
        }

        /// <summary>
        /// Returns whether the position counts for this run, and may claim or release it in the
        /// shared owner map as a side effect.
        /// </summary>
        private bool TryReconcilePosition(LiveSessionEntry run, ProtoOAPosition position, bool allowClaim, bool isKnownOpen = false)
        {
            if (position.PositionId <= 0)
                return false;

            // Runs not sourced from this broker accept every position.
            if (!IsCTraderSource(NormalizeDataSource(run)))
                return true;

            isKnownOpen = isKnownOpen || IsPositionActive(run, position.PositionId);
            // Owners is null when no shared state exists or no account is configured.
            var owners = GetPositionOwners(run, true);
            var comment = position.TradeData?.Comment;

            // A position already held as authoritative is accepted without touching ownership,
            // unless authority recovery is pending.
            if (HasAuthoritativePositions(run) &&
                !IsAuthorityRecoveryPending(run) &&
                run.AuthoritativePositions.ContainsKey(position.PositionId))
            {
                return true;
            }

            // A tag naming another run id marks the position as belonging elsewhere.
            var hasRunTag = TryParseCommentTag(comment, Messages.ErrorText.ZI(), out var taggedRunId);
            var isForeignTag = hasRunTag &&
                               !string.Equals(taggedRunId, run.Id, StringComparison.OrdinalIgnoreCase);
            // A foreign-tagged position that is not known open is rejected; if this run had
            // recorded itself as owner, that claim is dropped and open positions are refreshed.
            if (isForeignTag && !isKnownOpen)
            {
                if (owners != null &&
                    owners.TryGetValue(position.PositionId, out var currentOwner) &&
                    string.Equals(currentOwner, run.Id, StringComparison.OrdinalIgnoreCase))
                {
                    owners.TryRemove(position.PositionId, out _);
                }

                RefreshOpenPositions(run, position.PositionId);
                return false;
            }

            // Without claim permission, an untagged position whose label names a local order this
            // run does not know is rejected; a label without an order id falls through.
            if (!allowClaim && !isKnownOpen && !hasRunTag)
            {
                var labelOrderId = ParseLocalOrderId(position.TradeData?.Label);
                if (labelOrderId is { } localOrderId &&
                    !run.LocalOrders.ContainsKey(localOrderId) &&
                    !run.OrderMappings.ContainsKey(localOrderId))
                {
                    return false;
                }
            }

            // With no owner map there is nothing to arbitrate, so the position is accepted.
            if (owners == null)
                return true;

            var hasMapping = run.OrderMappings.Values.Any(m => m.CTraderPositionId == position.PositionId);
            var localId = ParseLocalOrderId(position.TradeData?.Label);
            var hasLocalOrder = localId is { } id &&
                                (run.LocalOrders.ContainsKey(id) || run.OrderMappings.ContainsKey(id));

            if (allowClaim || isKnownOpen || hasMapping || hasLocalOrder)
            {
                // The update function returns the current owner, so an existing owner is kept and
                // only an absent entry is set to this run; true is returned either way.
                owners.AddOrUpdate(
                    position.PositionId,
                    run.Id,
                    static (_, currentOwner) => currentOwner);
                return true;
            }

            // Otherwise the position counts only if this run is already its recorded owner,
            // compared case-insensitively.
            if (!owners.TryGetValue(position.PositionId, out var existingOwner))
                return false;

            return string.Equals(existingOwner, run.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A shared broker key uses that shared state's map, or null if the state is missing;
        /// createIfMissing only affects the per-account map keyed "source:account", e.g. source S
        /// and account 42 give "S:42".
        /// </summary>
        private ConcurrentDictionary<long, string>? GetPositionOwners(
            LiveSessionEntry run,
            bool createIfMissing = true)
        {
            if (!string.IsNullOrWhiteSpace(run.SharedBrokerKey))
            {
                if (!sharedBrokerStates.TryGetValue(run.SharedBrokerKey, out var sharedState))
                    return null;

                return sharedState.BrokerPositionOwners;
            }

            var source = NormalizeDataSource(run);
            if (!IsCTraderSource(source))
                return null;

            var account = GetConfiguredCTraderAccountId(run);
            if (string.IsNullOrWhiteSpace(account))
                return null;

            var key = source + ":" + account;
            return createIfMissing
                ? PositionOwnersByBroker.GetOrAdd(key, static _ => new ConcurrentDictionary<long, string>())
                : (PositionOwnersByBroker.TryGetValue(key, out var owners) ? owners : null);
        }

        /// <summary>
        /// Splits the comment on ';', trims each part and splits at the first ':'. Example: "x:1;
        /// key:a:b" with key "key" yields "a:b". Parts with no colon, a leading colon or a trailing
        /// colon are skipped, and the first matching key wins.
        /// </summary>
        private static bool TryParseCommentTag(string? comment, string key, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(comment) || string.IsNullOrWhiteSpace(key))
                return false;

            var parts = comment.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var separator = part.IndexOf(':');
                if (separator <= 0 || separator == part.Length - 1)
                    continue;

                if (!string.Equals(part[..separator], key, StringComparison.OrdinalIgnoreCase))
                    continue;

                value = part[(separator + 1)..];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts five minutes before the run's start and moves earlier for any chained run whose
        /// stop boundary minus five minutes is sooner. Example: start 10:00 gives 09:55; a
        /// candidate stop at 09:40 gives 09:35, which wins.
        /// </summary>
        private (DateTime StartBoundaryUtc, HashSet<string> RunIds) GetRecoveryWindow(LiveSessionEntry run)
        {
            var startBoundaryUtc = run.StartedAt.AddMinutes(-5);
            // The run's own id is always included; ids compare case-insensitively.
            var runIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { run.Id };
            foreach (var candidateId in GetAllRunIds(run))
            {
                var (stopBoundaryUtc, chainedRunIds) = TradeAuditStore.GetRecoveryChainContext(candidateId);
                if (stopBoundaryUtc.HasValue)
                {
                    var candidateStartBoundaryUtc = stopBoundaryUtc.Value.AddMinutes(-5);
                    if (candidateStartBoundaryUtc < startBoundaryUtc)
                        startBoundaryUtc = candidateStartBoundaryUtc;
                }

                foreach (var chainedRunId in chainedRunIds)
                    runIds.Add(chainedRunId);
            }

            return (startBoundaryUtc, runIds);
        }
    }
}
