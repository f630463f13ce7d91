/*
 * Downloads the US stock ticker reference for one as-of date, checks and deduplicates each record,
 * sorts the records, and writes them as Brotli-compressed JSON lines to a new file under the
 * archive root. Records are fetched in two passes, active and then inactive, and are indexed by an
 * identity key. A repeated identity must carry an identical provider record. The method relies on
 * the class's disposed flag, RestClient and archiveRoot, and returns counts taken from the sorted
 * array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService
{
    #region --- Public API ---

    /// <summary>
    /// Stream all tickers for a given AsOf and write a deterministic, reproducible snapshot.
    /// </summary>
    public async Task<MassiveUniverseSnapshotResult> DownloadUniverseSnapshotAsync(
        DateOnly asOf,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // The check compares calendar dates in UTC, so today's UTC date is accepted.
        if (asOf > DateOnly.FromDateTime(DateTime.UtcNow))
            throw new ArgumentOutOfRangeException(nameof(asOf), "The as-of date must not lie in the future.");

        // The list keeps records in the order they were first seen, and the map finds an existing
        // record by identity key; together they hold each unique record exactly once.
        var list = new List<MassiveHistoricalTicker>(capacity: 16_384);
        var map = new Dictionary<string, MassiveHistoricalTicker>(StringComparer.Ordinal);

        // IMPORTANT: two passes (active, then inactive), deterministic ordering
        var passes = new[] { true, false };

        // Both passes send the same query except for the active flag, so every active record is
        // collected before any inactive one.
        for (var passIdx = 0; passIdx < passes.Length; passIdx++)
        {
            var active = passes[passIdx];

            await foreach (var el in RestClient.EnumerateElements(
                               path: "/v3/reference/tickers",
                               query: new Dictionary<string, string>
                               {
                                   ["market"] = "stocks",
                                   ["locale"] = "us",
                                   ["date"] = asOf.ToString(MassiveConstants.DateFormat, CultureInfo.InvariantCulture),
                                   ["active"] = active ? "true" : "false",
                                   ["order"] = "asc",
                                   ["sort"] = "ticker",
                                   ["limit"] = "1000"
                               },
                               cancellationToken: ct).ConfigureAwait(false))
            {
                // After it is read, the ticker value serves as the context argument for every
                // later field read of the same record.
                var ticker = ReadTrimmedString(el, "ticker", "ticker reference");

                if (!string.Equals(ReadTrimmedString(el, "market", ticker), "stocks", StringComparison.Ordinal))
                    throw new InvalidDataException("Ticker reference record has an unexpected market or locale.");

                if (!string.Equals(ReadTrimmedString(el, "locale", ticker), "us", StringComparison.Ordinal))
                    throw new InvalidDataException("Ticker reference record has an unexpected market or locale.");

                // The provider must echo the requested state; a record whose active flag differs
                // from the pass aborts the whole download.
                var recordActive = ReadBool(el, "active", ticker);
                if (recordActive != active)
                    throw new InvalidDataException("Ticker reference record does not match the requested active state.");

                var record = new MassiveHistoricalTicker(
                    Ticker: ticker,
                    ShareClassFigi: ReadOptionalString(el, "share_class_figi", ticker),
                    CompositeFigi: ReadOptionalString(el, "composite_figi", ticker),
                    Active: recordActive,
                    Cik: ReadOptionalString(el, "cik", ticker),
                    Type: ReadOptionalString(el, "type", ticker),
                    Name: ReadOptionalString(el, "name", ticker),
                    ProviderRecord: el.Clone());

                // The key is a JSON array, so nulls and values containing any characters stay
                // distinct, which simple concatenation would not guarantee. Name is not part of
                // the key, so two records that differ only in name share a key and then fail the
                // deep-equality check below.
                var key = JsonSerializer.Serialize(new[]
                {
                    record.Ticker,
                    record.ShareClassFigi,
                    record.CompositeFigi,
                    record.Cik,
                    record.Type,
                    record.Active ? "active" : "inactive"
                });

                // A duplicate whose JSON is identical is dropped, and the first copy stays.
                if (map.TryGetValue(key, out var existing))
                {
                    // Merge rule: a repeated identity must carry an equivalent provider record.
                    if (!JsonElement.DeepEquals(existing.ProviderRecord, record.ProviderRecord))
                        throw new InvalidDataException("Conflicting ticker reference records for '" + ticker + "'.");
                }
                else
                {
                    map.Add(key, record);
                    list.Add(record);
                }
            }
        }

        // If both passes return nothing, the download is rejected as an error.
        if (list.Count == 0)
            throw new InvalidDataException("The ticker reference returned no records.");

        // Final global sort. (Comparable deterministically across runs.)
        var sorted = list
            .OrderBy(static x => x.Ticker, StringComparer.Ordinal)
            .ThenBy(static x => x.ShareClassFigi, StringComparer.Ordinal)
            .ThenBy(static x => x.CompositeFigi, StringComparer.Ordinal)
            .ThenBy(static x => x.Cik, StringComparer.Ordinal)
            .ThenBy(static x => x.Active)
            .ToArray();

        // The sort above leaves Type out of its keys, and LINQ ordering is stable, so records tied
        // on every sort key keep their fetch order. Ordering by the active flag puts inactive
        // (false) before active (true).
        var snapshot = new MassiveUniverseSnapshot(
            SchemaVersion: 1,
            AsOfDate: asOf,
            FetchedAtUtc: DateTime.UtcNow,
            Tickers: sorted);

        // Write snapshot
        var outDir = Path.Combine(archiveRoot, "snapshots", "universe", asOf.ToString(MassiveConstants.DateFormat, CultureInfo.InvariantCulture));

        // Each file for a date sits in that date's folder, and a fresh GUID gives every run its
        // own file name, so repeated downloads never overwrite one another.
        var outPath = Path.Combine(outDir, $"universe.{Guid.NewGuid():N}.ammc");

        await AmmbAtomicFileWriter.WriteAsync(
            outPath,
            async (stream, token) =>
            {
                // Because leaveOpen is false, disposing the codec at the end of the lambda also
                // disposes the stream that the writer passed in.
                await using var brotli = new WELVOROBrotliCodec(
                    stream,
                    WELVOROBrotliCodec.CompressionMode.Compress,
                    WELVOROBrotliCodec.CompressionLevel.Maximum,
                    leaveOpen: false);

                // Only the sorted ticker records are passed to the writer; SchemaVersion, AsOfDate and
                // FetchedAtUtc are not.
                await JsonFileIO.WriteJsonlAsync(brotli, snapshot.Tickers, token).ConfigureAwait(false);
            },
            cancellationToken: ct).ConfigureAwait(false);

        // Grouping is by ticker alone. For example, "ABC" seen once as active and once as inactive
        // forms one group of two, so it counts once among distinct tickers and once among tickers
        // with several records.
        var byTicker = sorted
            .GroupBy(static x => x.Ticker, StringComparer.Ordinal)
            .ToArray();

        // The active and inactive counts always add up to sorted.Length.
        return new MassiveUniverseSnapshotResult(
            asOf,
            outPath,
            sorted.Length,
            sorted.Count(static x => x.Active),
            sorted.Count(static x => !x.Active),
            byTicker.Length,
            byTicker.Count(static x => x.Count() > 1));
    }

    #endregion
}
