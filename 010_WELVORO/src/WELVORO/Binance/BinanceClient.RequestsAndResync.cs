/*
 * Looks up single orders by symbol and client order ID, retrying when Binance returns error code
 * -2013, and uses those lookups to resync every tracked order. ResyncTrackedOrdersAsync refetches
 * each order and parses it. It then reattaches the stored label, resets the order's
 * processedExecutionIds entry and passes the order to SendProtoOrderAsync. GetSymbolByNameAsync
 * awaits GetSymbolsAsync and then resolves metadata by trimmed, exact name.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using BinanceResources = global::Resources.BinanceResources;
namespace WELVORO.Binance;
/// <summary>
/// Provides access to Binance market data and trading endpoints.
/// </summary>
public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource, IDisposable
{
private async Task<JsonDocument> SendRequestAsync(
    string symbol,
    string clientOrderId,
    CancellationToken cancellationToken)
{
    // Up to three attempts; only error code -2013 is retried, and any other exception propagates
    // at once.
    for (var attempt = 0; attempt < 3; attempt++)
    {
        try
        {
            return await this.SendRequestAsync(
                HttpMethod.Get,
                BinanceResources.StringTable.ResourceText238(),
                new Dictionary<string, string>
                {
                    [BinanceResources.StringTable.ResourceText54()] = symbol,
                    [BinanceResources.StringTable.ResourceText378()] = clientOrderId,
                },
                true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (BinanceApiException binanceApiException) when (binanceApiException.Code == -2013)
        {
            // Linear backoff of 250, 500, then 750 ms; the delay also runs after the third
            // failure, before the loop ends.
            await Task.Delay(250 * (attempt + 1), cancellationToken).ConfigureAwait(false);
        }
    }

    // Reached only after three consecutive -2013 responses.
    throw new BinanceApiException(
        "Binance native request recovery exhausted unexpectedly.");
}

/// <summary>
/// Gets symbol metadata using the exact Binance symbol key.
/// </summary>
private async Task<BinanceSymbol> GetSymbolByNameAsync(
    string nativeSymbol,
    CancellationToken cancellationToken)
{
    await this.GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
    // Only surrounding whitespace is forgiven; the key must otherwise match exactly.
    if (this.symbolsByName.TryGetValue(nativeSymbol.Trim(), out var exact))
    {
        return exact;
    }

    throw new BinanceApiException($"Binance symbol info not found for native key {nativeSymbol}.");
}

private async Task ResyncTrackedOrdersAsync(CancellationToken cancellationToken)
{
    // ToArray walks a snapshot, so the dictionary may change during the awaits below without
    // breaking the loop.
    foreach (var (clientOrderId, orderId) in this.orderIdsByClientId.ToArray())
    {
        try
        {
            using var response = await this.SendRequestAsync(this.RequireSymbol(orderId).Symbol, clientOrderId, cancellationToken)
                .ConfigureAwait(false);
            var order = this.ParseOrder(response.RootElement, this.RequireSymbol(orderId));
            if (this.clientOrderSymbols.TryGetValue(clientOrderId, out var label))
            {
                this.orderLabels[order.OrderId] = label;
            }

            // Sets this order's entry to zero before the order is republished.
            this.processedExecutionIds[orderId] = 0;
            await this.SendProtoOrderAsync(clientOrderId, order).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The first failure ends the whole resync, so any remaining orders are not visited.
            throw this.RaiseMarketDataFault(clientOrderId, error);
        }
    }
}
}
