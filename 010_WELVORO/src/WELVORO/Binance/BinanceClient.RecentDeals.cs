/*
 * Collects the account's recent trades from the Binance user-trades endpoint and resolves symbols
 * from the cached symbol maps. GetRecentDealsAsync visits each symbol key in processedExecutionIds
 * whose quote asset matches the account currency, walks backwards through one-day windows, pages
 * inside each window by trade id, and merges the results newest-first. GetSymbolIdAsync adds a
 * symbol to that key set once market streams have started, so resolving a symbol by name is what
 * makes its trades visible to GetRecentDealsAsync.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using App.Serialization;

namespace WELVORO.Binance;

public sealed partial class BinanceClient
    : IDisposable,
        ILiveBrokerDepthStream,
        ILiveBrokerTradePrintStream,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerTimeInForceCapability,
        ILiveBrokerMarketDataContinuitySource,
        ILiveBrokerExecutionInventoryAdjustmentSource,
        ILiveBrokerMinuteBarStream
{
    /// <summary>
    /// Returns at most resultLimit deals, newest first, across all tracked symbols, with at most
    /// resultLimit kept per symbol before the final merge.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealsAsync(
        long endMilliseconds,
        long lowerBoundMilliseconds,
        CancellationToken cancellationToken,
        int resultLimit
    )
    {
        var recentDeals = new List<ProtoOADeal>();
        foreach (long symbolId in processedExecutionIds.Keys)
        {
            var symbol = RequireSymbol(symbolId);
            // Symbols quoted in any asset other than the trimmed, upper-cased account currency are
            // skipped.
            if (symbol.QuoteAsset != apiConfiguration.AccountCurrency.Trim().ToUpperInvariant())
            {
                continue;
            }

            var tradesBySymbol = new List<ProtoOADeal>();
            long windowEnd = endMilliseconds;
            // The count is only checked between windows, so one window can push a symbol past
            // resultLimit; the Take below trims the extra trades.
            while (windowEnd >= lowerBoundMilliseconds && tradesBySymbol.Count < resultLimit)
            {
                // Each window spans 86,399,999 ms, so start and end together cover exactly one
                // day. If windowEnd is 86,399,999, then windowStart is 0 unless the lower bound is
                // higher. After the 86,400,000 step below, windowEnd becomes -1, so windows
                // neither overlap nor leave a gap.
                long windowStart = Math.Max(
                    lowerBoundMilliseconds,
                    windowEnd - 86399999L
                );
                // Paging restarts for every window; the first page in a window is requested
                // without a fromId.
                long? nextFromIdForWindow = null;
                while (true)
                {
                    var query = new Dictionary<string, string>
                    {
                        ["symbol"] = symbol.Symbol,
                        [BinanceRequestParameter.Limit] = BinanceDealQueryWindow.PageLimit.ToString(CultureInfo.InvariantCulture)
                    };
                    if (nextFromIdForWindow.HasValue)
                    {
                        query[BinanceRequestParameter.FromId] = nextFromIdForWindow.Value
                            .ToString(CultureInfo.InvariantCulture);
                    }

                    // The time range is sent on every page, even when fromId is also set.
                    query[BinanceRequestParameter.StartTime] = windowStart.ToString(CultureInfo.InvariantCulture);
                    query[BinanceRequestParameter.EndTime] = windowEnd.ToString(CultureInfo.InvariantCulture);

                    using JsonDocument document = await SendRequestAsync(
                        HttpMethod.Get,
                        GetUserTradesPath(),
                        query,
                        true,
                        cancellationToken
                    ).ConfigureAwait(false);
                    JsonElement root = document.RootElement;

                    long maximumSeenId = -1L;
                    bool reachedWindowEnd = false;
                    // A trade later than windowEnd ends this page; a trade earlier than
                    // windowStart is skipped without being recorded.
                    foreach (JsonElement tradeElement in root.EnumerateArray())
                    {
                        long timestamp = tradeElement.GetInt64Property(BinanceResponseField.Time, 0L);
                        if (timestamp > windowEnd)
                        {
                            reachedWindowEnd = true;
                            break;
                        }

                        if (timestamp < windowStart)
                        {
                            continue;
                        }

                        long tradeId = tradeElement.GetInt64Property(BinanceResponseField.Id, 0L);
                        // Within a page, ids must strictly increase and must not fall below the
                        // requested fromId; otherwise the response is rejected with an exception.
                        if ((nextFromIdForWindow.HasValue && tradeId < nextFromIdForWindow.Value)
                            || tradeId <= maximumSeenId)
                        {
                            throw new BinanceApiException(
                                BinanceFailureDiagnostics.AccountValidationResponseIsNotTradeArray
                            );
                        }

                        maximumSeenId = tradeId;
                        tradesBySymbol.Add(
                            BuildDeal(
                                symbol,
                                tradeId,
                                tradeElement.GetInt64Property(BinanceResponseField.OrderId, 0L),
                                tradeElement.GetBooleanProperty(BinanceResponseField.IsBuyer, false)
                                    ? ProtoOATradeSide.Buy
                                    : ProtoOATradeSide.Sell,
                                tradeElement.GetDecimalProperty(BinanceResponseField.Price, 0.0m),
                                tradeElement.GetDecimalProperty(BinanceResponseField.Quantity, 0.0m),
                                tradeElement.GetInt64Property(BinanceResponseField.Time, 0L),
                                tradeElement.GetDecimalProperty(BinanceResponseField.Commission, 0.0m),
                                tradeElement.GetStringProperty(BinanceResponseField.CommissionAsset, string.Empty)
                            )
                        );
                    }

                    // Paging stops when a trade passed the window end, when no trade was kept from
                    // the page, or when the page holds fewer than 1000 entries.
                    if (reachedWindowEnd
                        || maximumSeenId < 0L
                        || root.GetArrayLength() < 1000)
                    {
                        break;
                    }

                    // The next page starts just after the highest id seen. The checked addition
                    // throws OverflowException if that id is long.MaxValue.
                    nextFromIdForWindow = checked(maximumSeenId + 1L);
                }

                windowEnd -= 86400000L;
            }

            // Trims this symbol's trades to the newest resultLimit before they are merged.
            recentDeals.AddRange(tradesBySymbol
                .OrderByDescending(tradeElement => tradeElement.ExecutionTimestamp)
                .Take(resultLimit));
        }

        return recentDeals
            .OrderByDescending(deal => deal.ExecutionTimestamp)
            .Take(resultLimit)
            .ToArray();
    }

    /// <summary>
    /// Returns null when the id is unknown after the symbol cache has been loaded. Digits and
    /// PipPosition both equal the number of decimal places in the tick size, and LotSize is fixed
    /// at 1,000,000,000.
    /// </summary>
    public async Task<ProtoOASymbol?> GetSymbolByIdAsync(
        long symbolId,
        CancellationToken cancellationToken
    )
    {
        // Awaited only so that symbolsById is filled; the returned list is discarded.
        _ = await GetSymbolsAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!symbolsById.TryGetValue(symbolId, out BinanceSymbol? symbol))
        {
            return null;
        }

        return new ProtoOASymbol
        {
            SymbolId = symbolId,
            Digits = CountDecimalPlaces(symbol.TickSize),
            PipPosition = CountDecimalPlaces(symbol.TickSize),
            LotSize = 1000000000L,
            MinVolume = symbol.QuantityContract.ConvertNativeToTransport(
                symbol.QuantityContract.MinimumQuantity,
                symbol.Pair
            ),
            StepVolume = symbol.QuantityContract.ConvertNativeToTransport(
                symbol.QuantityContract.QuantityStep,
                symbol.Pair
            ),
            MaxVolume = symbol.QuantityContract.ConvertNativeToTransport(
                symbol.QuantityContract.MaximumQuantity,
                symbol.Pair
            )
        };
    }

    public async Task<long?> GetSymbolIdAsync(
        string symbolName,
        CancellationToken cancellationToken
    )
    {
        _ = await GetSymbolsAsync(cancellationToken)
            .ConfigureAwait(false);
        // The name is trimmed, but its letter case is left as given.
        if (!symbolsByName.TryGetValue(symbolName.Trim(), out BinanceSymbol? symbol))
        {
            return null;
        }

        if (marketStreamsStarted
            && symbol.QuoteAsset == apiConfiguration.AccountCurrency.Trim().ToUpperInvariant())
        {
            // Registers the symbol with the value 0, which makes GetRecentDealsAsync include it.
            // If the symbol is already registered, its value is overwritten with 0.
            processedExecutionIds[symbol.SymbolId] = 0;
        }

        return symbol.SymbolId;
    }
}
