/*
 * Declares the broker's protected-entry contract: a capabilities property, plus market and pending
 * order calls that each take a BrokerEntryProtection and complete with a ProtoOAExecutionEvent.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Broker-owned protected order primitives.
/// </summary>
public interface IInteractiveBrokersProtectedOrders : ILiveBrokerPositionProtectionCapabilities
{
    EntryProtectionCapabilities EntryProtectionCapabilities { get; }

    /// <summary>
    /// Label, comment and extended-hours flag default to null, leaving their handling to the
    /// implementation.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlaceProtectedMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        BrokerEntryProtection entryProtection,
        string? label = null,
        string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both prices are optional here, so which one orderType requires is left to the
    /// implementation.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlaceProtectedPendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        BrokerEntryProtection entryProtection,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);
}
