/*
 * Turns a cTrader unrealized P&L response into a dictionary keyed by position id. ToBrokerMap uses
 * ScaleMoney to convert each integer gross and net amount to a decimal by dividing it by 10 to the
 * power of the response's moneyDigits.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api.Connect;

namespace WELVORO.CTrader.Api;

/// <summary>cTrader position unrealized P&L — Spotware ProtoOA payload 2187/2188.</summary>
public static class CTraderPositionUnrealizedPnlProtocol
{
    public const ProtoOAPayloadType RequestPayloadType = (ProtoOAPayloadType)2187;
    public const ProtoOAPayloadType ResponsePayloadType = (ProtoOAPayloadType)2188;

    /// <summary>
    /// For example, rawValue 123456 with moneyDigits 2 gives 1234.56. The divisor stops at 10^28 so
    /// that it stays inside decimal's range.
    /// </summary>
    public static decimal ScaleMoney(long rawValue, uint moneyDigits)
    {
        var divisor = decimal.One;
        for (var i = 0u; i < moneyDigits && i < 28; i++)
            divisor *= 10m;

        return rawValue / divisor;
    }

    public static IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl> ToBrokerMap(
        CTraderGetPositionUnrealizedPnlRes response,
        DateTime observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(response);

        var rows = new Dictionary<long, LiveBrokerPositionUnrealizedPnl>(response.PositionUnrealizedPnl.Count);

        foreach (var entry in response.PositionUnrealizedPnl)
        {
            // Entries whose position id is zero or negative are dropped.
            if (entry.PositionId <= 0)
                continue;

            var gross = ScaleMoney(entry.GrossUnrealizedPnl, response.MoneyDigits);
            var net = ScaleMoney(entry.NetUnrealizedPnl, response.MoneyDigits);
            // If an id appears twice, the later entry overwrites the earlier one. The record takes
            // net before gross.
            rows[entry.PositionId] = new LiveBrokerPositionUnrealizedPnl(entry.PositionId, net, gross, null, observedAtUtc);
        }

        return rows;
    }
}
