/*
 * Backfills provisional coverage marks for existing history files once per data directory, and
 * provides day-scoped helpers for archive scanning. WriteState walks each reserved timeframe
 * folder and derives a coverage range from each file's last timestamp. It marks every applicable
 * identity, then writes a marker file that makes later calls return 0. EnumerateDays turns a UTC
 * range into calendar days. ScanDayScopesAsync groups security windows by symbol, derives a source
 * fingerprint and opens the day's archive, accepting it only when it is already complete.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Archive;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public static async Task<int> WriteState(string dataDirectory, CancellationToken cancellationToken, Func<string, Timeframe, MarketDataCoverageIdentity> identityForTimeframe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory, Resources.Messages.Bo());
        var historyDirectory = Path.Combine(dataDirectory, Resources.Messages.bG(), Resources.Messages.bg());
        var markerPath = Path.Combine(historyDirectory, Resources.Messages.mO());
        // The marker file makes this a one-time pass: once it exists, every later call returns 0
        // without reading any files.
        if (!Directory.Exists(historyDirectory) || File.Exists(markerPath))
        {
            return 0;
        }

        var markedCount = 0;
        foreach (var folderName in ReservedNames)
        {
            var folderPath = Path.Combine(historyDirectory, folderName);
            if (!Directory.Exists(folderPath))
            {
                continue;
            }

            foreach (var filePath in Directory.EnumerateFiles(folderPath, Resources.Messages.mo()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var lastTimestampUtc = ReadLastTimestampUtc(filePath);
                // Files without a readable last timestamp get no range and are skipped.
                if (!lastTimestampUtc.HasValue)
                {
                    continue;
                }

                var timeframe = ParseTimeframe(folderName);
                var requestedIdentity = identityForTimeframe?.Invoke(Path.GetFileNameWithoutExtension(filePath), timeframe);
                // The caller's identity is optional: a null delegate or a null result adds
                // nothing, and Distinct below drops it if the file already records it.
                IEnumerable<MarketDataCoverageIdentity> extraIdentities = requestedIdentity is null ? [] : [requestedIdentity];
                var identities = MarketDataCoverage.ReadRecordedIdentities(filePath)
                    .Where(IsCurrentHistoryCoverageIdentity)
                    .Concat(extraIdentities)
                    .Distinct()
                    .ToArray();
                if (identities.Length == 0)
                {
                    continue;
                }

                var lastUtc = lastTimestampUtc.Value;
                // One folder gets a single-instant range at the last timestamp. The others reach
                // back by SettlementLag, but start no earlier than that timestamp's market day
                // start, so the span stays within one market day.
                var range = folderName == Resources.Messages.En()
                    ? new MarketDataCoverageRange(lastUtc, lastUtc)
                    : new MarketDataCoverageRange(LaterOf(lastUtc - SettlementLag, ToMarketDayStartUtc(lastUtc)), lastUtc);
                foreach (var identity in identities)
                {
                    await MarketDataCoverage.MarkProvisionalAsync(filePath, identity, range, cancellationToken).ConfigureAwait(false);
                    markedCount++;
                }
            }
        }

        // The marker is written only after every folder is processed, so a cancellation midway
        // leaves no marker and the next call repeats the whole pass.
        var markerText = DateTime.UtcNow.ToString(Resources.Messages.aP()) + Resources.Messages.mP() + markedCount + Resources.Messages.Gc();
        await File.WriteAllTextAsync(markerPath, markerText, cancellationToken).ConfigureAwait(false);
        return markedCount;
    }

    internal static IEnumerable<DateTime> EnumerateDays(DateTime startUtc, DateTime endUtc, string dataset)
    {
        // Session datasets take their days from the market time zone and others from the UTC date.
        // Both ends are inclusive: a non-session range from 23:30 to 01:00 the next day yields two
        // days, and a start after the end yields none.
        var firstDay = IsSessionDataset(dataset)
            ? TimeZoneInfo.ConvertTimeFromUtc(startUtc, marketTimeZone).Date
            : startUtc.Date;
        var lastDay = IsSessionDataset(dataset)
            ? TimeZoneInfo.ConvertTimeFromUtc(endUtc, marketTimeZone).Date
            : endUtc.Date;
        for (var day = firstDay; day <= lastDay; day = day.AddDays(1d))
        {
            // Each day is midnight tagged as UTC kind, even when it was taken from the market-time
            // calendar.
            yield return DateTime.SpecifyKind(day, DateTimeKind.Utc);
        }
    }

    private async Task<ArchiveLoader> ScanDayScopesAsync(MassiveFilteredSourceReceipt sourceReceipt, IReadOnlyList<MassiveArchiveSecurityWindow> securityWindows, IReadOnlyDictionary<string, ArchiveSlice[]> layouts, CancellationToken cancellationToken)
    {
        // Ordinal grouping keeps symbols that differ only by case as separate keys.
        var selections = securityWindows
            .GroupBy(DelegateCache.Instance.WindowSymbolKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, DelegateCache.Instance.GroupQuoteSelections, StringComparer.Ordinal);

        var fingerprint = sourceReceipt.SourceFingerprintId;
        // Without a recorded fingerprint, one is derived. For one transport it comes from the day.
        // Otherwise it is a SHA-256 hex of the object key and stored byte count, so the same key
        // with a different size gets a different fingerprint.
        if (fingerprint == null)
        {
            if (sourceReceipt.Source.Transport == Resources.Messages.bK())
            {
                fingerprint = Resources.Messages.mp() + sourceReceipt.Source.DayUtc.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture);
            }
            else
            {
                var identityText = sourceReceipt.Source.ObjectKey + Resources.Messages.Gc() + sourceReceipt.Source.StoredBytes.ToString(CultureInfo.InvariantCulture);
                fingerprint = MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(identityText));
            }
        }

        var archive = await ArchiveLoader.OpenAsync(
            archiveRoot,
            sourceReceipt.CohortSha256,
            fingerprint,
            sourceReceipt.Source.DayUtc,
            selections.Keys.ToArray(),
            cancellationToken,
            selections,
            CompressionLevel.SmallestSize,
            null,
            sourceReceipt,
            CreateQuoteSink(layouts)).ConfigureAwait(false);
        if (archive.IsAlreadyComplete)
        {
            return archive;
        }

        // An incomplete archive is disposed before throwing, so the loader does not outlive this
        // call.
        await archive.DisposeAsync().ConfigureAwait(false);
        throw new InvalidDataException(Resources.Messages.mQ());
    }
}
