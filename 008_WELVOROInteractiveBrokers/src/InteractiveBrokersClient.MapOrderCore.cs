/*
 * Turns one JSON order payload into a ProtoOAOrder and records it in the client's order state. It
 * returns null when the payload has no positive order id, when an order that is not already known
 * belongs to another account or lacks a position id, or when the contract is not a supported
 * asset. Inconsistent data throws InvalidDataException. The order counts as known if
 * trackedOrders, orderCache, orderLinkStore or a position in positionsByKey refers to it. Once the
 * payload passes these checks, the method updates orderCache, builds the order, passes executions
 * to ParseExecutionAsync, registers the client id and hands a TrackedOrderSnapshot to TrackOrder,
 * in that order.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerAccountPositions, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerAccountValuesSource, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerEquityHistorySource, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Only GetContractAsync receives the cancellation token. Every return of null happens before
    /// any shared state is written.
    /// </summary>
    private async Task<ProtoOAOrder?> MapOrderCoreAsync(JsonElement payload, CancellationToken cancellation)
    {
        var request = new OrderRequestContext();
        request.NativeId = ReadOptionalLong(payload, new[] { Resources.Messages.dz(), Resources.Messages.Fz() });
        var positionId = ReadOptionalLong(payload, new[] { Resources.Messages.DG(), Resources.Messages.Dg(), Resources.Messages.DH() });
        // A missing, zero or negative id ends the mapping before anything else is read.
        if (!request.NativeId.HasValue || request.NativeId.Value <= 0L)
            return null;

        var orderId = request.NativeId.Value;
        var rawStatus = ReadOptionalString(payload, new[] { Resources.Messages.dI(), Resources.Messages.di() });
        request.ClientId = ReadOptionalString(payload, new[] { Resources.Messages.FI(), Resources.Messages.Fi(), Resources.Messages.fS() });
        var parentIdText = ReadOptionalString(payload, new[] { Resources.Messages.fs(), Resources.Messages.fT(), Resources.Messages.ft(), Resources.Messages.fU() });
        // Anything that is not a positive integer becomes null, so "0", "-3" or "abc" leave the
        // order without a parent.
        long? parentOrderId = long.TryParse(parentIdText, out var parentId) && parentId > 0L ? parentId : null;
        var totalQuantity = ReadRequiredDecimal(payload, new[] { Resources.Messages.dL(), Resources.Messages.dk(), Resources.Messages.dl() });

        // At this point request holds only NativeId and ClientId, so those are the only fields
        // MatchesOrder can compare against each position.
        var isKnownOrder = trackedOrders.ContainsKey(orderId)
            || orderCache.ContainsKey(orderId)
            || orderLinkStore.TryGetLink(orderId, out OrderBracket _)
            || orderLinkStore.TryGetEntryIdForClose(orderId, out long _)
            || positionsByKey.Values.Any(request.MatchesOrder);
        if (!isKnownOrder && !IsOwnAccount(payload))
            return null;
        // Without a position id, an order that is not known is skipped, while a known order is
        // treated as corrupt data and throws.
        if (!positionId.HasValue || positionId.Value <= 0L)
        {
            if (!isKnownOrder)
                return null;
            throw new InvalidDataException(Resources.Messages.ny());
        }

        var contract = await GetContractAsync(positionId.Value, cancellation);
        if (!IsSupportedAsset(contract))
            return null;

        var side = ParseTradeSide(ReadOptionalString(payload, new[] { Resources.Messages.dG(), Resources.Messages.dg() }));
        var label = ReadOptionalString(payload, new[] { Resources.Messages.fK(), Resources.Messages.fk(), Resources.Messages.nw() });
        // A parsed type makes the stop-loss read required and reads prices through
        // ReadOptionalPrice with validity flags. Otherwise the type comes from ResolveOrderType
        // and every price is a plain optional read.
        var hasParsedOrderType = TryParseOrderType(label, out var parsedOrderType);
        var orderType = hasParsedOrderType ? parsedOrderType : ResolveOrderType(label, payload);
        var stopLossPrice = hasParsedOrderType
            ? ReadRequiredDecimal(payload, new[] { Resources.Messages.nx(), Resources.Messages.nf(), Resources.Messages.nY(), Resources.Messages.fV() })
            : ReadOptionalDecimal(payload, new[] { Resources.Messages.nx(), Resources.Messages.nf(), Resources.Messages.nY(), Resources.Messages.fV() });

        var limitPriceInvalid = false;
        var limitPrice = hasParsedOrderType
            ? ReadOptionalPrice(payload, orderType, out limitPriceInvalid)
            : ReadOptionalDecimal(payload, new[] { Resources.Messages.Dl(), Resources.Messages.DM(), Resources.Messages.Dm(), Resources.Messages.DN() });
        var stopPriceInvalid = false;
        var stopPrice = hasParsedOrderType
            ? ReadOptionalPrice(payload, orderType, true, out stopPriceInvalid)
            : ReadOptionalDecimal(payload, new[] { Resources.Messages.Dn(), Resources.Messages.DO(), Resources.Messages.Do() });
        if (limitPriceInvalid || stopPriceInvalid)
            throw new InvalidDataException(Resources.Messages.nU());

        // A Stop order that arrives with only a limit price uses that price as its trigger. For
        // example, limit 101 with no stop price becomes stop 101 and limit null.
        if (orderType == ProtoOAOrderType.Stop && !stopPrice.HasValue)
        {
            stopPrice = limitPrice;
            limitPrice = null;
        }
        var requiresStopPrice = orderType == ProtoOAOrderType.Stop || orderType == ProtoOAOrderType.StopLimit;
        // A missing stop price is treated as 0, so both missing and 0 throw for Stop and StopLimit
        // orders.
        if (requiresStopPrice && !(stopPrice.GetValueOrDefault() > 0m))
            throw new InvalidDataException($"{Resources.Messages.Fy()}{orderId}{Resources.Messages.nz()}");

        long volume;
        // A positive quantity is converted through the contract, and a negative one throws. A zero
        // or missing quantity takes the tracked volume, then the cached volume, and finally
        // contract.MinVolume.
        if (totalQuantity.GetValueOrDefault() > 0m)
            volume = ToProviderRelativePriceOrThrow(totalQuantity, contract, Resources.Messages.nW(), false);
        else if (totalQuantity.HasValue && totalQuantity.Value != 0m)
            throw new InvalidDataException($"{Resources.Messages.nV()}{orderId}{Resources.Messages.nv()}");
        else
            volume = trackedOrders.TryGetValue(orderId, out var tracked) ? tracked.Volume
                : orderCache.TryGetValue(orderId, out var cachedRequest) ? cachedRequest.Volume
                : contract.MinVolume;

        var filled = ReadRequiredDecimal(payload, new[] { Resources.Messages.Gd(), Resources.Messages.dm(), Resources.Messages.GE() });
        // Filled must lie in [0, totalQuantity]. For example, 5 filled against 3 throws.
        if (filled.HasValue && (filled.Value < 0m || totalQuantity.HasValue && filled.Value > totalQuantity.Value))
            throw new InvalidDataException($"{Resources.Messages.Fy()}{orderId}{Resources.Messages.OA()}");

        ProtoOAOrderStatus status;
        // One specific raw status is logged as a warning and forced to Rejected. Every other
        // status goes through MapOrderStatus.
        if (string.Equals(rawStatus, Resources.Messages.hG(), StringComparison.OrdinalIgnoreCase))
        {
            logger?.LogWarning(Resources.Messages.nZ(), orderId, positionId.Value);
            status = ProtoOAOrderStatus.OrderStatusRejected;
        }
        else
        {
            status = MapOrderStatus(rawStatus);
        }

        var updatedAt = ParseOptionalInt64(payload);
        if (!updatedAt.HasValue)
            throw new InvalidDataException($"{Resources.Messages.Fy()}{orderId}{Resources.Messages.nX()}");

        // A non-blank cached label wins over the payload. The with expression replaces side,
        // volume, type, label and comment but keeps every other field of the cached request, such
        // as PositionId.
        var existing = orderCache.TryGetValue(orderId, out var stored) ? stored : null;
        var orderLabel = !string.IsNullOrWhiteSpace(existing?.Label) ? existing.Label : ReadClientOrderId(orderId, payload);
        var comment = GetOrderComment(orderId);
        var orderRequest = (existing ?? new CachedOrderRequest(contract.Conid, side, volume, orderType, orderLabel, comment, contract.Conid, false, false, null)) with
        {
            Side = side,
            Volume = volume,
            OrderType = orderType,
            Label = orderLabel,
            Comment = comment,
        };
        // The cache is written before BuildOrder and ParseExecutionAsync run, so it stays updated
        // even if either of them throws.
        orderCache[orderId] = orderRequest;

        var order = BuildOrder(orderId, contract, orderRequest, status, updatedAt.Value, (double?)stopLossPrice, (double?)limitPrice, (double?)stopPrice);
        // A filled order takes the cached PositionId when there is one, and the contract's Conid
        // otherwise.
        if (status == ProtoOAOrderStatus.OrderStatusFilled)
            order.PositionId = orderRequest.PositionId ?? contract.Conid;
        if (filled.HasValue)
            order.ExecutedVolume = filled.Value == 0m ? 0L : ToProviderRelativePriceOrThrow(filled, contract, Resources.Messages.Oa(), false);

        await ParseExecutionAsync(payload, orderId, positionId.Value, volume, side, contract);
        // This reads the client id from only the first two names of the list used for
        // request.ClientId.
        RegisterClientOrderId(orderId, ReadOptionalString(payload, new[] { Resources.Messages.FI(), Resources.Messages.Fi() }));

        // Known types map to fixed codes, and anything else uses the trimmed, upper-cased label.
        // When the type did not parse, a non-blank label overrides the code, so " lmt " becomes
        // "LMT".
        var orderTypeCode = orderType switch
        {
            ProtoOAOrderType.Market => Resources.Messages.db(),
            ProtoOAOrderType.Limit => Resources.Messages.Cv(),
            ProtoOAOrderType.Stop => Resources.Messages.Cu(),
            ProtoOAOrderType.StopLimit => Resources.Messages.fL(),
            _ => label?.Trim().ToUpperInvariant() ?? string.Empty,
        };
        if (!hasParsedOrderType && !string.IsNullOrWhiteSpace(label))
            orderTypeCode = label.Trim().ToUpperInvariant();

        // A null raw status is stored as an empty string. The snapshot keeps both the requested
        // volume and the executed volume.
        var snapshot = new TrackedOrderSnapshot(
            orderId,
            contract.Conid,
            side,
            orderTypeCode,
            orderType,
            status,
            rawStatus ?? string.Empty,
            volume,
            order.ExecutedVolume,
            (double?)limitPrice,
            (double?)stopPrice,
            parentOrderId,
            request.ClientId,
            GetLoginName(payload),
            updatedAt.Value,
            order);
        TrackOrder(snapshot);
        return order;
    }
}
