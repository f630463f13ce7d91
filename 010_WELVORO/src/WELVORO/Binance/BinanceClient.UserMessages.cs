/*
 * Applies one Binance user-data stream message to the client's shared account state and forwards
 * the result to subscribed handlers. The message's "e" field selects the path: balance snapshots,
 * an event that stops the client, or execution reports. Everything else is ignored. Every branch
 * first offers the message to ProcessEventMessage under adjustmentLock and stops if it returns
 * true. Fills update the cached per-asset position and average price and record an inventory
 * adjustment keyed by deal id. Handlers are invoked only after the lock is released.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    internal void ProcessMessage(JsonElement root)
    {
        var eventType = JsonElementExtensions.GetStringProperty(root, "e", StringTable.ResourceText26());
        // Two event types abort processing by throwing an IOException, so the caller sees them as
        // a stream failure rather than a handled message.
        if (eventType == StringTable.ResourceText103() || eventType == StringTable.ResourceText104())
            throw new IOException(StringTable.ResourceText105());
        // This is checked under the lock for every event type before any branch runs, so a true
        // result stops the message even for types handled below.
        lock (adjustmentLock)
        {
            if (ProcessEventMessage(eventType, root))
                return;
        }
        if (eventType == "outboundAccountPosition")
        {
            lock (adjustmentLock)
            {
                if (ProcessEventMessage(eventType, root))
                    return;
                // Each entry replaces the cached balance for its asset ("a"), built from the "f"
                // and "l" fields. Assets not listed in the message keep their previous values.
                foreach (var balance in root.GetProperty("B").EnumerateArray())
                    balancesByAsset[JsonElementExtensions.GetStringProperty(balance, "a", StringTable.ResourceText26())] = new BinanceBalance(JsonElementExtensions.GetStringProperty(balance, "a", StringTable.ResourceText26()), JsonElementExtensions.GetDecimalProperty(balance, "f", decimal.Zero), JsonElementExtensions.GetDecimalProperty(balance, "l", decimal.Zero));
                accountValuesUtc = clock();
            }
            return;
        }
        if (eventType == StringTable.ResourceText99())
        {
            lock (adjustmentLock)
            {
                if (ProcessEventMessage(eventType, root))
                    return;
                // Marks the client as not started and clears the fault flag under the lock. Both
                // handlers are raised afterwards, outside the lock.
                isStarted = false;
                faultRaised = false;
            }
            orderErrorEventHandler?.Invoke(this, new ProtoOAOrderErrorEvent { ErrorCode = StringTable.ResourceText108(), Description = StringTable.ResourceText109() });
            marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault { Code = StringTable.ResourceText110(), Description = StringTable.ResourceText109(), OccurredAtUtc = clock() });
            return;
        }
        if (eventType != "executionReport")
            return;
        // Execution reports for symbols not in symbolsByName are dropped without any event.
        if (!symbolsByName.TryGetValue(JsonElementExtensions.GetStringProperty(root, "s", StringTable.ResourceText26()), out var symbol))
            return;
        // The account currency is trimmed and upper-cased before the comparison. A report for
        // another quote asset is ignored unless it carries that execution type with a positive "l"
        // quantity. In that case faultRaised is cleared and the method throws.
        if (symbol.QuoteAsset != apiConfiguration.AccountCurrency.Trim().ToUpperInvariant())
        {
            if (JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText44(), StringTable.ResourceText26()) != StringTable.ResourceText111())
                return;
            if (JsonElementExtensions.GetDecimalProperty(root, "l", decimal.Zero) <= 0)
                return;
            lock (adjustmentLock)
                faultRaised = false;
            throw new BinanceApiException(StringTable.ResourceText112(), 0, 0, null, false, null);
        }
        var orderId = JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText113(), 0L);
        // The id is built from the symbol and the exchange order id, so every report for the same
        // order maps to the same providerOrderId.
        var providerOrderId = StableId($"{StringTable.ResourceText57()}{symbol.Symbol}{StringTable.ResourceText58()}{orderId}");
        if (clientOrderSymbols.TryGetValue(JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText51(), StringTable.ResourceText26()), out var executionReportMapping))
            orderLabels[providerOrderId] = executionReportMapping;
        pendingExecutions[providerOrderId] = (symbol.Symbol, orderId);
        processedExecutionIds[symbol.SymbolId] = 0;
        // The report fields are packed into an OrderInfo, serialized and parsed again, because
        // ParseOrder reads a JsonElement of that shape. The document is disposed when the method
        // ends.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(new OrderInfo<string, long, string, string, string, string, string, string, string, string, long, long>(
            symbol.Symbol,
            orderId,
            JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText114(), StringTable.ResourceText26()),
            JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText48(), StringTable.ResourceText26()),
            JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText115(), StringTable.ResourceText26()),
            FormatDecimal(JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText38(), decimal.Zero)),
            FormatDecimal(JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText116(), decimal.Zero)),
            FormatDecimal(JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText117(), decimal.Zero)),
            FormatDecimal(JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText40(), decimal.Zero)),
            FormatDecimal(JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText118(), decimal.Zero)),
            JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText119(), 0L),
            JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L))));
        var order = ParseOrder(document.RootElement, symbol);
        var state = JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText115(), StringTable.ResourceText26());
        var sourceExecutionType = JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText44(), StringTable.ResourceText26());
        // The order state maps to an execution type. Any state not listed here, for example "NEW",
        // counts as OrderAccepted.
        var executionEvent = new ProtoOAExecutionEvent
        {
            Order = order,
            ExecutionType = state == "FILLED" ? ProtoOAExecutionType.OrderFilled
                : state == "PARTIALLY_FILLED" ? ProtoOAExecutionType.OrderPartialFill
                : state == "CANCELED" ? ProtoOAExecutionType.OrderCancelled
                : state == "REJECTED" || state == StringTable.ResourceText64() || state == StringTable.ResourceText65() ? ProtoOAExecutionType.OrderRejected
                : ProtoOAExecutionType.OrderAccepted
        };
        lock (adjustmentLock)
        {
            if (ProcessEventMessage(eventType, root))
                return;
            // Only reports of this execution type with a positive "l" quantity change inventory.
            // Every other report goes through the de-duplication by state key below.
            if (sourceExecutionType == StringTable.ResourceText111() && JsonElementExtensions.GetDecimalProperty(root, "l", decimal.Zero) > 0)
            {
                var tradeId = JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText37(), 0L);
                var deal = BuildDeal(symbol, tradeId, orderId, order.TradeData.TradeSide, JsonElementExtensions.GetDecimalProperty(root, "l", decimal.Zero), JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText121(), decimal.Zero), JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L), JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText122(), decimal.Zero), JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText123(), StringTable.ResourceText26()));
                // A deal id that is already recorded ends processing, so a redelivered fill
                // neither changes the position nor raises events.
                if (!processedDealIds.Add(deal.DealId))
                    return;
                executionIdQueue.Enqueue(deal.DealId);
                balancesByAsset.TryGetValue(symbol.BaseAsset, out var balance);
                // The starting quantity is the cached position if there is one, otherwise the
                // balance total, otherwise zero.
                var before = positionsBySymbol.TryGetValue(symbol.BaseAsset, out var cached) ? cached : balance != null ? balance.Total : decimal.Zero;
                var signedGross = JsonElementExtensions.GetDecimalProperty(root, "l", decimal.Zero) * (order.TradeData.TradeSide == ProtoOATradeSide.Buy ? 1 : -1);
                // The amount in the ResourceText122 field is subtracted from the position only
                // when the asset named by ResourceText123 is this symbol's base asset.
                var residual = JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText123(), StringTable.ResourceText26()) == symbol.BaseAsset ? JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText122(), decimal.Zero) : decimal.Zero;
                // Example: before 2, a buy of 1 and a residual of 0.01 give after 2.99. A sell of
                // 0.5 from 2 with no residual gives 1.5. A negative result throws before any state
                // is written.
                var after = before + signedGross - residual;
                if (after < 0)
                    throw new BinanceApiException(StringTable.ResourceText124(), 0, 0, null, false, null);
                var previousAverage = averagePriceBySymbolId.GetValueOrDefault(symbol.SymbolId);
                // Only buys move the average. Example: before 2 at average 8, a buy of 1 at 10
                // with residual 0.01 gives (2*8 + 0.99*10)/2.99 ≈ 8.662. A sell keeps the previous
                // average.
                var nextAverage = signedGross > 0 && after > 0 ? (before * previousAverage + (signedGross - residual) * JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText121(), decimal.Zero)) / after : previousAverage;
                // If a position exists with no known average, the average stays zero rather than
                // being computed from the new fill alone.
                if (before > 0 && previousAverage == 0)
                    nextAverage = decimal.Zero;
                averagePriceBySymbolId[symbol.SymbolId] = after == 0 ? 0 : nextAverage;
                positionsBySymbol[symbol.BaseAsset] = after;
                var occurredAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L)).UtcDateTime;
                adjustmentsByDealId[deal.DealId] = new LiveBrokerExecutionInventoryAdjustment { DealId = deal.DealId, OrderId = providerOrderId, SymbolId = symbol.SymbolId, Asset = symbol.BaseAsset, BeforeQuantity = before, AfterQuantity = after, SignedGrossQuantity = signedGross, ResidualQuantity = -residual, OccurredAtUtc = occurredAtUtc, ProviderExecutionId = tradeId.ToString(CultureInfo.InvariantCulture) };
                executionEvent.Deal = deal;
                executionEvent.Position = BuildPosition(symbol, after, averagePriceBySymbolId[symbol.SymbolId], JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L));
                // Caps the remembered deal ids at 10000. The oldest ids are dropped from both the
                // de-duplication set and the adjustment map, so a very old fill delivered again
                // would be applied again.
                while (executionIdQueue.Count > 10000)
                {
                    var oldest = executionIdQueue.Dequeue();
                    processedDealIds.Remove(oldest);
                    adjustmentsByDealId.Remove(oldest);
                }
            }
            else
            {
                // The key combines the state, the execution type and the ResourceText39 timestamp.
                // A report whose key matches the last one stored for this order is dropped.
                var stateKey = state + StringTable.ResourceText58() + JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText44(), StringTable.ResourceText26()) + StringTable.ResourceText58() + JsonElementExtensions.GetInt64Property(root, StringTable.ResourceText39(), 0L).ToString();
                if (executionSymbols.GetValueOrDefault(providerOrderId) == stateKey)
                    return;
                executionSymbols[providerOrderId] = stateKey;
            }
        }
        // Raised outside the lock, so handlers can call back into the client without holding
        // adjustmentLock.
        executionEventHandler?.Invoke(this, executionEvent);
        var tracked = state == "PARTIALLY_FILLED" || state == "FILLED" || state == "REJECTED" || state == "CANCELED" || state == StringTable.ResourceText64() || state == StringTable.ResourceText65();
        // Only terminal and partial-fill states reach the tracked order. The last argument is true
        // for every state except PARTIALLY_FILLED.
        if (tracked && ordersByClientId.TryGetValue(JsonElementExtensions.GetStringProperty(root, StringTable.ResourceText51(), StringTable.ResourceText26()), out var sourceEvents))
            sourceEvents.ApplyExecution(executionEvent, JsonElementExtensions.GetDecimalProperty(root, StringTable.ResourceText116(), decimal.Zero), state != "PARTIALLY_FILLED");
        // A rejection raises both the execution event above and this separate order error for the
        // same providerOrderId.
        if (state == "REJECTED")
            orderErrorEventHandler?.Invoke(this, new ProtoOAOrderErrorEvent { OrderId = providerOrderId, ErrorCode = "REJECTED", Description = StringTable.ResourceText126() });
    }
}
