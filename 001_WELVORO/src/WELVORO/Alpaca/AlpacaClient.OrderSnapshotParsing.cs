/*
 * Turns Alpaca order JSON into broker order records and order snapshots. ParseOrders checks that
 * each order has an id, a symbol and both timestamps. Only crypto orders get a parsed snapshot
 * through TryParseOrderSnapshot, and the others keep their raw JSON. IsErrorPayload decides which
 * parse failures may be logged and skipped. CloneWithLegs copies a snapshot tree and marks the
 * snapshots whose tracked order has not yet seen an event. JoinDistinctValues checks an order
 * array and returns a message when the array is too long or repeats an id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Recurses through every leg so each nested snapshot gets its own preserved flag. An order
    /// missing from trackedOrders gets false, the same as a tracked order that has seen an event.
    /// </summary>
    private OrderSnapshot CloneWithLegs(OrderSnapshot order)
    {
        bool preserved = false;
        TrackedOrder tracked;
        if (trackedOrders.TryGetValue(HashOrderId(order.AlpacaOrderId), out tracked))
        {
            preserved = tracked.LastEventName == null;
        }

        IReadOnlyList<OrderSnapshot> legs = null;
        // Null or empty leg lists are not rebuilt, so the clone keeps the original reference
        // through the ?? fallback.
        if (order.Legs is { Count: > 0 })
        {
            List<OrderSnapshot> clonedLegs = new(order.Legs.Count);
            foreach (OrderSnapshot leg in order.Legs)
            {
                clonedLegs.Add(CloneWithLegs(leg));
            }

            legs = clonedLegs;
        }

        OrderSnapshot clone = order with { IsPreservedUnobservedSnapshot = preserved };
        return clone with { Legs = legs ?? order.Legs };
    }
    /// <summary>
    /// Throws on the first order that lacks an id, symbol or either timestamp, so one bad element
    /// fails the whole batch.
    /// </summary>
    private IReadOnlyList<BrokerOrderRecord> ParseOrders(JsonElement orders, bool tolerateIncomplete)
    {
        List<BrokerOrderRecord> list = new(orders.GetArrayLength());
        JsonElement.ArrayEnumerator enumerator = orders.EnumerateArray().GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                JsonElement current = enumerator.Current;
                string orderId = GetOptionalString(current, Resources.Messages.C())?.Trim();
                if (string.IsNullOrWhiteSpace(orderId))
                {
                    throw new AlpacaApiException(Resources.Messages.bH());
                }

                string rawSymbol = GetOptionalString(current, Resources.Messages.D());
                if (string.IsNullOrWhiteSpace(rawSymbol))
                {
                    throw new AlpacaApiException(Resources.Messages.bh() + orderId + Resources.Messages.bI());
                }

                string symbol = NormalizeSymbol(rawSymbol, GetOptionalString(current, Resources.Messages.e()));

                DateTime? timestamp = ReadNullableUtcTimestamp(current, Resources.Messages.bN());
                if (!timestamp.HasValue)
                {
                    throw new AlpacaApiException(Resources.Messages.bh() + orderId + Resources.Messages.bn());
                }

                DateTime submittedAt = timestamp.GetValueOrDefault();
                timestamp = ReadNullableUtcTimestamp(current, Resources.Messages.bO());
                if (!timestamp.HasValue)
                {
                    throw new AlpacaApiException(Resources.Messages.bh() + orderId + Resources.Messages.bo());
                }

                DateTime updatedAt = timestamp.GetValueOrDefault();

                // Non-crypto orders skip snapshot parsing entirely. A crypto order whose tolerated
                // parse failed also ends up with a null snapshot.
                OrderSnapshot snapshot = IsCryptoSymbol(symbol)
                    ? TryParseOrderSnapshot(current, orderId, tolerateIncomplete)
                    : null;
                // Raw JSON is stored only when there is no snapshot. Clone lets the element
                // outlive the JsonDocument it was read from.
                list.Add(new BrokerOrderRecord(orderId, submittedAt, updatedAt, snapshot, snapshot == null ? current.Clone() : null));
            }
            return list;
        }
        finally
        {
            // Disposed explicitly because the enumerator is walked by hand instead of with
            // foreach.
            enumerator.Dispose();
        }
    }
    /// <summary>
    /// The exception filter means that with tolerateIncomplete false, or for a payload that doesn't
    /// count as an error payload, the parse exception propagates unchanged. Otherwise it logs a
    /// warning with the order id, raw symbol and message, then returns null.
    /// </summary>
    private OrderSnapshot TryParseOrderSnapshot(JsonElement order, string orderId, bool tolerateIncomplete)
    {
        try
        {
            return ParseOrder(order, null, null, false);
        }
        catch (AlpacaApiException ex) when (tolerateIncomplete && IsErrorPayload(order))
        {
            ILogger<AlpacaClient> logger = this.logger;
            if (logger != null)
            {
                LoggerExtensions.LogWarning(logger, Resources.Messages.EB(), new object[]
                {
                    orderId,
                    GetOptionalString(order, Resources.Messages.D()),
                    ex.Message
                });
            }

            return null;
        }
    }
    /// <summary>
    /// Any sign of a normal order rules out an error payload: the prefixed field, either of the two
    /// non-blank fields, or a non-empty legs array. Past those checks, a blank reason counts as an
    /// error payload, and so does one that matches the given value case-insensitively.
    /// </summary>
    private static bool IsErrorPayload(JsonElement order)
    {
        if (GetOptionalString(order, Resources.Messages.bt())?.StartsWith(Resources.Messages.Cg(), StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(GetOptionalString(order, Resources.Messages.bU())))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(GetOptionalString(order, Resources.Messages.bu())))
        {
            return false;
        }

        if (order.TryGetProperty(Resources.Messages.bi(), out JsonElement legs)
            && legs.ValueKind == JsonValueKind.Array
            && legs.GetArrayLength() > 0)
        {
            return false;
        }

        string reason = GetOptionalString(order, Resources.Messages.bV())?.Trim();
        if (string.IsNullOrEmpty(reason))
        {
            return true;
        }

        return string.Equals(reason, Resources.Messages.Eb(), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the array is within maxCount and every id is distinct; otherwise returns a
    /// descriptive message. A non-array, a non-object item or a blank id throws instead.
    /// </summary>
    private static string JoinDistinctValues(JsonElement orders, int maxCount)
    {
        if (orders.ValueKind != JsonValueKind.Array)
        {
            throw new AlpacaApiException(Resources.Messages.bG());
        }

        // For example, 5 orders with maxCount 3 returns a message embedding 5 and 3 without
        // reading any ids.
        if (orders.GetArrayLength() > maxCount)
        {
            return $"{Resources.Messages.EC()}{orders.GetArrayLength()}{Resources.Messages.Ec()}{maxCount}{Resources.Messages.By()}";
        }

        // Ids are trimmed and compared ignoring case, so "Ab" and " ab" count as duplicates. The
        // first repeat ends the scan.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in orders.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new AlpacaApiException(Resources.Messages.bg());
            }

            string orderId = GetOptionalString(item, Resources.Messages.C())?.Trim();
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new AlpacaApiException(Resources.Messages.bH());
            }

            if (!seen.Add(orderId))
            {
                return string.Concat(Resources.Messages.ED(), orderId, Resources.Messages.Ed());
            }
        }

        return null;
    }
}
