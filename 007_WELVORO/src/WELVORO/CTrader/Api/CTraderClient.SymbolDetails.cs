/*
 * Validates and builds order-amendment requests for limit, stop and stop-limit orders, and exposes
 * async entry points for symbol metadata, quantity and price contracts, order cancellation and
 * deal history, each of which hands off to other members of the partial class. Symbol lookups go
 * through a cache whose entries carry a version stamp. An entry counts only while its stamp equals
 * the shared cacheVersion counter, so raising that counter retires every cached symbol at once.
 * BuildAmendOrderRequest is static and so reads no instance state of the client.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

// ReSharper disable AccessToModifiedClosure, InconsistentNaming

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// Checks the arguments first, then sets only the price fields that fit the existing order's
    /// type. A Limit order must receive exactly a limit price and a Stop order exactly a stop
    /// price. A StopLimit order receives a stop price plus a slippage in points, recomputed from
    /// the new or retained prices. Any other order type throws NotSupportedException.
    /// </summary>
    internal static ProtoOAAmendOrderReq BuildAmendOrderRequest(long accountId, ProtoOAOrder existing,
        double? detailLimitPrice, double? detailStopPrice,
        int? symbolDigits)
    {
        ProtoOAAmendOrderReq req;
        decimal direction;
        double existingLimitPrice;
        double stopPrice;
        double limitPrice;
        if (accountId <= 0)
            throw new ArgumentOutOfRangeException(nameof(accountId), accountId, "Account ID must be positive.");
        ArgumentNullException.ThrowIfNull(existing, nameof(existing));
        if (existing.OrderId <= 0)
            throw new InvalidDataException("Order ID is required to amend an order.");
        if (existing.TradeData is null || existing.TradeData.SymbolId <= 0)
            throw new InvalidDataException(
                $"Order {existing.OrderId} TradeData is required to amend an order.");

        // At least one price must be supplied, so an amendment with neither is rejected before any
        // type-specific check.
        if (!detailLimitPrice.HasValue && !detailStopPrice.HasValue)
            throw new ArgumentException("Can not edit an existing order to activate a price contract.");

        ValidatePriceArgument(detailLimitPrice, nameof(detailLimitPrice));
        ValidatePriceArgument(detailStopPrice, nameof(detailStopPrice));

        req = new ProtoOAAmendOrderReq
        {
            CtidTraderAccountId = accountId,
            OrderId = existing.OrderId
        };
        switch (existing.OrderType)
        {
            case ProtoOAOrderType.Limit:
                if (!detailLimitPrice.HasValue || detailStopPrice.HasValue)
                    throw new ArgumentException("Can not edit an existing order to deactivate a price contract.");
                req.LimitPrice = detailLimitPrice.Value;
                break;
            case ProtoOAOrderType.Stop:
                if (detailLimitPrice.HasValue || !detailStopPrice.HasValue)
                    throw new ArgumentException("Cannot amend a limit price on a Stop order.");
                req.StopPrice = detailStopPrice.Value;
                break;
            case ProtoOAOrderType.StopLimit:
                // symbolDigits is required only here, because it scales slippage points into price
                // units. A null or out-of-range value throws.
                if (symbolDigits is not (>= 0 and <= 15))
                    throw new ArgumentOutOfRangeException(nameof(symbolDigits), symbolDigits,
                        "Symbol digits must be between 0 and 15.");
                // The current limit price is not read from the order but rebuilt from the stop
                // price and a positive slippage. Without both, the existing limit cannot be
                // preserved.
                if (!existing.HasStopPrice || !existing.HasSlippageInPoints || existing.SlippageInPoints <= 0)
                    throw new InvalidDataException(
                        $"Order {existing.OrderId} does not contain a stop price and slippage.");
                ValidatePriceArgument(existing.StopPrice, nameof(existing));
                direction = existing.TradeData.TradeSide switch
                {
                    ProtoOATradeSide.Buy => decimal.One,
                    ProtoOATradeSide.Sell => decimal.MinusOne,
                    _ => throw new InvalidDataException("Order trade side must be Buy or Sell.")
                };
                // Computed in decimal as stop plus direction times points times the point-size
                // factor. A Buy with stop 1.10000, 20 points and a factor of 0.00001 gives
                // 1.10020, and the same Sell gives 1.09980.
                existingLimitPrice = (double)((decimal)existing.StopPrice +
                                              direction * existing.SlippageInPoints *
                                              PowerOfTen(-symbolDigits.Value));
                // A price left null keeps its existing value. Amending only the stop therefore
                // keeps the old limit, and the slippage below is recomputed against the new stop.
                stopPrice = detailStopPrice ?? existing.StopPrice;
                limitPrice = detailLimitPrice.GetValueOrDefault(existingLimitPrice);
                ValidatePriceArgument(stopPrice, nameof(detailStopPrice));
                ValidatePriceArgument(limitPrice, nameof(detailLimitPrice));
                req.StopPrice = stopPrice;
                req.SlippageInPoints = ComputeSlippageInPoints(existing.TradeData.TradeSide, stopPrice, limitPrice,
                    symbolDigits.Value, nameof(detailLimitPrice));
                break;
            default:
                throw new NotSupportedException(
                    $"Cannot amend an unknown order type. (Order {existing.OrderId} is {existing.OrderType}).");
        }

        return req;
    }

    /// <summary>
    /// Returns "null" for a null payload or one whose ToString is null or whitespace. Otherwise
    /// carriage returns and line feeds become spaces and the ends are trimmed, so the text stays on
    /// a single line.
    /// </summary>
    private static string FormatPayload(object? payload)
    {
        if (payload is null) return "null";

        var text = payload.ToString();
        return string.IsNullOrWhiteSpace(text) ? "null" : text.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    ///     Retrieves the ProtoOASymbol metadata for the given symbol ID, using the session cache when available.
    /// </summary>
    public async Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId,
        CancellationToken cancellationToken = default)
    {
        return await GetSymbolDetailsAsync(symbolId, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Retrieves the pinned ProtoOASymbol metadata for the given symbol ID, using the session cache when available.
    /// </summary>
    public async Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId, bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        // A cache hit returns without a request, and forceRefresh skips the lookup entirely.
        if (!forceRefresh && TryGetCachedSymbol(symbolId, out var symbol)) return symbol!;
        // Incrementing the version makes every entry stamped with the previous value fail the
        // comparison in TryGetCachedSymbol. After this point all cached symbols, not only this
        // one, are treated as missing.
        _ = Interlocked.Increment(ref cacheVersion);

        // Need to fetch from API — request full symbol details
        return await GetSymbolByIdAsync(symbolId, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Batch retrieval: fetches symbol details for multiple IDs.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, ProtoOASymbol>> GetSymbolDetailsBatchAsync(
        IReadOnlyList<long> symbolIds, CancellationToken cancellationToken = default)
    {
        return await GetSymbolsByIdAsync(symbolIds, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Checks the symbol cache for an entry that belongs to the current cache version.
    /// </summary>
    private bool TryGetCachedSymbol(long symbolId, out ProtoOASymbol? symbol)
    {
        // Interlocked.Read gives an atomic 64-bit read of a counter other threads may be
        // incrementing. A stale entry stays in the dictionary and is simply reported as a miss.
        if (symbolCache.TryGetValue(symbolId, out var cached) && cached.Item2 == Interlocked.Read(ref cacheVersion))
        {
            symbol = cached.Item1;
            return true;
        }

        // On a miss the out value is null, so callers must test the return value before using it.
        symbol = null!;
        return false;
    }

    /// <summary>
    ///     Gets the quantity contract (min, max, step) for a symbol.
    /// </summary>
    public async Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId,
        CancellationToken cancellationToken = default)
    {
        return await GetSymbolQuantityContractAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Gets the price contract (price precision) for a symbol.
    /// </summary>
    public async Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId,
        CancellationToken cancellationToken = default)
    {
        return await GetSymbolPriceContractAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Cancels a pending order.
    /// </summary>
    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteCancelAsync(orderId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Gets a slice of recent deal history. The caller-facing timestamps are inclusive.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp,
        int limit = 250, CancellationToken cancellationToken = default)
    {
        // The limit parameter defaults to 250 and is forwarded unchanged, with null passed as the
        // fourth argument.
        var result = await GetDealsAsync(
            fromTimestamp,
            toTimestamp,
            limit,
            null,
            cancellationToken).ConfigureAwait(false);
        // ToList copies the sequence into a new list, so the caller receives a materialized
        // IReadOnlyList.
        return result.ToList();
    }
}
