/*
 * Gathers order history for every symbol keyed in processedExecutionIds whose quote asset equals
 * the trimmed, upper-cased account currency. For each such symbol it walks backward from endTime
 * in adjacent one-day windows. Within a window it pages forward by order id until a page comes
 * back short. Each symbol contributes at most limit orders, newest by last update, and the merged
 * list is cut to limit by descending OrderId.
 */
using System.Globalization;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// A limit of zero still sends one window's requests per symbol but returns an empty array.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long endTime, long startTime, CancellationToken cancellationToken, int limit)
    {
        var orders = new List<ProtoOAOrder>();
        foreach (var symbolId in this.processedExecutionIds.Keys)
        {
            var symbol = this.RequireSymbol(symbolId);
            if (symbol.QuoteAsset != this.apiConfiguration.AccountCurrency.Trim().ToUpperInvariant())
            {
                continue;
            }

            var pageOrders = new List<ProtoOAOrder>();
            var endCursor = endTime;
            while (true)
            {
                // Windows tile without gaps: with endTime 200,000,000 and startTime 0 they are
                // 113,600,001–200,000,000, then 27,200,001–113,600,000, then 0–27,200,000.
                var startCursor = Math.Max(startTime, endCursor - 86399999);
                long? nextCursor = null;
                while (true)
                {
                    Dictionary<string, string> parameters = new()
                    {
                        [StringTable.ResourceText54()] = symbol.Symbol,
                        [StringTable.ResourceText273()] = StringTable.ResourceText274()
                    };

                    // The first request of a window carries no id cursor; later ones resume just
                    // past the highest id already read.
                    if (nextCursor is not null)
                    {
                        parameters[StringTable.ResourceText56()] = nextCursor.Value.ToString(CultureInfo.InvariantCulture);
                    }

                    parameters[StringTable.ResourceText276()] = startCursor.ToString(CultureInfo.InvariantCulture);
                    parameters[StringTable.ResourceText277()] = endCursor.ToString(CultureInfo.InvariantCulture);

                    using var response = await this.SendRequestAsync(HttpMethod.Get, StringTable.ResourceText320(), parameters, true, cancellationToken).ConfigureAwait(false);

                    long maxOrderId = -1;
                    var passedWindow = false;
                    foreach (var element in response.RootElement.EnumerateArray())
                    {
                        // An element whose value under this key lies beyond the window end ends
                        // the page and blocks further paging in this window.
                        if (JsonElementExtensions.GetInt64Property(element, StringTable.ResourceText76(), 0L) > endCursor)
                        {
                            passedWindow = true;
                            break;
                        }

                        if (JsonElementExtensions.GetInt64Property(element, StringTable.ResourceText76(), 0L) < startCursor)
                        {
                            continue;
                        }

                        long orderId = JsonElementExtensions.GetInt64Property(element, StringTable.ResourceText56(), 0L);
                        // Ids below the requested cursor mean the response broke the
                        // forward-paging order, so the call fails rather than loop or duplicate.
                        if (nextCursor is not null && orderId < nextCursor.Value)
                        {
                            throw new BinanceApiException(StringTable.ResourceText321(), 0, 0, null, false, null);
                        }

                        if (orderId > maxOrderId)
                        {
                            maxOrderId = orderId;
                        }

                        pageOrders.Add(this.ParseOrder(element, symbol));
                    }

                    // A page of 1000 or more elements is taken as possibly truncated, so another
                    // request follows.
                    if (!passedWindow && response.RootElement.GetArrayLength() >= 1000 && maxOrderId >= 0)
                    {
                        nextCursor = checked(maxOrderId + 1);
                        continue;
                    }

                    break;
                }

                // The limit check uses the symbol's running count, so older windows are skipped
                // once enough orders are collected.
                endCursor -= 86400000;
                if (endCursor < startTime || pageOrders.Count >= limit)
                {
                    break;
                }
            }

            orders.AddRange(pageOrders.OrderByDescending(order => order.UtcLastUpdateTimestamp).Take(limit));
        }

        return orders.OrderByDescending(order => order.OrderId).Take(limit).ToArray();
    }
}
