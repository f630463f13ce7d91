/*
 * Turns Alpaca REST snapshots of orders, positions and bars into the OpenAPI proto messages that
 * the live-broker interfaces expose, and builds the authenticated HTTP client used for those
 * requests. Each position id is the symbol id that ResolveSymbolId derives from a ticker, so
 * orders, fills and positions for one ticker share one id. ToExecutionEvent classifies an order
 * snapshot, then delegates to ToProtoOAOrder and, for full fills, to ToOpenPosition. Conversions
 * read and update shared state: symbolIds, alpacaOrderIds, pendingOrders, orderIndex and the
 * position notes written by RecordPositionNote.
 */
using System.Net.Http.Headers;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using OpenAPI.Net;
using Orders;
using Bar = Orders.Bar;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    IDisposable,
    WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream,
    WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,
    WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource,
    WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
{
    private static HttpClient CreateHttpClient(AlpacaApiConfiguration config, HttpMessageHandler? httpMessageHandler)
    {
        var apiRoot = config.ResolveTradingBaseUrl().Trim().TrimEnd('/');
        if (apiRoot.EndsWith("/v2", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the three characters of "/v2", which leaves the API root that request paths
            // are resolved against.
            apiRoot = apiRoot[..^3];
        }

        // A caller-supplied handler is wrapped with disposeHandler false, so the HttpClient does
        // not dispose it. The default handler does not follow redirects automatically.
        var client = httpMessageHandler == null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            : new HttpClient(httpMessageHandler, false);
        // The appended "/" makes relative request paths resolve under the root instead of
        // replacing its last segment.
        client.BaseAddress = new Uri(apiRoot + "/", UriKind.Absolute);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Each auth header is added only when its value is non-blank, so a client can be built
        // without credentials. ValidateCredentials is the check that throws when either value is
        // missing.
        if (!string.IsNullOrWhiteSpace(config.ApiKey))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("APCA-API-KEY-ID", config.ApiKey.Trim());
        }

        if (!string.IsNullOrWhiteSpace(config.ApiSecret))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("APCA-API-SECRET-KEY", config.ApiSecret.Trim());
        }

        return client;
    }

    private void ValidateCredentials()
    {
        if (string.IsNullOrWhiteSpace(apiConfiguration.ApiKey) || string.IsNullOrWhiteSpace(apiConfiguration.ApiSecret))
        {
            throw new InvalidOperationException("Alpaca broker requests need AlpacaApiConfiguration.ApiKey and ApiSecret.");
        }
    }

    private long ResolveSymbolId(string ticker)
    {
        if (string.IsNullOrWhiteSpace(ticker))
        {
            throw new InvalidOperationException("Alpaca symbol is required.");
        }

        var resolution = TradingVenueSymbolResolver.ResolveForDataFeed(ticker, this.ProviderId);
        // The ticker's resolved asset class must match the configured venue: Crypto when UseCrypto
        // is set, Equity otherwise. Any mismatch throws instead of producing an id.
        if (resolution.AssetClass != (apiConfiguration.UseCrypto ? AssetClass.Crypto : AssetClass.Equity))
        {
            var venue = UseCrypto
                ? "Alpaca broker instance is configured for crypto trading; "
                : "Alpaca broker instance is configured for US equity trading; ";
            throw new AlpacaApiException(venue + $"symbol {ticker} resolved to {resolution.AssetClass}.", null, null);
        }

        // Ids are cached by the resolved ticker rather than the input string, so any input that
        // resolves to the same ticker gets one id from HashOrderId.
        return symbolIds.GetOrAdd(resolution.Ticker, _ => HashOrderId(resolution.Ticker));
    }

    /// <summary>
    /// Returns without action for a non-positive id, for the same client, when this client already
    /// has the entry, or when the source has none. Otherwise it only checks that this client
    /// derives the same id for the source's ticker, and throws on a mismatch.
    /// </summary>
    internal void CacheSymbolReference(AlpacaClient source, long positionId)
    {
        if (positionId <= 0)
        {
            return;
        }

        if (ReferenceEquals(source, this) || symbolEntries.ContainsKey(positionId))
        {
            return;
        }

        if (!source.symbolEntries.TryGetValue(positionId, out var existing))
        {
            return;
        }

        if (ResolveSymbolId(existing.Symbol.Ticker) != positionId)
        {
            throw new InvalidOperationException("Alpaca position id does not match the symbol id of " + existing.Symbol.Ticker + ".");
        }
    }

    /// <summary>
    /// Throws an AlpacaApiException when the id has no entry in symbolEntries for this session.
    /// </summary>
    private SymbolEntry GetPositionSymbol(long positionId)
    {
        if (!symbolEntries.TryGetValue(positionId, out var position))
        {
            throw new AlpacaApiException($"Alpaca position {positionId} is not registered in this session.", null, null);
        }

        return position;
    }

    /// <summary>
    /// A lot count of zero or below throws. A null label or comment becomes an empty string.
    /// </summary>
    private static ProtoOATradeData BuildTradeData(long symbolId, ProtoOATradeSide side, long lots, string? label, string? comment)
    {
        var tradeData = new ProtoOATradeData
        {
            SymbolId = symbolId,
            TradeSide = side,
            Volume = lots > 0 ? lots : throw new InvalidOperationException("Alpaca lot quantity must be positive."),
            Label = label ?? string.Empty,
            Comment = comment ?? string.Empty
        };

        return tradeData;
    }

    private ProtoOAOrder ToProtoOAOrder(OrderSnapshot order)
    {
        var positionId = ResolveSymbolId(order.Symbol);
        var orderId = HashOrderId(order.AlpacaOrderId);
        // The Alpaca order id is stored under its hashed id only while IsOrderFinished is false.
        if (!IsOrderFinished(order))
        {
            alpacaOrderIds[orderId] = order.AlpacaOrderId;
        }

        // Protection state is taken from pendingOrders first, then from the orderIndex record, and
        // otherwise defaults to the client order id as label, with no comment or position and both
        // flags false.
        ProtectionState state;
        if (pendingOrders.TryGetValue(orderId, out var pending))
        {
            state = pending;
        }
        else if (orderIndex.TryGetOrder(orderId, out var record))
        {
            state = new ProtectionState(
                !string.IsNullOrWhiteSpace(record.Label) ? record.Label : order.ClientOrderId,
                record.Comment,
                positionId,
                order.Side,
                order.UpdatedAtUtc,
                record.IsClosingOrder,
                record.IsProtectiveOrder,
                0L);
        }
        else
        {
            state = new ProtectionState(order.ClientOrderId, null, null, null, null, false, false, 0L);
        }

        var commentText = BuildLinkedComment(order, state.Comment);
        var tradeData = BuildTradeData(
            positionId,
            order.Side,
            ToNanoUnits(order.Quantity),
            state.Label,
            commentText);
        // The order counts as closing if the chosen state or the orderIndex record marks it
        // closing or protective. The record is checked even when the state came from
        // pendingOrders.
        var closingOrder = state.IsClosingOrder
            || state.IsProtectiveOrder
            || (orderIndex.TryGetOrder(orderId, out var linkedRecord) && (linkedRecord.IsClosingOrder || linkedRecord.IsProtectiveOrder));
        var alpacaOrder = new ProtoOAOrder
        {
            OrderId = orderId,
            OrderType = order.OrderType,
            OrderStatus = order.OrderStatus,
            TradeData = tradeData,
            ClosingOrder = closingOrder,
            UtcLastUpdateTimestamp = new DateTimeOffset(order.UpdatedAtUtc).ToUnixTimeMilliseconds()
        };

        // The open timestamp comes from submission time, while the last-update timestamp above
        // comes from UpdatedAtUtc.
        tradeData.OpenTimestamp = new DateTimeOffset(order.SubmittedAtUtc).ToUnixTimeMilliseconds();
        if (order.FilledAveragePrice != null)
        {
            alpacaOrder.ExecutionPrice = (double)order.FilledAveragePrice.Value;
        }

        if (order.LimitPrice != null)
        {
            alpacaOrder.LimitPrice = (double)order.LimitPrice.Value;
        }

        if (order.StopPrice != null)
        {
            alpacaOrder.StopPrice = (double)order.StopPrice.Value;
        }

        // Executed volume and the position id are set only once some quantity has filled. An
        // unfilled order carries neither.
        if (order.FilledQuantity > 0m)
        {
            alpacaOrder.ExecutedVolume = ToNanoUnits(order.FilledQuantity);
            alpacaOrder.PositionId = positionId;
        }

        // Every conversion records the order's label and comment as a position note.
        // ToProtoOAPosition later reads these notes back through ResolvePositionNote.
        RecordPositionNote(order.Symbol, order.Side, orderId, state.Label, state.Comment, order.UpdatedAtUtc);
        return alpacaOrder;
    }

    /// <summary>
    /// Side follows IsShort. Label and comment come from the position note, or are empty when there
    /// is none. The update timestamp is the current time, not a broker time. Stop loss and take
    /// profit are set only when supplied.
    /// </summary>
    private ProtoOAPosition ToProtoOAPosition(Orders.Position position, ProtectionLevels protection = default)
    {
        var positionId = ResolveSymbolId(position.Symbol);
        var tradeSide = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        var agentMetadata = ResolvePositionNote(positionId, tradeSide);
        var alpacaPosition = new ProtoOAPosition
        {
            PositionId = positionId,
            Price = (double)position.AverageEntryPrice,
            UtcLastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            TradeData = BuildTradeData(
                positionId,
                tradeSide,
                ToNanoUnits(position.Quantity),
                agentMetadata?.Label ?? string.Empty,
                agentMetadata?.Comment ?? string.Empty)
        };

        if (protection.StopLoss.HasValue)
        {
            alpacaPosition.StopLoss = (double)protection.StopLoss.Value;
        }

        if (protection.TakeProfit.HasValue)
        {
            alpacaPosition.TakeProfit = (double)protection.TakeProfit.Value;
        }

        return alpacaPosition;
    }

    private ProtoOAExecutionEvent ToExecutionEvent(OrderSnapshot order, long? fallbackPositionId, ProtectionLevels protection = default)
    {
        var orderId = HashOrderId(order.AlpacaOrderId);
        var status = order.OrderStatus;
        ProtoOAExecutionType executionType;

        // The order of checks matters. A status of Cancelled with IsPartiallyFilled true yields
        // OrderPartialFill, because the partial-fill check runs before the cancelled check.
        if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled)
        {
            executionType = ProtoOAExecutionType.OrderFilled;
        }
        else if (order.IsPartiallyFilled)
        {
            executionType = ProtoOAExecutionType.OrderPartialFill;
        }
        else if (status == ProtoOAOrderStatus.OrderStatusRejected || status == ProtoOAOrderStatus.OrderStatusExpired)
        {
            executionType = ProtoOAExecutionType.OrderRejected;
        }
        else if (status == ProtoOAOrderStatus.OrderStatusCancelled)
        {
            executionType = ProtoOAExecutionType.OrderCancelled;
        }
        else
        {
            executionType = ProtoOAExecutionType.OrderAccepted;
        }

        var executionEvent = new ProtoOAExecutionEvent
        {
            ExecutionType = executionType,
            Order = ToProtoOAOrder(order)
        };

        // A position is attached only for a full fill. It uses the caller's fallback id or, when
        // that is null, the ticker's symbol id.
        if (executionType == ProtoOAExecutionType.OrderFilled)
        {
            executionEvent.Position = ToOpenPosition(order, fallbackPositionId ?? ResolveSymbolId(order.Symbol), protection);
        }

        if (executionType == ProtoOAExecutionType.OrderRejected)
        {
            executionEvent.ErrorCode = "ALPACA_ORDER_REJECTED";
        }

        if (!IsOrderFinished(order))
        {
            alpacaOrderIds[orderId] = order.AlpacaOrderId;
        }

        return executionEvent;
    }

    /// <summary>
    /// FilledAveragePrice must have a value, since reading .Value on an empty nullable throws
    /// InvalidOperationException. The filled quantity, not the ordered quantity, becomes the
    /// position volume.
    /// </summary>
    private ProtoOAPosition ToOpenPosition(OrderSnapshot order, long fallbackPositionId, ProtectionLevels protection = default)
    {
        var volume = ToNanoUnits(order.FilledQuantity);
        var alpacaPosition = new ProtoOAPosition
        {
            PositionId = fallbackPositionId,
            Price = (double)order.FilledAveragePrice!.Value,
            UtcLastUpdateTimestamp = new DateTimeOffset(order.UpdatedAtUtc).ToUnixTimeMilliseconds(),
            TradeData = BuildTradeData(fallbackPositionId, order.Side, volume, ResolveOrderLabel(order), GetOrderComment(order))
        };

        if (protection.StopLoss.HasValue)
        {
            alpacaPosition.StopLoss = (double)protection.StopLoss.Value;
        }

        if (protection.TakeProfit.HasValue)
        {
            alpacaPosition.TakeProfit = (double)protection.TakeProfit.Value;
        }

        return alpacaPosition;
    }

    internal static ProtoOATrendbar ToProtoOATrendbar(Bar bar, int digitShift = 4)
    {
        var timestampMilliseconds = new DateTimeOffset(bar.TimestampUtc).ToUnixTimeMilliseconds();
        // ValidateProtectionOrder receives the timestamp and every OHLCV value before any
        // conversion takes place.
        ValidateProtectionOrder(timestampMilliseconds, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
        // Low is the base price, and open, high and close are stored as deltas from it. For
        // example, relative prices of low 100 and high 130 give a DeltaHigh of 30. Each price is
        // converted with the same digitShift, which defaults to 4.
        var low = ToRelativePriceWithDigits(bar.Low, digitShift);
        var open = ToRelativePriceWithDigits(bar.Open, digitShift);
        var high = ToRelativePriceWithDigits(bar.High, digitShift);
        var close = ToRelativePriceWithDigits(bar.Close, digitShift);
        return new ProtoOATrendbar
        {
            UtcTimestampInMinutes = checked((uint)(timestampMilliseconds / 60000)),
            Low = low,
            DeltaOpen = checked((ulong)(open - low)),
            DeltaHigh = checked((ulong)(high - low)),
            DeltaClose = checked((ulong)(close - low)),
            Volume = bar.Volume
        };
    }
}
