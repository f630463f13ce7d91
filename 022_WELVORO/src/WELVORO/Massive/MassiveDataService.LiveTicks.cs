/*
 * Fetches live trade ticks, backfill quote ticks and aggregate bars for a symbol over a UTC range.
 * The tick methods normalize the symbol and range first, then delegate to other members of the
 * service or stream pages from the REST client. Quotes are collapsed by SIP timestamp and sequence
 * number, with conflicting duplicates rejected, and are returned sorted.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Hashing;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<MassiveTradeTick>> GetLiveTradeTicksAsync(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool isDelayed = false)
    {
        (fromUtc, toUtc) = NormalizeUtcRange(fromUtc, toUtc, nameof(GetLiveTradeTicksAsync));
        // The first flag is set when either the caller or the configuration asks for delayed data,
        // while the second carries only the caller's own request.
        var trades = await this.GetTradeTicksDetailedAsync(
                TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ()),
                fromUtc,
                toUtc,
                cancellationToken,
                isDelayed || this.configuration.UsesDelayedLiveWebSocket(),
                isDelayed)
            .ConfigureAwait(false);

        // Drops every entry that the delayed channel classifies as a scoped control message, so
        // only trade entries are returned.
        trades.RemoveAll(DelayedLiveMarketDataChannel.IsMsfScopedControlMessage);
        return trades;
    }

    public async Task<IReadOnlyList<MassiveQuoteTick>> GetLiveBackfillQuoteTicksAsync(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool includeExtended = false)
    {
        var normalizedSymbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ());
        (fromUtc, toUtc) = NormalizeUtcRange(fromUtc, toUtc, nameof(GetLiveBackfillQuoteTicksAsync));
        var startNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(fromUtc);
        // The upper bound sits 100 nanoseconds past toUtc, so a toUtc of 1,000 ns gives a
        // timestamp.lte of 1,100. The checked block throws OverflowException instead of wrapping
        // near the maximum.
        var endNanoseconds = checked(MassiveQuoteArchive.ToUnixNanoseconds(toUtc) + 100);

        var query = new Dictionary<string, string>
        {
            ["timestamp.gte"] = startNanoseconds.ToString(CultureInfo.InvariantCulture),
            ["timestamp.lte"] = endNanoseconds.ToString(CultureInfo.InvariantCulture),
            ["order"] = "asc",
            ["limit"] = "50000",
            ["sort"] = "timestamp"
        };

        // Only the delayed configuration passes the extra flag and includeExtended on to the
        // client. Otherwise includeExtended has no effect.
        var stream = this.configuration.UsesDelayedLiveWebSocket()
            ? this.RestClient.EnumerateElements(
                $"{MassiveDataConstants.Stocks.QuotesEndpoint}{Uri.EscapeDataString(normalizedSymbol)}",
                query,
                cancellationToken,
                true,
                includeExtended)
            : this.RestClient.EnumerateElements(
                $"{MassiveDataConstants.Stocks.QuotesEndpoint}{Uri.EscapeDataString(normalizedSymbol)}",
                query,
                cancellationToken);
        var quotes = new List<MassiveQuoteTick>();
        // Holds the first quote seen for each SIP timestamp and sequence number pair. A null
        // sequence number matches another null, so such quotes group by timestamp alone.
        var structuralSequenceGroups = new Dictionary<(long SipTimestampNanoseconds, long? SequenceNumber), MassiveQuoteTick>();

        await using var enumerator = stream.ConfigureAwait(false).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            var quote = ParseQuoteTick(enumerator.Current, normalizedSymbol, startNanoseconds, endNanoseconds, null);

            // The null-forgiving Value access throws InvalidOperationException if a parsed quote
            // has no SIP timestamp.
            var structuralKey = (quote.SipTimestampNanoseconds!.Value, quote.SequenceNumber);
            if (structuralSequenceGroups.TryGetValue(
                    structuralKey,
                    out var previousForSameStructuralSequence))
            {
                // A repeat with identical bid and ask prices and sizes is skipped. Any difference
                // in those four values aborts the whole fetch.
                if (quote.BidPrice != previousForSameStructuralSequence.BidPrice
                    || quote.AskPrice != previousForSameStructuralSequence.AskPrice
                    || quote.BidSize != previousForSameStructuralSequence.BidSize
                    || quote.AskSize != previousForSameStructuralSequence.AskSize)
                {
                    throw new InvalidDataException(
                        $"Conflicting quotes returned for {normalizedSymbol} at {quote.TimestampUtc:O}.");
                }

                continue;
            }

            structuralSequenceGroups.Add(structuralKey, quote);
            quotes.Add(quote);
        }

        // Sorting runs after de-duplication, and quotes with a null sequence number come first
        // within a timestamp.
        return quotes
            .OrderBy(quote => quote.SipTimestampNanoseconds)
            .ThenBy(quote => quote.SequenceNumber)
            .ToArray();
    }

    public async Task<IReadOnlyList<MassiveAggregateBar>> GetAggregateBarsAsync(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // Normalizes the ticker and passes MaximumHistoricalTimeSpanUnit with fixed trailing
        // arguments 1 and null. The range goes through unchanged.
        return await this.GetAggregateBarsAsync(
            NormalizeHistoricalStockTicker(symbol),
            MaximumHistoricalTimeSpanUnit,
            fromUtc,
            toUtc,
            cancellationToken,
            1,
            null).ConfigureAwait(false);
    }
}
