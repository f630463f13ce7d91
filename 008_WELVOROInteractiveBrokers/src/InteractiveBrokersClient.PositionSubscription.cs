/*
 * Matches incoming execution payloads to tracked positions and keeps a per-order cache of
 * protected orders in line with the volume the broker reports. It also requests order details for
 * positions and their linked protection orders. On the execution path, the position is found by a
 * key read from the payload, and a mismatched symbol, side or native order id is rejected. The
 * order is then either cached or amended. Subscription fetches the open-order list once and
 * requests individually only the orders that list lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
                                               ILiveBrokerAccountValuesSource,
                                               ILiveBrokerEquityHistorySource,
                                               IInteractiveBrokersClient,
                                               IDisposable,
                                               IInteractiveBrokersProtectedOrders,
                                               ILiveBrokerPositionProtectionCapabilities,
                                               ILiveBrokerPositionUnrealizedPnlSource,
                                               ILiveBrokerProtectionOrderSource,
                                               ILiveBrokerNativeProtectionExecutionSource,
                                               ILiveBrokerExecutionFeeSource,
                                               ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
                                               ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
                                               ILiveBrokerOwnedExitOrderProbe,
                                               ILiveBrokerProtectionResizePolicy,
                                               ILiveBrokerCapabilityGate
{
    private async Task ParseExecutionAsync(JsonElement payload, long symbolId, long orderId, long volume, ProtoOATradeSide side, PositionSnapshot symbol)
    {
        // The key is read from the payload under either of two candidate property names.
        string key = ReadOptionalString(payload, new[] { Resources.Messages.FI(), Resources.Messages.Fi() });
        // A missing key, or a key for an untracked position, makes the method return quietly, so
        // unknown executions are ignored.
        if (key == null || !positionsByKey.TryGetValue(key, out var order))
        {
            return;
        }

        long? nativeOrderId = order.NativeOrderId;
        // The native order id only has to match when the position already has one; without one,
        // any orderId is accepted.
        if (order.SymbolId != symbolId
            || order.Side != (int)side
            || (nativeOrderId.HasValue && nativeOrderId.Value != orderId))
        {
            throw new InvalidDataException($"{Resources.Messages.Fy()}{orderId}{Resources.Messages.Ov()}{key}{Resources.Messages.aE()}");
        }

        long? lotSize = ComputeLotSize(order, symbol);
        // This is a lifted comparison, so a null lot size never equals volume and triggers both
        // this warning and the later volume override.
        if (lotSize != volume)
        {
            logger?.LogWarning(Resources.Messages.OW(), orderId, key, volume, lotSize);
        }

        // Resolved positions are cached as protected orders, and TryAdd leaves any existing entry
        // for this orderId unchanged. Unresolved positions are passed to AmendVolumeAsync instead.
        if (!order.Unresolved)
        {
            orderCache.TryAdd(orderId, ToProtectedOrder(order));
        }
        else
        {
            await AmendVolumeAsync(order, orderId).ConfigureAwait(false);
        }

        // After either branch, the cached Volume becomes the reported volume when volume digits or
        // lot size disagree. For example, with lotSize 100 and volume 90, the entry ends with
        // Volume 90.
        if ((ResolveVolumeDigits(order, symbol) != symbol.VolumeDigits || lotSize != volume)
            && orderCache.TryGetValue(orderId, out var cached))
        {
            orderCache[orderId] = cached with { Volume = volume };
        }
    }

    private async Task SubscribePositionsAsync(IEnumerable<long> positionIds, CancellationToken cancellationToken)
    {
        IReadOnlyList<ProtoOAOrder> openOrders = await GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
        HashSet<long> openOrderIds = openOrders.Select(order => order.OrderId).ToHashSet();

        // Duplicate and non-positive ids are dropped before any request is made.
        foreach (long positionId in positionIds.Distinct().Where(id => id > 0))
        {
            if (!openOrderIds.Contains(positionId))
            {
                await GetOrderAsync(positionId, cancellationToken).ConfigureAwait(false);
            }

            // Linked protection orders missing from the open list are fetched one at a time,
            // awaiting each call in turn.
            foreach (long orderId in orderLinkStore.GetProtectionOrderIds(positionId))
            {
                if (!openOrderIds.Contains(orderId))
                {
                    await GetOrderAsync(orderId, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
