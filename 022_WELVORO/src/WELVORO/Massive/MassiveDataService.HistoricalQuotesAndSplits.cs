/*
 * Fetches historical market data for one ticker from the Massive REST service: quote ticks over an
 * inclusive UTC time range, one-minute aggregate bars, and stock splits up to an as-of date.
 * Quotes are paged through RestClient.EnumerateAllAsync in ascending timestamp order, and each
 * tick's SIP timestamp is handed to the parse of the next one. Bars are delegated to
 * GetAggregateBarsAsync. Splits are read through GetJsonRecordsAsync, filtered again by date,
 * checked for duplicate ids and returned oldest first.
 */
using System.Globalization;
using WELVORO.Data;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;

namespace WELVORO.Massive;
public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<MassiveQuoteTick>> GetHistoricalQuotesAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        string normalizedTicker = NormalizeHistoricalStockTicker(ticker);
        // ToUniversalTime runs before SpecifyKind, so Local and Unspecified inputs are shifted
        // from local time, and Utc inputs are left unchanged.
        DateTime normalizedFromUtc = DateTime.SpecifyKind(fromUtc.ToUniversalTime(), DateTimeKind.Utc);
        DateTime normalizedToUtc = DateTime.SpecifyKind(toUtc.ToUniversalTime(), DateTimeKind.Utc);
        // Equal bounds are allowed, so a single instant still produces a one-tick request window.
        if (normalizedToUtc < normalizedFromUtc)
        {
            throw new ArgumentOutOfRangeException(nameof(toUtc), "Le jour de fin doit etre posterieur ou egal au jour de debut.");
        }

        string url = $"v3/quotes/{Uri.EscapeDataString(normalizedTicker)}";
        long timestampGte = MassiveQuoteArchive.ToUnixNanoseconds(normalizedFromUtc);
        // The upper query bound is exclusive, so one tick (100 ns) is added to make toUtc
        // inclusive. For example, toUtc 10:00:00 sends timestamp.lt at 10:00:00.0000001, and
        // quotes stamped exactly 10:00:00 are kept.
        long timestampLt = MassiveQuoteArchive.ToUnixNanoseconds(normalizedToUtc.AddTicks(1));
        IReadOnlyDictionary<string, string> queryParameters = new Dictionary<string, string>
        {
            ["timestamp.gte"] = timestampGte.ToString(CultureInfo.InvariantCulture),
            ["timestamp.lt"] = timestampLt.ToString(CultureInfo.InvariantCulture),
            ["sort"] = "timestamp",
            ["order"] = "asc",
            ["limit"] = MassiveQuoteArchive.PageSize.ToString(CultureInfo.InvariantCulture)
        };

        List<MassiveQuoteTick> quotes = [];
        // This is null for the first item. After that it holds the previous quote's SIP timestamp,
        // which ParseQuoteTick receives along with the request bounds.
        long? previousSipTimestamp = null;
        await foreach (JsonElement item in RestClient.EnumerateAllAsync(
                           url,
                           queryParameters,
                           cancellationToken,
                           false).ConfigureAwait(false))
        {
            MassiveQuoteTick quote = ParseQuoteTick(
                item,
                normalizedTicker,
                timestampGte,
                timestampLt,
                previousSipTimestamp);
            quotes.Add(quote);
            previousSipTimestamp = quote.SipTimestampNanoseconds;
        }

        return quotes;
    }

    public async Task<IReadOnlyList<MassiveAggregateBar>> GetLatestOneMinuteBarsAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // The bar size is fixed at one minute through the "minute" timespan and the multiplier 1.
        return await GetAggregateBarsAsync(
            NormalizeHistoricalStockTicker(ticker),
            "minute",
            fromUtc,
            toUtc,
            cancellationToken,
            1,
            null).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MassiveSplitRecord>> GetStockSplitsAsync(
        string ticker,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        // Unlike the quote and bar calls, the ticker is sent and stored as given, without
        // NormalizeHistoricalStockTicker.
        IReadOnlyList<JsonElement> rawRecords = await GetJsonRecordsAsync(
            "stocks/v1/splits",
            new Dictionary<string, string>
            {
                ["ticker"] = ticker,
                ["execution_date.lte"] = asOfDate.ToString(MassiveConstants.DateFormat, CultureInfo.InvariantCulture),
                ["sort"] = "execution_date.desc"
            },
            cancellationToken).ConfigureAwait(false);

        List<MassiveSplitRecord> splitRecords = [];
        foreach (JsonElement record in rawRecords)
        {
            // Each record is checked against the requested ticker before any of its fields are
            // read.
            EnsureMatchingProperty(record, ticker, "split");
            DateOnly executionDate = ReadDateOnly(record, "execution_date", ticker, "split");
            // Later records are skipped here even though execution_date.lte already asks the
            // server for them, so the result does not depend on the server applying that filter.
            if (executionDate > asOfDate)
            {
                continue;
            }

            decimal splitTo = ReadDecimal(record, "split_to", ticker, "split");
            decimal splitFrom = ReadDecimal(record, "split_from", ticker, "split");
            decimal historicalAdjustmentFactor = ReadDecimal(record, "historical_adjustment_factor", ticker, "split");
            string adjustment = ReadTrimmedString(record, "adjustment_type", ticker);
            string? id = ReadOptionalString(record, "id", ticker);
            splitRecords.Add(new MassiveSplitRecord(
                ticker,
                executionDate,
                splitTo,
                splitFrom,
                historicalAdjustmentFactor,
                adjustment,
                id));
        }

        // Records with a null or blank id are left out of this check. Any non-blank id that
        // appears more than once throws instead of one row being chosen.
        foreach (IGrouping<string, MassiveSplitRecord> conflictingGroup in splitRecords
                     .Where(record => !string.IsNullOrWhiteSpace(record.Id))
                     .GroupBy(
                         record => record.Id!,
                         StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
        {
            throw new InvalidDataException(
                $"Ambiguous Massive split records for {ticker}: multiple {conflictingGroup.Key} rows remain after ticker filtering and no historical adjustment factor is available.");
        }

        // The result is sorted ascending, although the request asked for descending order. Ties
        // are broken by id, then split ratios, so the output order is deterministic; under ordinal
        // comparison a null id sorts before any string.
        return splitRecords
            .OrderBy(record => record.ExecutionDate)
            .ThenBy(record => record.Id, StringComparer.Ordinal)
            .ThenBy(record => record.SplitFrom)
            .ThenBy(record => record.SplitTo)
            .ToArray();
    }
}
