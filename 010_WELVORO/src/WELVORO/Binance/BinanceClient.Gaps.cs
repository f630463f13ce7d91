using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using App.Serialization;

namespace WELVORO.Binance;

public sealed partial class BinanceClient
{
    /// <summary>
    /// A positive id that stays the same for the same key across runs: the first eight bytes of
    /// the key's SHA-256, with the sign bit cleared.
    /// </summary>
    internal static long StableId(string key)
    {
        var id = BinaryPrimitives.ReadInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(key))) & long.MaxValue;
        return id == 0 ? 1 : id;
    }

    private BinanceSymbol RequireSymbol(long symbolId) =>
        symbolsById.TryGetValue(symbolId, out var symbol)
            ? symbol
            : throw new BinanceApiException($"Unknown Binance symbol id {symbolId}.");

    private void ValidateCredentials()
    {
        if (!apiConfiguration.IsValid)
            throw new BinanceApiException("Binance API key and secret are required.");
    }

    private static bool IsAlphanumeric(string value) =>
        value.Length > 0 && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>Decimal places of the value without trailing zeros: 0.01000000 gives 2.</summary>
    private static int CountDecimalPlaces(decimal value)
    {
        value = Math.Abs(value);
        var places = 0;
        while (value != decimal.Truncate(value))
        {
            value *= 10m;
            places++;
        }

        return places;
    }

    private static decimal PowerOfTen(int exponent)
    {
        var result = 1m;
        for (var index = 0; index < exponent; index++)
            result *= 10m;
        return result;
    }

    /// <summary>Plain invariant digits without exponent or trailing zeros, as the API takes them.</summary>
    private static string FormatDecimal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    private static string BuildQueryString(Dictionary<string, string> query) =>
        string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));

    /// <summary>Lower-case hex HMAC-SHA256 of the payload under the API secret.</summary>
    private static string ComputeHmacSha256Hex(string payload, string? secret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret ?? string.Empty), Encoding.UTF8.GetBytes(payload)))
            .ToLowerInvariant();

    private static string GetUserTradesPath() => BinanceApiPaths.MyTrades;

    /// <summary>
    /// Sends a new order with the given time in force. Everything up to the request is checked
    /// first and marked as not sent when it fails; the ownership record is saved before the
    /// request, and the order is linked to it from the response.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(long symbolId, ProtoOAOrderType orderType,
        ProtoOATradeSide side, long volume, string timeInForce, double? limitPrice = null, double? stopPrice = null,
        string? label = null, string? comment = null, CancellationToken cancellationToken = default) =>
        BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(async dispatchStarted =>
        {
            EnsureReady();
            var symbol = RequireSymbol(symbolId);
            var type = orderType switch
            {
                ProtoOAOrderType.Market => "MARKET",
                ProtoOAOrderType.Limit => "LIMIT",
                ProtoOAOrderType.Stop => "STOP_LOSS",
                ProtoOAOrderType.StopLimit => "STOP_LOSS_LIMIT",
                _ => throw new NotSupportedException($"Binance does not take {orderType} orders."),
            };
            var quantity = CryptoQuantityEncoding.Decode(volume);
            decimal? limit = limitPrice is { } price ? (decimal)price : null;
            decimal? stop = stopPrice is { } trigger ? (decimal)trigger : null;
            ValidateOrderQuantity(symbol, type, quantity, limit, stop);
            await SubmitOrderAsync(symbol, type, quantity, limit ?? stop, cancellationToken).ConfigureAwait(false);

            var clientOrderId = "welvoro-" + Guid.NewGuid().ToString("N")[..28];
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol.Symbol,
                ["side"] = side == ProtoOATradeSide.Buy ? "BUY" : "SELL",
                ["type"] = type,
                ["quantity"] = FormatDecimal(quantity),
                ["newClientOrderId"] = clientOrderId,
            };
            if (limit is { } limitValue)
            {
                parameters["price"] = FormatDecimal(limitValue);
                parameters["timeInForce"] = timeInForce;
            }

            if (stop is { } stopValue)
                parameters["stopPrice"] = FormatDecimal(stopValue);

            clientOrderSymbols[clientOrderId] = (label ?? string.Empty, comment ?? string.Empty);
            var tracker = new ExecutionTracker();
            ordersByClientId[clientOrderId] = tracker;
            try
            {
                await PlaceOrderAsync(clientOrderId, symbol, label ?? string.Empty, comment ?? string.Empty, cancellationToken)
                    .ConfigureAwait(false);
                dispatchStarted();
                using var response = await SendRequestAsync(HttpMethod.Post, BinanceApiPaths.Order, parameters, true, cancellationToken)
                    .ConfigureAwait(false);
                var order = ParseOrder(response.RootElement, symbol);
                orderLabels[order.OrderId] = clientOrderSymbols[clientOrderId];
                await SendProtoOrderAsync(clientOrderId, order).ConfigureAwait(false);
                return await tracker.WaitForExecutionAsync(response.RootElement, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                ordersByClientId.TryRemove(clientOrderId, out _);
            }
        });

    /// <summary>The symbol's lot-size filter from the exchange info, loaded on first use.</summary>
    public async Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        _ = await GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        return RequireSymbol(symbolId).QuantityContract;
    }

    /// <summary>One fixed increment: the symbol's price-filter tick size.</summary>
    public async Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        _ = await GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        var symbol = RequireSymbol(symbolId);
        return LiveBrokerPriceContract.Fixed(symbol.TickSize, symbol.Pair);
    }

    /// <summary>A live exchange account holds no simulation state; this throws when called.</summary>
    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("Binance accounts have no simulation state to reset.");

    /// <summary>The spot API keeps no history of bid or ask quotes; this throws when called.</summary>
    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType,
        long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Binance publishes no historical bid or ask quotes.");

    /// <summary>Body of a stream subscription command.</summary>
    private sealed record Triplet<TMethod, TParams, TId>(TMethod method, TParams @params, TId id);

    /// <summary>Body of a signed WebSocket API request.</summary>
    private sealed record TripleRecord<TId, TMethod, TParams>(TId id, TMethod method, TParams @params);

    private sealed record SignedRequest<TApiKey, TTimestamp, TSignature>(TApiKey apiKey, TTimestamp timestamp, TSignature signature);

    /// <summary>An execution report rewritten in the REST order shape that ParseOrder reads.</summary>
    private sealed record OrderInfo<TSymbol, TOrderId, TType, TSide, TStatus, TPrice, TOrigQty, TExecutedQty,
        TCummulativeQuoteQty, TStopPrice, TTransactTime, TUpdateTime>(
        TSymbol symbol, TOrderId orderId, TType type, TSide side, TStatus status, TPrice price, TOrigQty origQty,
        TExecutedQty executedQty, TCummulativeQuoteQty cummulativeQuoteQty, TStopPrice stopPrice,
        TTransactTime transactTime, TUpdateTime updateTime);
}

/// <summary>REST paths of the Binance spot API that the client calls.</summary>
internal static class BinanceApiPaths
{
    public const string ExchangeInfo = "/api/v3/exchangeInfo";
    public const string Order = "/api/v3/order";
    public const string MyTrades = "/api/v3/myTrades";
}

/// <summary>Field names of the exchange-info response.</summary>
internal static class BinanceWireFields
{
    public const string Symbols = "symbols";
    public const string Symbol = "symbol";
    public const string Status = "status";
    public const string BaseAsset = "baseAsset";
    public const string QuoteAsset = "quoteAsset";
    public const string Filters = "filters";
    public const string FilterType = "filterType";
    public const string FilterTypeLotSize = "LOT_SIZE";
    public const string FilterTypePriceFilter = "PRICE_FILTER";
    public const string FilterTypeMarketLotSize = "MARKET_LOT_SIZE";
    public const string FilterTypeExchangeMaxNumOrders = "NOTIONAL";
    public const string FilterTypeMaxNumOrders = "MIN_NOTIONAL";
    public const string MinQuantity = "minQty";
    public const string MaxQuantity = "maxQty";
    public const string StepSize = "stepSize";
    public const string TickSize = "tickSize";
    public const string MinPrice = "minPrice";
    public const string MaxPrice = "maxPrice";
    public const string MinNotional = "minNotional";
    public const string MaxNumOrders = "maxNotional";
    public const string ApplyMinToMarket = "applyMinToMarket";
    public const string ApplyToMarket = "applyToMarket";
    public const string ApplyMaxToMarket = "applyMaxToMarket";
}

/// <summary>Exchange-info fields read per symbol besides the filters.</summary>
internal static class BinanceWildcardPatternCandidateFields
{
    public const string IsSpotTradingAllowed = "isSpotTradingAllowed";
    public const string Precision = "avgPriceMins";
    public const string Permissions = "orderTypes";
}

/// <summary>Field names of the account-trades response.</summary>
internal static class BinanceResponseField
{
    public const string Id = "id";
    public const string OrderId = "orderId";
    public const string Price = "price";
    public const string Quantity = "qty";
    public const string Commission = "commission";
    public const string CommissionAsset = "commissionAsset";
    public const string Time = "time";
    public const string IsBuyer = "isBuyer";
}

/// <summary>Query parameters of the account-trades request.</summary>
internal static class BinanceRequestParameter
{
    public const string Limit = "limit";
    public const string FromId = "fromId";
    public const string StartTime = "startTime";
    public const string EndTime = "endTime";
}

internal static class BinanceDealQueryWindow
{
    /// <summary>Rows asked for per page; a shorter page ends the window.</summary>
    public const int PageLimit = 1000;
}

internal static class BinanceFailureDiagnostics
{
    public const string AccountValidationResponseIsNotTradeArray =
        "Binance account trades response is not an ascending list of trades.";
}

internal static class BinanceExceptionMessages
{
    public const string ExchangeInfoNoPublicSymbols = "Binance exchange info lists no tradable spot symbols.";
}

internal static class WELVOROConstants
{
    public const string EmptyString = "";
}
