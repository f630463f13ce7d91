/*
 * Loads the exchange's spot symbols once and serves them from memory afterwards. GetSymbolsAsync
 * first tries a lock-free read of the cache. Otherwise it takes connectLock, requests exchange
 * info, turns each usable entry and its lot-size, price, market-lot and order/notional filters
 * into a BinanceSymbol, and indexes the results in symbolsById and symbolsByName. It then sets
 * symbolCacheComplete and writes the symbols to the security master on disk. Every return gives a
 * new array sorted by Pair.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// Set true only after a full load has filled both maps; volatile so the lock-free check on
    /// entry sees the write made under the lock.
    /// </summary>
    private volatile bool symbolCacheComplete;

    public async Task<IReadOnlyList<BinanceSymbol>> GetSymbolsAsync(
        CancellationToken cancellationToken = default)
    {
        // Both conditions are needed because the maps are filled before the flag is set, so a
        // caller arriving mid-load falls through and waits on the lock.
        if (!symbolsById.IsEmpty && symbolCacheComplete)
        {
            return symbolsById.Values.OrderBy(static symbol => symbol.Pair).ToArray();
        }

        // Serializes loads so only one exchange-info request runs at a time; the finally block
        // releases the lock even when parsing or writing throws.
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A caller that waited while another finished loading returns that result here instead
            // of sending a second request.
            if (!symbolsById.IsEmpty)
            {
                return symbolsById.Values.OrderBy(static symbol => symbol.Pair).ToArray();
            }

            symbolCacheComplete = false;
            var loadedSymbols = new List<BinanceSymbol>();
            using var document = await SendRequestAsync(
                    HttpMethod.Get,
                    BinanceApiPaths.ExchangeInfo,
                    null,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
            var config = document.RootElement.GetProperty(BinanceWireFields.Symbols);

            foreach (var item in config.EnumerateArray())
            {
                // A missing spot-trading field counts as allowed, so such entries are kept.
                if (!item.GetBooleanProperty(
                        BinanceWildcardPatternCandidateFields.IsSpotTradingAllowed,
                        true))
                {
                    continue;
                }

                var rawBaseAsset = item.GetStringProperty(
                    BinanceWireFields.BaseAsset,
                    WELVOROConstants.EmptyString);
                var rawQuoteAsset = item.GetStringProperty(
                    BinanceWireFields.QuoteAsset,
                    WELVOROConstants.EmptyString);

                if (!IsAlphanumeric(rawBaseAsset) || !IsAlphanumeric(rawQuoteAsset))
                {
                    continue;
                }

                // ToDictionary throws if two filters share a filterType, including two without
                // one, since both map to the empty-string key.
                var filters = item.GetProperty(BinanceWireFields.Filters)
                    .EnumerateArray()
                    .ToDictionary(
                        static filter => filter.GetStringProperty(
                            BinanceWireFields.FilterType,
                            WELVOROConstants.EmptyString));

                // The lot-size and price filters are required; entries lacking either are skipped.
                if (!filters.TryGetValue(BinanceWireFields.FilterTypeLotSize, out var quantityFilter)
                    || !filters.TryGetValue(BinanceWireFields.FilterTypePriceFilter, out var priceFilter))
                {
                    continue;
                }

                // An absent optional filter leaves a default JsonElement whose ValueKind is
                // Undefined, which the fallback check below relies on.
                filters.TryGetValue(BinanceWireFields.FilterTypeMarketLotSize, out var marketLotSizeFilter);
                filters.TryGetValue(BinanceWireFields.FilterTypeExchangeMaxNumOrders, out var notionalFilter);

                if (notionalFilter.ValueKind == JsonValueKind.Undefined)
                {
                    filters.TryGetValue(BinanceWireFields.FilterTypeMaxNumOrders, out notionalFilter);
                }

                var stepSize = quantityFilter.GetDecimalProperty(BinanceWireFields.StepSize, 0m);
                var tickSize = priceFilter.GetDecimalProperty(BinanceWireFields.TickSize, 0m);

                // A missing step or tick size reads as 0m and drops the symbol, as does any
                // negative value.
                if (stepSize <= 0 || tickSize <= 0)
                {
                    continue;
                }

                // The market-minimum flag reads ApplyMinToMarket and falls back to ApplyToMarket,
                // then to false, when the former is absent.
                var symbol = new BinanceSymbol(
                    item.GetStringProperty(BinanceWireFields.Symbol, WELVOROConstants.EmptyString),
                    rawBaseAsset,
                    rawQuoteAsset,
                    item.GetStringProperty(BinanceWireFields.Status, WELVOROConstants.EmptyString),
                    quantityFilter.GetDecimalProperty(BinanceWireFields.MinQuantity, 0m),
                    stepSize,
                    quantityFilter.GetDecimalProperty(BinanceWireFields.MaxQuantity, 0m),
                    tickSize,
                    priceFilter.GetDecimalProperty(BinanceWireFields.MinPrice, 0m),
                    priceFilter.GetDecimalProperty(BinanceWireFields.MaxPrice, 0m),
                    ReadDecimal(marketLotSizeFilter, BinanceWireFields.MinQuantity),
                    ReadDecimal(marketLotSizeFilter, BinanceWireFields.StepSize),
                    ReadDecimal(marketLotSizeFilter, BinanceWireFields.MaxQuantity),
                    ReadDecimal(notionalFilter, BinanceWireFields.MinNotional),
                    ReadDecimal(notionalFilter, BinanceWireFields.MaxNumOrders),
                    ReadBool(
                        notionalFilter,
                        BinanceWireFields.ApplyMinToMarket,
                        ReadBool(notionalFilter, BinanceWireFields.ApplyToMarket, false)),
                    ReadBool(notionalFilter, BinanceWireFields.ApplyMaxToMarket, false),
                    (int)ReadDecimal(
                        notionalFilter,
                        BinanceWildcardPatternCandidateFields.Precision),
                    item.GetProperty(BinanceWildcardPatternCandidateFields.Permissions)
                        .EnumerateArray()
                        .Select(static permission => permission.GetString() ?? WELVOROConstants.EmptyString)
                        .ToArray());

                loadedSymbols.Add(symbol);
            }

            // An empty result throws before the maps or flag are touched, so the next call tries
            // the request again.
            if (loadedSymbols.Count == 0)
            {
                throw new BinanceApiException(
                    BinanceExceptionMessages.ExchangeInfoNoPublicSymbols);
            }

            // Each symbol is reachable by id, raw symbol, Pair and Pair with '/' turned into '-',
            // so a pair written "A/B" also answers to "A-B"; a later symbol overwrites an earlier
            // one on the same key.
            foreach (var symbol in loadedSymbols)
            {
                symbolsById[symbol.SymbolId] = symbol;
                symbolsByName[symbol.Symbol] = symbol;
                symbolsByName[symbol.Pair] = symbol;
                symbolsByName[symbol.Pair.Replace('/', '-')] = symbol;
            }

            // Set before the disk write, so if writing the security master fails the exception
            // propagates but the in-memory cache stays complete.
            symbolCacheComplete = true;

            await BinanceDataService.WriteSecurityMasterAsync(
                dataDirectory,
                BinanceApiConfiguration.ProfileFromBaseUrl(apiConfiguration.ResolveBaseUrl()),
                symbolsById.Values.ToArray(),
                cancellationToken).ConfigureAwait(false);
            return symbolsById.Values.OrderBy(static symbol => symbol.Pair).ToArray();
        }
        finally
        {
            connectLock.Release();
        }
    }
}
