/*
 * Converts Binance order JSON into ProtoOAOrder records and sends market and pending submissions
 * through one shared time-in-force placement path, after rejecting options the client does not
 * support. ParseOrder derives a local order id from the symbol and venue order id. It records that
 * pair in pendingExecutions and reattaches labels stored in orderLabels. Validation helpers wrap
 * their exceptions with MarkSubmissionNotSent, so callers can tell that no request was sent.
 * IsTransientFailure sorts exceptions into transient and non-transient ones, and
 * RaiseMarketDataFault notifies the registered fault handler, then hands back an exception for the
 * caller to throw.
 */
using System.Collections.Concurrent;
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using System.Net.Http;
using System.Security.Cryptography;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// Builds one ProtoOAOrder from a Binance order object, filling optional fields only when their
    /// JSON values are positive.
    /// </summary>
    private ProtoOAOrder ParseOrder(JsonElement o, BinanceSymbol? suppliedSymbol = null)
    {
        // A supplied symbol takes precedence; otherwise the "symbol" property is looked up, and a
        // missing or unknown name throws rather than producing an order with no symbol.
        var symbol = suppliedSymbol ?? (symbolsByName.TryGetValue(JsonElementExtensions.GetStringProperty(o, "symbol", ""), out var loadedSymbol) ? loadedSymbol : throw new BinanceApiException(StringTable.ResourceText55(), 0, 0, null, false, null));
        long orderId = JsonElementExtensions.GetInt64Property(o, "orderId", 0L);
        // The symbol name and venue order id are combined into the text passed to StableId, which
        // yields the local OrderId used for orderLabels and pendingExecutions.
        long id = StableId($"{StringTable.ResourceText57()}{symbol.Symbol}{StringTable.ResourceText58()}{orderId}");
        // Overwrites any earlier entry for the same id, so re-parsing an order keeps one mapping
        // back to its Binance symbol and order id.
        pendingExecutions[id] = (symbol.Symbol, orderId);
        // An id with no stored labels yields a default pair whose null items become empty Label
        // and Comment strings below.
        var labels = orderLabels.GetValueOrDefault(id);
        string status = JsonElementExtensions.GetStringProperty(o, "status", ""), type = JsonElementExtensions.GetStringProperty(o, "type", "");
        // Prefers "time" and falls back to "transactTime"; if both are missing the value is 0 and
        // OpenTimestamp stays unset.
        long transactionTime = JsonElementExtensions.GetInt64Property(o, "time", JsonElementExtensions.GetInt64Property(o, "transactTime", 0L));
        var executedQuantity = JsonElementExtensions.GetDecimalProperty(o, "executedQty", 0m);
        decimal executed = executedQuantity;
        decimal cost = JsonElementExtensions.GetDecimalProperty(o, "cummulativeQuoteQty", 0m);
        // Any side other than "BUY" maps to Sell. UtcLastUpdateTimestamp tries updateTime, then
        // transactTime, then time.
        var result = new ProtoOAOrder
        {
            OrderId = id,
            PositionId = symbol.SymbolId,
            UtcLastUpdateTimestamp = JsonElementExtensions.GetInt64Property(o, "updateTime", JsonElementExtensions.GetInt64Property(o, "transactTime", JsonElementExtensions.GetInt64Property(o, "time", 0L))),
            TradeData = new() { SymbolId = symbol.SymbolId, TradeSide = JsonElementExtensions.GetStringProperty(o, "side", "") == "BUY" ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell, Volume = CryptoQuantityEncoding.Encode(JsonElementExtensions.GetDecimalProperty(o, "origQty", 0m)), Label = labels.Item1 ?? "", Comment = labels.Item2 ?? "" }
        };
        if (transactionTime > 0) result.TradeData.OpenTimestamp = transactionTime;
        if (executed > 0) result.ExecutedVolume = CryptoQuantityEncoding.Encode(executed);
        // Average fill price is cumulative quote divided by executed quantity, e.g. cost 250 over
        // 2.5 units gives 100. Both guards keep a zero quantity out of the division.
        if (executed > 0 && cost > 0) result.ExecutionPrice = (double)(cost / executed);
        var limit = JsonElementExtensions.GetDecimalProperty(o, "price", 0m);
        // A zero or absent price is treated as "no limit" and leaves LimitPrice unset; stopPrice
        // below works the same way.
        if (limit > 0) result.LimitPrice = (double)limit;
        var stop = JsonElementExtensions.GetDecimalProperty(o, "stopPrice", 0m);
        if (stop > 0) result.StopPrice = (double)stop;
        // Any status not matched here, including an empty one, is reported as Accepted.
        result.OrderStatus = status switch { "FILLED" => ProtoOAOrderStatus.OrderStatusFilled, "CANCELED" => ProtoOAOrderStatus.OrderStatusCancelled, "REJECTED" => ProtoOAOrderStatus.OrderStatusRejected, "EXPIRED" => ProtoOAOrderStatus.OrderStatusExpired, _ when status == StringTable.ResourceText63() => ProtoOAOrderStatus.OrderStatusExpired, _ => ProtoOAOrderStatus.OrderStatusAccepted };
        // Any type not matched, including an empty one, falls through to Limit.
        result.OrderType = type == "MARKET" ? ProtoOAOrderType.Market : type == StringTable.ResourceText66() || type == StringTable.ResourceText69() ? ProtoOAOrderType.Stop : type == StringTable.ResourceText68() || type == StringTable.ResourceText70() ? ProtoOAOrderType.StopLimit : ProtoOAOrderType.Limit;
        return result;
    }

    /// <summary>Submits a Binance market order.</summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default)
    {
        // Runs before placement, so unsupported options fail without any request being sent.
        ValidateEntryProtection(entryProtection, enableExtendedHours);
        // Market orders pass no limit or stop price.
        return PlaceOrderWithTimeInForceAsync(symbolId, ProtoOAOrderType.Market, side, volume, StringTable.ResourceText8(), label: label, comment: comment, cancellationToken: cancellationToken);
    }

    /// <summary>Submits a Binance pending order.</summary>
    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default)
    {
        ValidateEntryProtection(entryProtection, enableExtendedHours);
        return PlaceOrderWithTimeInForceAsync(symbolId, orderType, side, volume, StringTable.ResourceText8(), limitPrice, stopPrice, label, comment, cancellationToken);
    }

    /// <summary>
    /// Rejects entry protection and extended hours, which this client does not support. A null or
    /// false extended-hours flag is allowed.
    /// </summary>
    private static void ValidateEntryProtection(BrokerEntryProtection? entryProtection, bool? enableExtendedHours)
    {
        if (entryProtection is not null)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new NotSupportedException(StringTable.ResourceText81()));
        if (enableExtendedHours == true)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new NotSupportedException(StringTable.ResourceText82()));
    }

    /// <summary>
    /// Checks symbol status, the allowed order type and quantity filters before an order is sent.
    /// Each failure is marked as not submitted.
    /// </summary>
    internal static void ValidateOrderQuantity(BinanceSymbol symbol, string type, decimal quantity, decimal? limitPrice, decimal? stopPrice)
    {
        var contract = symbol.QuantityContract;
        if (symbol.Status != StringTable.ResourceText83() || !symbol.OrderTypes.Contains(type)) throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(StringTable.ResourceText84()));
        // Quantity must lie within the bounds and be a whole multiple of the step, e.g. with step
        // 0.001, 0.0015 leaves remainder 0.0005 and is rejected.
        if (quantity < contract.MinimumQuantity || quantity > contract.MaximumQuantity || quantity % symbol.QuantityStep != 0)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException($"{StringTable.ResourceText85()}{FormatDecimal(contract.MinimumQuantity)}{StringTable.ResourceText86()}{FormatDecimal(symbol.QuantityStep)}{StringTable.ResourceText87()}{FormatDecimal(contract.MaximumQuantity)}{StringTable.ResourceText14()}"));

        // Market-specific filters apply only when positive, so a zero bound or step means that
        // limit is not enforced.
        if (type == "MARKET" && ((symbol.MarketMinQuantity > 0 && quantity < symbol.MarketMinQuantity) || (symbol.MarketMaxQuantity > 0 && quantity > symbol.MarketMaxQuantity) || (symbol.MarketQuantityStep > 0 && quantity % symbol.MarketQuantityStep != 0)))
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText88()));

        // The type matched in both lines has both its limit and stop prices checked.
        if (type == StringTable.ResourceText89() || type == StringTable.ResourceText68()) ValidatePriceFilters(limitPrice, symbol);
        if (type == StringTable.ResourceText66() || type == StringTable.ResourceText68()) ValidatePriceFilters(stopPrice, symbol);
    }

    /// <summary>
    /// Network, cancellation, JSON parse and I/O errors count as transient. Binance errors count
    /// only for codes -1007 and -1006 or HTTP statuses of 500 and above.
    /// </summary>
    private static bool IsTransientFailure(Exception exception)
    {
        if (exception is HttpRequestException or OperationCanceledException or JsonException or System.IO.IOException) return true;
        // A Binance response without a valid HTTP status is a local protocol contradiction, not a transient venue failure.
        return exception is BinanceApiException binanceError && (binanceError.Code is -1007 or -1006 || binanceError.HttpStatusCode >= 500);
    }

    /// <summary>
    /// Resets faultRaised, notifies any handler with the current clock time and returns an
    /// exception carrying the reason without throwing it.
    /// </summary>
    private BinanceApiException RaiseMarketDataFault(string reason, Exception? cause = null)
    {
        faultRaised = false;
        marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault { Code = StringTable.ResourceText90(), Description = StringTable.ResourceText91(), OccurredAtUtc = clock() });
        return new BinanceApiException(StringTable.ResourceText92() + reason + StringTable.ResourceText93(), 0, 0, cause, true, reason);
    }
}
