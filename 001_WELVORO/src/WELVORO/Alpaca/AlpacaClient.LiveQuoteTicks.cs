/*
 * Streams price ticks for one symbol over a Unix-millisecond window as (timestamp ms, relative
 * price) pairs. In crypto mode it fetches quotes and takes the bid or ask side. Otherwise it
 * fetches trades and uses the trade price. Each path loads the whole window in one call, sorts it
 * by time and then yields items one by one, checking cancellation before each.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    #region MarketBars
    private async IAsyncEnumerable<(long TimestampUtc, long BidPriceQ)> StreamLiveQuoteTicksCoreAsync(
        long symbolId,
        long fromMs,
        long toMs,
        ProtoOAQuoteType quoteType,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var symbol = this.GetPositionSymbol(symbolId);
        // Both bounds are read as UTC milliseconds since the Unix epoch, so fromMs 0 becomes
        // 1970-01-01T00:00Z.
        var startUtc = DateTimeOffset.FromUnixTimeMilliseconds(fromMs).UtcDateTime;
        var endUtc = DateTimeOffset.FromUnixTimeMilliseconds(toMs).UtcDateTime;
        if (this.UseCrypto)
        {
            // Because this is an async iterator, the exception is raised only when enumeration
            // starts, not when the method is called.
            if (quoteType != ProtoOAQuoteType.Bid && quoteType != ProtoOAQuoteType.Ask)
                throw new ArgumentOutOfRangeException(nameof(quoteType));
            var quotes = await this.dataService.GetQuotesAsync(
                symbol.Symbol.Ticker,
                startUtc,
                endUtc,
                cancellationToken).ConfigureAwait(false);
            // OrderBy is a stable sort, so quotes with equal timestamps keep the order the data
            // service returned.
            foreach (var item in quotes.OrderBy(quote => quote.TimestampUtc))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return (new DateTimeOffset(item.TimestampUtc).ToUnixTimeMilliseconds(),
                    this.ToRelativePrice(quoteType == ProtoOAQuoteType.Bid ? item.BidPrice : item.AskPrice));
            }
            yield break;
        }
        // On this path quoteType is never checked, so every value gives the same trade prices.
        var trades = await this.dataService.GetTradesAsync(
            symbol.Symbol.Ticker,
            startUtc,
            endUtc,
            cancellationToken).ConfigureAwait(false);
        foreach (var item in trades.OrderBy(trade => trade.TimestampUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return (new DateTimeOffset(item.TimestampUtc).ToUnixTimeMilliseconds(), this.ToRelativePrice(item.Price));
        }
        yield break;
    }
    #endregion
}
