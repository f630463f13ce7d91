/*
 * Converts Interactive Brokers TWS order and execution records into the protobuf order, deal and
 * trade-data messages the rest of the client reports. BuildOrder joins a tracked TWS order with
 * this client's pending-order registry to recover label, comment, closing intent and protective
 * prices, and drops that registry entry when it no longer matches. BuildDeal turns one execution
 * and its optional commission report into a filled deal. The helpers map TWS order-type codes and
 * parse TWS execution timestamps into Unix milliseconds.
 */
using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
namespace WELVORO.InteractiveBrokers;
public sealed partial class InteractiveBrokersTwsClient : WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource, WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource, WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate, WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream
{
    /// <summary>
    /// The registry entry supplies label, comment, close-only flag and role. The TWS order supplies
    /// the ID, status, prices and filled and total quantities.
    /// </summary>
    private ProtoOAOrder BuildOrder(TrackedOrder order)
    {
        // TWS order IDs are API-client scoped, so only this client's own orders are matched against the registry.
        OrderRecord record = order.ClientId == configuration.TwsClientId && order.Id <= int.MaxValue
            ? pendingOrders.GetValueOrDefault((int)order.Id)
            : null;
        // The registry can be stale after disconnect/recover, so the final TWS order remains the source of truth.
        if (record?.Reference != order.Reference)
        {
            // Discarding the entry makes the order report as non-closing, with empty label and
            // comment and no stop-loss or take-profit.
            record = null;
        }
        // Any status other than Filled, Cancelled or the two resource-defined strings maps to
        // Accepted. Quantities go through ToExactLong with a factor of 1,000,000,000, and BUY is
        // the only side mapped to Buy.
        var result = new ProtoOAOrder
        {
            OrderId = order.Id,
            PositionId = order.Conid,
            OrderType = MapOrderType(order),
            ClosingOrder = (record?.CloseOnly ?? false) || record?.Role is "StopLoss" or "TakeProfit",
            OrderStatus = order.Status == "Filled"
                ? ProtoOAOrderStatus.OrderStatusFilled
                : order.Status == "Cancelled" || order.Status == Resources.Messages.Id()
                    ? ProtoOAOrderStatus.OrderStatusCancelled
                    : order.Status == Resources.Messages.hT()
                        ? ProtoOAOrderStatus.OrderStatusRejected
                        : ProtoOAOrderStatus.OrderStatusAccepted,
            UtcLastUpdateTimestamp = order.Updated,
            ExecutedVolume = ToExactLong(order.Filled, 1000000000L),
            TradeData = BuildTradeData(order.Conid, order.Side == "BUY" ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell, ToExactLong(order.Quantity, 1000000000L), record?.Label, record?.Comment),
        };
        // Optional prices are set only when present, so the protobuf fields stay unset rather than
        // zero.
        if (order.Limit.HasValue)
        {
            result.LimitPrice = order.Limit.Value;
        }
        if (order.Stop.HasValue)
        {
            result.StopPrice = order.Stop.Value;
        }
        // A zero or negative average fill price means nothing has filled yet, so no execution
        // price is reported.
        if (order.AverageFillPrice > decimal.Zero)
        {
            result.ExecutionPrice = (double)order.AverageFillPrice;
        }
        // Only entries with the Protection role pull in the native order's snapshots to expose
        // attached stop-loss and take-profit prices.
        if (record?.Role == "Protection")
        {
            var snapshots = BuildOrderSnapshots(order.Conid, new long[] { order.NativeId });
            // If several snapshots share a role, the last one with a price wins.
            for (var index = 0; index < snapshots.Length; index++)
            {
                var snapshot = snapshots[index];
                if (snapshot.Role == "StopLoss" && snapshot.Price.HasValue)
                {
                    result.StopLoss = snapshot.Price.Value;
                }
                else if (snapshot.Role == "TakeProfit" && snapshot.Price.HasValue)
                {
                    result.TakeProfit = snapshot.Price.Value;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Every deal is reported as fully filled, with volume and filled volume equal to the execution
    /// quantity and all three timestamps equal to the execution time.
    /// </summary>
    private ProtoOADeal BuildDeal(ExecutionRecord execution, CommissionRecord commission)
    {
        var side = execution.Side;
        var deal = new ProtoOADeal
        {
            DealId = ComputeStableId(execution.Id),
            OrderId = execution.OrderId,
            PositionId = execution.Conid,
            SymbolId = execution.Conid,
            TradeSide = side == Resources.Messages.HC() || side == "BUY" ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell,
            FilledVolume = ToExactLong(execution.Quantity, 1000000000L),
            Volume = ToExactLong(execution.Quantity, 1000000000L),
            ExecutionPrice = (double)execution.Price,
            ExecutionTimestamp = execution.Timestamp,
            DealStatus = ProtoOADealStatus.Filled,
            CreateTimestamp = execution.Timestamp,
            UtcLastUpdateTimestamp = execution.Timestamp,
            MoneyDigits = 8,
        };
        // TWS commission is in the execution currency; it is only reported when that matches the account currency.
        if (commission is not null && accountCurrency is not null && string.Equals(commission.Currency, accountCurrency, StringComparison.OrdinalIgnoreCase))
        {
            // Commission is negated, so a charge appears as a negative amount, and it is scaled by
            // 100,000,000 to match MoneyDigits = 8.
            deal.Commission = ToExactLong(-commission.Amount, 100000000L);
        }
        return deal;
    }
    /// <summary>
    /// Null label or comment becomes an empty string, because protobuf string fields cannot hold
    /// null.
    /// </summary>
    private static ProtoOATradeData BuildTradeData(long symbolId, ProtoOATradeSide tradeSide, long volume, string label, string comment) => new()
    {
        SymbolId = symbolId,
        TradeSide = tradeSide,
        Volume = volume,
        Label = label ?? string.Empty,
        Comment = comment ?? string.Empty,
    };
    /// <summary>
    /// Unknown type codes are inferred from the prices present: both prices give StopLimit, stop
    /// only gives Stop, limit only gives Limit, and neither gives Market.
    /// </summary>
    private static ProtoOAOrderType MapOrderType(TrackedOrder order) => order.Type switch
    {
        "MKT" => ProtoOAOrderType.Market,
        "LMT" => ProtoOAOrderType.Limit,
        "STP" => ProtoOAOrderType.Stop,
        "STP LMT" => ProtoOAOrderType.StopLimit,
        _ => order.Stop.HasValue && order.Limit.HasValue
            ? ProtoOAOrderType.StopLimit
            : order.Stop.HasValue
                ? ProtoOAOrderType.Stop
                : order.Limit.HasValue
                    ? ProtoOAOrderType.Limit
                    : ProtoOAOrderType.Market,
    };
    /// <summary>
    /// Unlike MapOrderType, this accepts only the four listed codes and throws on anything else.
    /// </summary>
    private static ProtoOAOrderType ParseOrderType(string type) => type switch
    {
        "MKT" => ProtoOAOrderType.Market,
        "LMT" => ProtoOAOrderType.Limit,
        "STP" => ProtoOAOrderType.Stop,
        "STP LMT" => ProtoOAOrderType.StopLimit,
        _ => throw new NotSupportedException($"TWS order type '{type}' is not in the executable tri-leg subset."),
    };
    /// <summary>
    /// Returns milliseconds since the Unix epoch; every malformed input throws InvalidDataException
    /// except an unknown zone ID.
    /// </summary>
    private static long ParseUnixTimeMillis(string value)
    {
        var trimmed = value.Trim();
        var separatorT = trimmed.IndexOf('T');
        var firstSpace = trimmed.IndexOf(' ');
        // A 'T' date-time separator becomes a space, but only when it comes before the first
        // space, so a 'T' inside a trailing zone name is left alone.
        var text = separatorT >= 0 && (firstSpace < 0 || separatorT < firstSpace)
            ? trimmed.Substring(0, separatorT) + " " + trimmed.Substring(separatorT + 1)
            : trimmed;
        // A 17-character text with '-' at index 8 is taken to be already in UTC and goes straight
        // to the final parse.
        if (!(text.Length == 17 && text[8] == '-'))
        {
            if (text.EndsWith(Resources.Messages.IF(), StringComparison.Ordinal))
            {
                var suffixed = text;
                // The recognised resource-defined suffix is four characters long, so it is cut off
                // here and the rest is parsed as UTC.
                text = suffixed.Substring(0, suffixed.Length - 4);
            }
            else
            {
                // Text of 17 characters or fewer that did not match the UTC forms cannot hold both
                // a time and a zone name.
                if (text.Length <= 17)
                {
                    throw new InvalidDataException("TWS execution time has no time-zone suffix: '" + value + "'.");
                }
                var separator = text.LastIndexOf(' ');
                var zoneId = text.Substring(separator + 1);
                if (!DateTime.TryParseExact(text.Substring(0, separator), Resources.Messages.Fh(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                {
                    throw new InvalidDataException(Resources.Messages.If() + value + "'.");
                }
                // Throws TimeZoneNotFoundException, not InvalidDataException, when the zone ID is
                // not known to the host system.
                var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
                // A time skipped or repeated by a daylight-saving change cannot be mapped to a
                // single instant, so it is rejected rather than guessed.
                if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
                {
                    throw new InvalidDataException(Resources.Messages.IG() + value + Resources.Messages.Ig());
                }
                var zoned = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone));
                return zoned.ToUnixTimeMilliseconds();
            }
        }
        // Both formats are read as UTC and kept in UTC, so the host's local time zone never shifts
        // the result.
        if (!DateTime.TryParseExact(text, new[] { Resources.Messages.Fh(), Resources.Messages.ef() }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
        {
            throw new InvalidDataException("TWS execution time is invalid: '" + value + "'.");
        }
        var parsed = new DateTimeOffset(utc);
        return parsed.ToUnixTimeMilliseconds();
    }
}
