/*
 * Declares part of the client class with the broker interfaces it implements, and private nested
 * records for protective-order keys, API responses and order snapshots. Each snapshot holds both
 * raw broker strings and OpenAPI enum values for order type and status.
 */
using System;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    ILiveBrokerAccountPositions,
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
    private sealed partial record EntryOrderRequest;

    /// <summary>
    /// Record equality compares all three fields, so two keys match only when order id, position id
    /// and protective kind are all equal, which suits use as a dictionary or set key.
    /// </summary>
    private sealed record ProtectiveOrderKey(
        long OrderId,
        long PositionId,
        ProtectiveKind Kind);

    /// <summary>
    /// The order id is nullable, so a response can carry a reply id without any order id.
    /// </summary>
    private readonly record struct ApiResponse(long? OrderId, string ReplyId);

    private sealed partial record TrackedOrderSnapshot(
        long OrderId,
        long Conid,
        ProtoOATradeSide Side,
        string RawOrderType,
        ProtoOAOrderType OrderType,
        ProtoOAOrderStatus Status,
        string RawStatus,
        long Volume,
        long ExecutedVolume,
        double? LimitPrice,
        double? StopPrice,
        long? ParentOrderId,
        string ClientOrderId,
        string OcaGroupId,
        long UpdatedTimestampMs,
        ProtoOAOrder? ProtoOrder);
}
