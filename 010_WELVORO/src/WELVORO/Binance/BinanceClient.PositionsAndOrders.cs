/*
 * Part of the Binance client that closes positions, cancels and re-prices pending orders, turns
 * fills into deals and screens stream events. Closing, cancelling and amending send signed
 * requests through SendRequestAsync and wrap the reply in a ProtoOAExecutionEvent whose type comes
 * from MapExecutionType. The faultRaised flag is shared: ListenAsync keeps sending its periodic
 * request only while it is set, and ProcessEventMessage clears it when a depth sequence arrives
 * out of order, which ends that loop after its next wait.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using App.Serialization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// Repeats every 30 minutes while faultRaised stays set; the flag is checked again after the
    /// wait, so a clear during the delay stops the loop without another request. Failed requests
    /// are only logged, and the loop goes on.
    /// </summary>
    private async Task ListenAsync(CancellationToken ct)
    {
        while (faultRaised)
        {
            await Task.Delay(TimeSpan.FromMinutes(30), ct);
            if (!faultRaised) break;
            
            try
            {
                await SendRequestAsync(new HttpMethod(StringTable.ResourceText69()), StringTable.ResourceText54(), null, true, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(StringTable.ResourceText56(), ex.Message);
            }
        }
    }

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default)
    {
        // dispatchStarted is invoked only after the reply has been read, so a request that throws
        // never reaches it.
        return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(async dispatchStarted =>
        {
            using var doc = await SendRequestAsync(new HttpMethod(StringTable.ResourceText103()), StringTable.ResourceText157(), new Dictionary<string, string>
            {
                [StringTable.ResourceText159()] = positionId.ToString(CultureInfo.InvariantCulture),
                [StringTable.ResourceText161()] = RequireSymbol(positionId).Symbol
            }, true, cancellationToken);

            // A reply without the id property gives order id 0; the cancelled status makes
            // MapExecutionType return OrderCancelled.
            var order = new ProtoOAOrder
            {
                OrderId = doc.RootElement.TryGetProperty(StringTable.ResourceText163(), out var id) ? id.GetInt64() : 0,
                OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled
            };
            dispatchStarted();
            return new ProtoOAExecutionEvent { ExecutionType = MapExecutionType(order), Order = order };
        }, true);
    }

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default)
    {
        // Always throws, whatever arguments are passed.
        throw new NotSupportedException(StringTable.ResourceText94());
    }

    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
    {
        // Costs one extra request: the order's symbol is fetched before the cancel can name it.
        var pair = await LookupSymbolAsync(orderId, cancellationToken);
        using var doc = await SendRequestAsync(new HttpMethod(StringTable.ResourceText103()), StringTable.ResourceText167(), new Dictionary<string, string>
        {
            [StringTable.ResourceText169()] = StringTable.ResourceText171(),
            [StringTable.ResourceText173()] = orderId.ToString(CultureInfo.InvariantCulture),
            [StringTable.ResourceText175()] = pair.Item1
        }, true, cancellationToken);

        // Falls back to the requested id when the reply has no id property.
        var order = new ProtoOAOrder
        {
            OrderId = doc.RootElement.TryGetProperty(StringTable.ResourceText177(), out var id) ? id.GetInt64() : orderId,
            OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled
        };
        return new ProtoOAExecutionEvent { ExecutionType = MapExecutionType(order), Order = order };
    }

    public async Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default)
    {
        // Binance cannot change a working order's prices, so the open order is read first, then
        // cancelled and placed again with its symbol, side, type and unfilled volume at the new
        // prices. A price not given keeps the order's own.
        var working = (await ReconcileAsync(cancellationToken)).Order.FirstOrDefault(order => order.OrderId == orderId)
            ?? throw new InvalidOperationException($"Binance order {orderId} is not open.");
        // A failed cancel throws here, so no replacement is placed and no replaced event is returned.
        await CancelOrderAsync(orderId, cancellationToken);
        // Only the unfilled part is placed again, so an order of 5 with 2 executed comes back as
        // 3. If this placement throws, the original has already been cancelled and stays so.
        var replacement = await PlacePendingOrderAsync(working.TradeData.SymbolId, working.OrderType, working.TradeData.TradeSide,
            working.TradeData.Volume - working.ExecutedVolume,
            limitPrice ?? (working.HasLimitPrice ? working.LimitPrice : null),
            stopPrice ?? (working.HasStopPrice ? working.StopPrice : null),
            working.TradeData.Label, working.TradeData.Comment, cancellationToken: cancellationToken);
        // The accepted replacement is reported as the replaced order; a fill or rejection keeps its own type.
        if (replacement.ExecutionType == ProtoOAExecutionType.OrderAccepted)
            replacement.ExecutionType = ProtoOAExecutionType.OrderReplaced;
        return replacement;
    }

    private ProtoOADeal BuildDeal(BinanceSymbol symbol, long dealId, long orderId, ProtoOATradeSide tradeSide, decimal volume, decimal executionPrice, long timestamp, decimal commission, string commissionAsset)
    {
        // A positive commission charged in neither the base nor the quote asset is refused; a zero
        // commission in any asset passes.
        if (commission > 0 && commissionAsset != symbol.BaseAsset && commissionAsset != symbol.QuoteAsset)
            throw new BinanceApiException(StringTable.ResourceText95(), 0, 0, null, false, null);

        // Quote-asset commission is scaled to 8 decimal places to match MoneyDigits; base-asset
        // commission becomes 0 units.
        var commissionUnits = commissionAsset == symbol.QuoteAsset ? commission * 100000000m : 0m;
        // Refuses a commission finer than 8 decimals: 0.00012345 gives 12345 units, while
        // 0.000123456 gives 12345.6 and throws.
        if (commissionUnits != decimal.Truncate(commissionUnits))
            throw new BinanceApiException(StringTable.ResourceText96(), 0, 0, null, false, null);

        var deal = new ProtoOADeal
        {
            DealId = StableId(StringTable.ResourceText97() + symbol.Symbol + StringTable.ResourceText58() + dealId),
            OrderId = StableId(StringTable.ResourceText57() + symbol.Symbol + StringTable.ResourceText58() + orderId),
            SymbolId = symbol.SymbolId,
            PositionId = symbol.SymbolId,
            TradeSide = tradeSide,
            Volume = CryptoQuantityEncoding.Encode(volume),
            FilledVolume = CryptoQuantityEncoding.Encode(volume),
            ExecutionPrice = (double)executionPrice,
            ExecutionTimestamp = timestamp,
            UtcLastUpdateTimestamp = timestamp,
            CreateTimestamp = timestamp,
            DealStatus = ProtoOADealStatus.Filled,
            MoneyDigits = 8
        };
        // Stored negative, so 12345 units become -12345; the checked cast throws rather than
        // wrapping when the value leaves the long range.
        deal.Commission = checked(0L - (long)commissionUnits);
        return deal;
    }

    private static ProtoOAExecutionType MapExecutionType(ProtoOAOrder order, bool isAmendment = false)
    {
        var status = order.OrderStatus;
        // Expired orders are reported as rejected; any status other than rejected, expired or
        // cancelled counts as accepted, or as replaced for an amendment.
        if (status == ProtoOAOrderStatus.OrderStatusRejected || status == ProtoOAOrderStatus.OrderStatusExpired) return ProtoOAExecutionType.OrderRejected;
        if (status == ProtoOAOrderStatus.OrderStatusCancelled) return ProtoOAExecutionType.OrderCancelled;
        return isAmendment ? ProtoOAExecutionType.OrderReplaced : ProtoOAExecutionType.OrderAccepted;
    }

    private bool ProcessEventMessage(string eventType, JsonElement payload)
    {
        // While listening, three event types each bump lastTradeId, and every event type returns
        // true.
        if (isListening)
        {
            if (eventType == StringTable.ResourceText98() || eventType == StringTable.ResourceText99() || eventType == StringTable.ResourceText100())
                lastTradeId++;
            return true;
        }

        // Outside listening, only one event type is checked, and only once firstDepthSequence is
        // positive.
        if (eventType != StringTable.ResourceText100() || firstDepthSequence <= 0)
            return false;

        if (!faultRaised)
            throw new BinanceApiException(StringTable.ResourceText101(), 0, 0, null, false, null);

        // A missing sequence reads as 0, which is always below a positive firstDepthSequence and
        // so returns true.
        var sequence = JsonElementExtensions.GetInt64Property(payload, StringTable.ResourceText39(), 0L);
        if (sequence < firstDepthSequence)
            return true;

        // With firstDepthSequence 100 and lastEventTicks 120, a sequence of 95 returns true, 120
        // clears faultRaised and throws, and 121 returns false.
        if (sequence <= lastEventTicks)
        {
            faultRaised = false;
            throw new BinanceApiException(StringTable.ResourceText102(), 0, 0, null, false, null);
        }
        return false;
    }
    
    private async Task<(string, long)> LookupSymbolAsync(long orderId, CancellationToken ct)
    {
        using var doc = await SendRequestAsync(new HttpMethod(StringTable.ResourceText103()), StringTable.ResourceText603(), new Dictionary<string, string>
        {
                [StringTable.ResourceText279()] = orderId.ToString(CultureInfo.InvariantCulture)
        }, true, ct);
        // GetProperty throws if the reply lacks either property, so a lookup never returns a
        // missing value silently.
        return (doc.RootElement.GetProperty(StringTable.ResourceText203()).GetString(), doc.RootElement.GetProperty(StringTable.ResourceText409()).GetInt64());
    }
}
