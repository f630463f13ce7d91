/*
 * Checks every persisted order in a backtest result against the run's instrument records and the
 * engine's lifecycle rules, throwing InvalidDataException on the first failure and changing
 * nothing. A result with no order list is rejected outright. Each stored order needs a positive,
 * unique id, an instrument found by id whose symbol matches exactly, and direction, type and
 * status strings that parse as engine enums. The order is then rebuilt as an engine Order and
 * handed to OrderLifecycleValidator, whose InvalidDataException is rewrapped with the result id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using CoreOrderDirection = WELVORO.Core.Models.OrderDirection;
using CoreOrderType = WELVORO.Core.Models.OrderType;
using CoreOrderStatus = WELVORO.Core.Models.OrderStatus;

namespace App.Conversion;

/// <summary>
/// Validates persisted backtest order history against the run's instruments
/// and the engine's order lifecycle rules.
/// </summary>
internal static class BacktestOrderValidator
{
    public static void ValidateOrders(BacktestResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.Orders == null)
            throw new System.IO.InvalidDataException($"Backtest result '{result.Id}' has no persisted order history.");

        // ToDictionary throws ArgumentException on a repeated instrument id, so duplicate
        // instrument records fail here with that exception rather than an InvalidDataException;
        // ids are matched case-sensitively.
        var instrumentsByRecordId = result.Instruments.ToDictionary(i => i.Id, StringComparer.Ordinal);
        // HashSet.Add returns false for an id already seen, so the second order with the same id
        // fails the check below.
        var seenOrderRecordIds = new HashSet<long>();

        foreach (var stored in result.Orders)
        {
            // The chain short-circuits, so instrument is read only after TryGetValue found it.
            // Enum parsing is case-sensitive: "buy" fails where "Buy" passes.
            if (stored.Id <= 0
                || !seenOrderRecordIds.Add(stored.Id)
                || !instrumentsByRecordId.TryGetValue(stored.InstrumentId, out var instrument)
                || !string.Equals(stored.Symbol, instrument.Symbol, StringComparison.Ordinal)
                || !Enum.TryParse<CoreOrderDirection>(stored.Direction, ignoreCase: false, out var direction)
                || !Enum.TryParse<CoreOrderType>(stored.Type, ignoreCase: false, out var orderType)
                || !Enum.TryParse<CoreOrderStatus>(stored.Status, ignoreCase: false, out var status))
                throw new System.IO.InvalidDataException(
                    $"Backtest result '{result.Id}' contains an invalid or inconsistent audited order.");

            // The stored symbol is only compared above; the rebuilt order takes its symbol from
            // the instrument record, resolved for that instrument's data feed.
            var order = new Order
            {
                Id = stored.Id,
                Symbol = TradingVenueSymbolResolver.ResolveForDataFeed(instrument.Symbol, instrument.DataFeedId),
                Quantity = stored.Quantity,
                Direction = direction,
                Type = orderType,
                Status = status,
                LimitPrice = stored.LimitPrice,
                StopPrice = stored.StopPrice,
                SubmittedTime = stored.SubmittedTime,
                TriggeredTime = stored.TriggeredTime,
                ExpirationTime = stored.ExpirationTime,
                ExpiredTime = stored.ExpiredTime,
                FillPrice = stored.FillPrice,
                FilledQuantity = stored.FilledQuantity,
                FilledTime = stored.FilledTime,
                CancelledTime = stored.CancelledTime,
                RejectReason = stored.RejectReason,
                Tag = stored.Tag,
                Label = stored.Label,
                TargetPositionId = stored.TargetPositionId
            };

            try
            {
                // Only InvalidDataException is caught and rewrapped, with the original kept as the
                // inner exception; any other exception passes through unchanged.
                OrderLifecycleValidator.Validate(order);
            }
            catch (System.IO.InvalidDataException ex)
            {
                throw new System.IO.InvalidDataException(
                    $"Backtest result '{result.Id}' has invalid order lifecycle timestamps.",
                    ex);
            }
        }
    }
}
