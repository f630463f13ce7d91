using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

/// <summary>
/// The Alpaca client is a live broker client: its connection, orders, history, spots and events
/// are the members ILiveBrokerClient names.
/// </summary>
public sealed partial class AlpacaClient : ILiveBrokerClient
{
    /// <summary>Alpaca publishes no pre-trade broker margin; the call throws before any task exists.</summary>
    public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Alpaca never publishes pre-trade broker margin.");

    Task<ProtoOAExecutionEvent> ILiveBrokerClient.PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label, string? comment,
        BrokerEntryProtection? entryProtection, bool? enableExtendedHours, CancellationToken cancellationToken)
    {
        var (stopLoss, takeProfit) = ProtectionPrices(entryProtection);
        return PlaceMarketOrderAsync(symbolId, side, volume, label, comment, stopLoss, takeProfit, enableExtendedHours, cancellationToken);
    }

    Task<ProtoOAExecutionEvent> ILiveBrokerClient.PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume,
        double? limitPrice, double? stopPrice, string? label, string? comment, BrokerEntryProtection? entryProtection, bool? enableExtendedHours,
        CancellationToken cancellationToken)
    {
        var (stopLoss, takeProfit) = ProtectionPrices(entryProtection);
        return PlacePendingOrderAsync(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment, enableExtendedHours, cancellationToken, stopLoss, takeProfit);
    }

    /// <summary>An entry's protection as the prices Alpaca attaches; Alpaca takes absolute prices only.</summary>
    private static (double? StopLoss, double? TakeProfit) ProtectionPrices(BrokerEntryProtection? protection)
    {
        if (protection is null)
            return (null, null);
        protection.EnsureValid();
        if (protection.Kind != BrokerEntryProtectionKind.AbsolutePrices)
            throw new NotSupportedException("Alpaca attaches protection at absolute prices only.");
        return ((double?)protection.StopLoss, (double?)protection.TakeProfit);
    }
}
