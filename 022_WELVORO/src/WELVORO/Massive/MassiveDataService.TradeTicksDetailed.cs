/*
 * Fetches the trade ticks of one option ticker inside an inclusive UTC window, streaming JSON
 * items from the REST client and parsing each into a tick. Invalid ticks are skipped. Repeated
 * reports of the same execution are collapsed, using a key built from the trading day in the
 * market time zone. The result is sorted by participant timestamp.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using WELVORO.Core;
using WELVORO.Data;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using System.Buffers;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<List<MassiveTradeTick>> GetTradeTicksDetailedAsync(
        string optionTicker,
        DateTime startUtcInclusive,
        DateTime endUtcInclusive,
        CancellationToken cancellationToken,
        bool resetCache = false,
        bool streaming = false)
    {
        var startNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(startUtcInclusive);
        // The query's upper bound is exclusive, so one tick (100 ns) is added to keep trades
        // stamped exactly at the inclusive end; 09:30:00 becomes 09:30:00.0000001.
        var endNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(endUtcInclusive.AddTicks(1));
        Dictionary<string, string> queryParameters = new()
        {
            [MassiveQueryFields.TicksTimestampGreaterThanOrEqual] = startNanoseconds.ToString(CultureInfo.InvariantCulture),
            [MassiveQueryFields.TicksTimestampLessThan] = endNanoseconds.ToString(CultureInfo.InvariantCulture),
            [MassiveQueryFields.Sort] = MassiveQueryFields.TimestampAscending,
            [MassiveQueryFields.TicksOrder] = MassiveQueryFields.Ascending,
            [MassiveQueryFields.TicksLimit] = MassiveQueryFields.TicksPageLimit,
        };

        var uri =
            $"{MassiveApiSettings.V3TradesPrefix}{Uri.EscapeDataString(optionTicker)}";

        var trades = new List<MassiveTradeTick>();

        // Drop repeated reports of the same trade; conflicting reports are an error.
        Dictionary<
            (
                DateOnly,
                int?,
                int?,
                string?,
                long?,
                long?
                ),
            MassiveTradeTick>
            tradesByExecution = new();

        // Only the reset path passes the extra flag and the streaming choice. Otherwise the
        // client's defaults apply.
        IAsyncEnumerable<JsonElement> items = resetCache
            ? RestClient.EnumerateElements(
                uri,
                queryParameters,
                cancellationToken,
                true,
                streaming)
            : RestClient.EnumerateElements(
                uri,
                queryParameters,
                cancellationToken);

        await foreach (var item in items.ConfigureAwait(false))
        {
            var (trade, timestampNanoseconds) = ParseTradeTick(
                item,
                optionTicker,
                startNanoseconds,
                endNanoseconds);

            if (!IsValidTrade(trade))
                continue;

            string? tradeId = trade.TradeId;

            long? sequence = trade.SequenceNumber;

            int? correction = trade.Correction;

            bool hasTradeId = tradeId is not null;

            // With neither a trade id nor a sequence number there is no identity to match on, so
            // such ticks are always kept, even when they repeat.
            if (!hasTradeId && !sequence.HasValue)
            {
                trades.Add(trade);
                continue;
            }

            // Keying by the market-time-zone date means the same id or sequence on different
            // trading days never counts as a duplicate.
            var executionDate = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTimeFromUtc(
                    trade.TimestampUtc,
                    marketTimeZone));

            // For corrections 10 and 12 the nanosecond timestamp joins the key, so reports of
            // these kinds that share an id but differ in time are kept as separate trades.
            bool includeTimestamp = correction is 10 or 12;

            (DateOnly, int?, int?, string?, long?, long?) key = (
                executionDate,
                hasTradeId ? trade.Exchange : null,
                hasTradeId ? trade.TrfId : null,
                tradeId,
                hasTradeId ? null : sequence,
                includeTimestamp ? timestampNanoseconds : null);

            if (tradesByExecution.TryGetValue(key, out var existing))
            {
                // An exact repeat is dropped silently. A same-key report with different content
                // throws instead of choosing one.
                if (AreTradesEqual(existing, trade))
                    continue;

                string identity = hasTradeId
                    ? $"exchange {trade.Exchange}, trf {trade.TrfId}, id {tradeId}"
                    : $"sequence {sequence}";

                throw new InvalidDataException(FormattableString.Invariant(
                    $"Conflicting trades for {optionTicker}: {identity} on {executionDate}."));
            }

            tradesByExecution.Add(key, trade);
            trades.Add(trade);
        }

        // OrderBy is stable, so ticks with equal participant timestamps keep the order in which
        // they arrived.
        return trades.OrderBy(trade => trade.ParticipantTimestampNanoseconds).ToList();
    }
}
