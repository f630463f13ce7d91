/*
 * Loads one symbol's quote archive for a single UTC day, either from local storage alone or by
 * reusing a stored archive before falling back to download-and-save. Day and symbol are normalized
 * first, so every later lookup uses the same key. A stored or saved manifest is returned when its
 * storage mode matches; otherwise, under ExecutionCore, it is verified instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<MassiveQuoteArchive.ArchiveManifest?> ReadQuoteArchiveAsync(
        string symbol,
        DateTime date,
        string rootDirectory,
        bool reuseExisting,
        bool allowDownload,
        CancellationToken cancellationToken,
        MassiveQuoteStorageMode? storageMode = null)
    {
        var context = new QuoteArchiveReadContext();
        context.Day = date;
        context.Enabled = reuseExisting;
        context.StorageMode = storageMode;
        // A null mode is allowed; an undefined numeric value is rejected before any I/O.
        if (context.StorageMode.HasValue && !Enum.IsDefined(context.StorageMode.Value))
            throw new ArgumentException("Unsupported Massive quote storage mode.");

        // Drops the time so every path uses UTC midnight, e.g. an afternoon timestamp becomes that
        // day's 00:00 UTC.
        context.Day = DateTime.SpecifyKind(context.Day.Date, DateTimeKind.Utc);
        symbol = WELVORO.Core.LiveBroker.TradingVenueSymbolResolver
            .NormalizeMassiveSymbol(symbol, Resources.Messages.DJ())
            .ToUpperInvariant();
        string archivePath = MassiveQuoteArchive.BuildArchivePath(rootDirectory, symbol, context.Day);
        // Local-only reads skip the date check and missing-range lookup and return whatever the
        // import yields.
        if (!allowDownload)
            return await ImportArchiveAsync(rootDirectory, symbol, context.Day, cancellationToken).ConfigureAwait(false);

        // Today and later are refused, since historical data covers only past days.
        if (context.Day >= DateTime.UtcNow.Date)
            throw new InvalidDataException($"Massive {symbol} live quotes are not available for {context.Day:yyyy-MM-dd} from historical Massive data.");

        // Missing ranges for the one-day window are handed to the save step as exclusions.
        context.ExcludedRanges = await FindMissingRangesAsync(symbol, context.Day, context.Day.AddDays(1), cancellationToken).ConfigureAwait(false);
        if (context.Enabled)
        {
            MassiveQuoteArchive.ArchiveManifest? existing = await ImportArchiveAsync(rootDirectory, symbol, context.Day, cancellationToken).ConfigureAwait(false);
            if (existing != null && context.AcceptsArchive(existing))
            {
                if (MatchesStorageMode(existing, context.StorageMode))
                    return existing;
                if (context.StorageMode.GetValueOrDefault() == MassiveQuoteStorageMode.ExecutionCore)
                    return await VerifyArchiveAsync(rootDirectory, archivePath, existing, cancellationToken).ConfigureAwait(false);
            }
        }

        // The save step defaults to ExecutionCore when no mode was requested.
        MassiveQuoteArchive.ArchiveManifest? loaded = await SaveQuoteArchiveAsync(
            symbol,
            context.Day,
            rootDirectory,
            context.StorageMode.GetValueOrDefault(MassiveQuoteStorageMode.ExecutionCore),
            context.ExcludedRanges,
            context.AcceptsWithMode,
            cancellationToken).ConfigureAwait(false);
        if (loaded is null)
            throw new InvalidDataException($"Massive {symbol} quote archive missing for {context.Day:yyyy-MM-dd}.");

        if (MatchesStorageMode(loaded, context.StorageMode))
            return loaded;
        if (context.StorageMode.GetValueOrDefault() == MassiveQuoteStorageMode.ExecutionCore)
            return await VerifyArchiveAsync(rootDirectory, archivePath, loaded, cancellationToken).ConfigureAwait(false);

        // Reached when neither a mode match nor ExecutionCore verification applies.
        throw new InvalidDataException("Massive quote archive does not match the requested storage mode.");
    }

    private static IEnumerable<DateTime> EnumerateDaysInRange(DateTime start, DateTime end)
    {
        // Both ends are inclusive and times are ignored; an end before the start yields nothing.
        for (DateTime day = start.Date; day <= end.Date; day = day.AddDays(1))
            yield return DateTime.SpecifyKind(day, DateTimeKind.Utc);
    }
}
