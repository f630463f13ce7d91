/*
 * Restarts market data streaming and rebuilds per-symbol average entry prices from trade history.
 * RestartMarketDataAsync closes every socket and resets each depth book, then, only when market
 * subscriptions exist, reconnects the streams and re-requests depth for every tracked symbol.
 * RefreshAverageEntryPricesAsync pages through signed trade history for each symbol quoted in the
 * account currency that has a positive base balance and no known average price. It replays buys
 * and sells into a running position and weighted cost, and stores the cost only if the replay is
 * complete and matches the balance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Serialization;
using WELVORO.Core.LiveBroker;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable,
    ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream, ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task RestartMarketDataAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref lastMessageTicks);
        CloseAllSockets();

        // Every book is emptied before reconnecting so no levels from the closed streams survive;
        // each book is refilled by the depth request sent after the streams reconnect.
        foreach (var book in depthBooks.Values)
            book.Reset();

        // Without subscriptions the sockets stay closed and the books stay empty.
        if (!HasMarketSubscriptions)
            return;

        await ConnectMarketStreamsSerializedAsync(cancellationToken).ConfigureAwait(false);

        foreach (var symbolId in depthBooks.Keys)
            await SendDepthRequestAsync(symbolId, cancellationToken, false).ConfigureAwait(false);
    }

    private async Task RefreshAverageEntryPricesAsync(CancellationToken cancellationToken)
    {
        var quoteAsset = apiConfiguration.AccountCurrency.Trim().ToUpperInvariant();

        foreach (var symbol in symbolsById.Values.Where(
                     s => string.Equals(s.QuoteAsset, quoteAsset, StringComparison.OrdinalIgnoreCase)))
        {
            if (!balancesByAsset.TryGetValue(symbol.BaseAsset, out var balance))
                continue;
            if (balance.Total <= decimal.Zero)
                continue;
            // Symbols that already have a positive average are skipped, so the refresh only fills
            // missing entries.
            if (averagePriceBySymbolId.GetValueOrDefault(symbol.SymbolId) > decimal.Zero)
                continue;

            var position = decimal.Zero;
            var averageCost = decimal.Zero;
            long? fromId = null;
            var complete = true;

            // Pages are capped at 10000. Reaching the last allowed page marks the result
            // incomplete instead of storing it.
            for (var page = 0; page < 10000; page++)
            {
                var query = new Dictionary<string, string>
                {
                    [StringTable.ResourceText54()] = symbol.Symbol,
                    [StringTable.ResourceText273()] = StringTable.ResourceText274(),
                };
                // On the first page fromId is null, so the request starts from id 0.
                query[StringTable.ResourceText275()] = fromId.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);

                using var json = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText322(), query, true, cancellationToken).ConfigureAwait(false);

                var lastId = -1L;
                foreach (var trade in json.RootElement.EnumerateArray())
                {
                    var tradeId = JsonElementExtensions.GetInt64Property(trade, StringTable.ResourceText323(), 0L);
                    // Ids below the cursor are ignored. Within a page, ids must strictly increase,
                    // or the page is rejected with an exception.
                    if (fromId.HasValue && tradeId < fromId.Value)
                        continue;
                    if (tradeId <= lastId)
                        throw new BinanceApiException(StringTable.ResourceText382(), 0, 0, null, false, null);
                    lastId = tradeId;

                    var quantity = JsonElementExtensions.GetDecimalProperty(trade, StringTable.ResourceText326(), decimal.Zero);
                    var commission = JsonElementExtensions.GetDecimalProperty(trade, StringTable.ResourceText327(), decimal.Zero);
                    var commissionAsset = JsonElementExtensions.GetStringProperty(trade, StringTable.ResourceText328(), StringTable.ResourceText26());

                    // A fee paid in a third asset cannot be taken out of the base quantity, so the
                    // replay is flagged incomplete.
                    if (commission > decimal.Zero
                        && commissionAsset != symbol.BaseAsset
                        && commissionAsset != symbol.QuoteAsset)
                    {
                        complete = false;
                    }

                    var fee = commission > decimal.Zero && commissionAsset == symbol.BaseAsset
                        ? commission
                        : decimal.Zero;

                    if (JsonElementExtensions.GetBooleanProperty(trade, StringTable.ResourceText325(), false))
                    {
                        var netQuantity = quantity - fee;
                        if (netQuantity <= decimal.Zero)
                        {
                            complete = false;
                            continue;
                        }

                        var price = JsonElementExtensions.GetDecimalProperty(trade, StringTable.ResourceText77(), decimal.Zero);
                        // This is a weighted average. For example, holding 2 at 100 and buying a
                        // net 1 at 130 gives (200 + 130) / 3 = 110, and the position becomes 3.
                        averageCost = (position * averageCost + netQuantity * price) / (position + netQuantity);
                        position += netQuantity;
                    }
                    else
                    {
                        // A sell removes its quantity plus any base-asset fee. A negative result
                        // means earlier buys were not seen, so the position is clamped to zero and
                        // flagged. Whenever the position is flat, the cost is reset.
                        position -= quantity + fee;
                        if (position < decimal.Zero)
                        {
                            complete = false;
                            position = decimal.Zero;
                        }
                        if (position == decimal.Zero)
                            averageCost = decimal.Zero;
                    }
                }

                // A page with fewer than 1000 entries is treated as the last one.
                if (json.RootElement.GetArrayLength() < 1000)
                    break;

                // A full page with no accepted id cannot advance the cursor, so paging stops.
                if (lastId < 0L)
                {
                    complete = false;
                    break;
                }

                // The checked context makes an overflowing id throw instead of wrapping.
                fromId = checked(lastId + 1L);
                if (page == 9999)
                {
                    complete = false;
                    break;
                }
            }

            // The cost is stored only if the replayed position equals the balance total exactly
            // and the cost is positive.
            if (complete && position == balance.Total && averageCost > decimal.Zero)
                averagePriceBySymbolId[symbol.SymbolId] = averageCost;
        }
    }
}
