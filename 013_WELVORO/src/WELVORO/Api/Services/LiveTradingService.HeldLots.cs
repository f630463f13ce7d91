using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The lots other sessions hold and a session's open entry ids, read through
/// GetSignedPositionLots and SelectRecoveredOrderIds.
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>
    /// The lots that the other sessions on the same broker account and symbol hold on the given
    /// side (+1 long, -1 short).
    /// </summary>
    private decimal GetHeldLots(LiveSessionEntry session, int sign)
        => sessions.Values
            .Where(other => !ReferenceEquals(other, session)
                && other.BrokerSymbolId == session.BrokerSymbolId
                && string.Equals(other.SharedBrokerKey, session.SharedBrokerKey, StringComparison.OrdinalIgnoreCase))
            .Select(GetSignedPositionLots)
            .Where(lots => Math.Sign(lots) == sign)
            .Sum(Math.Abs);

    /// <summary>
    /// The broker ids of the session's open entries on one side: its filled entry orders' broker
    /// orders and the entries recovered from the broker. Empty when there are none or no engine.
    /// </summary>
    private static long[] GetOpenEntryIds(LiveSessionEntry session, bool isBuy)
    {
        var sign = isBuy ? 1 : -1;
        var recovered = session.EntryExposuresByOrder.Where(entry => entry.Value.EntrySign == sign).Select(entry => entry.Key).ToArray();
        lock (session.EngineGate)
        {
            if (session.Engine is not { } engine)
                return [];
            try
            {
                return SelectRecoveredOrderIds(
                    engine.Orders.AllOrders,
                    GetEngineSymbol(session),
                    isBuy ? OrderDirection.Buy : OrderDirection.Sell,
                    orderId => session.TrackedOrders.TryGetValue(orderId, out var tracked) ? tracked.CTraderOrderId : null,
                    recovered);
            }
            catch (InvalidDataException)
            {
                return [];
            }
        }
    }
}
