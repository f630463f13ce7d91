/*
 * Declares this part of the client as implementing the listed live-broker interfaces, several of
 * them typed with the ProtoOA execution-event and trade-side types, and adds two private
 * positional records that carry order parameters: one with order type, closing and protective
 * flags, the other with entry price and optional stop loss and take profit.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using OpenAPI.Net;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
    : ILiveBrokerAccountPositions,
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
    private sealed partial record BrokerPriceIncrementRule;

    /// <summary>
    /// Holds one order's symbol, side, volume, type, label and comment, with a nullable position id
    /// and protection kind. Being a record, it compares by value, so two instances with identical
    /// fields are equal.
    /// </summary>
    private sealed record CachedOrderRequest(
        long SymbolId,
        ProtoOATradeSide Side,
        long Volume,
        ProtoOAOrderType OrderType,
        string Label,
        string Comment,
        long? PositionId,
        bool IsClosingOrder,
        bool IsProtectiveOrder,
        ProtectiveKind? ProtectionKind);

    private sealed partial record EntryOrderRequest(
        long SymbolId,
        ProtoOATradeSide Side,
        long Volume,
        string Label,
        string Comment,
        decimal EntryPrice,
        decimal? StopLoss,
        decimal? TakeProfit);
}
