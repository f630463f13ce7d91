/*
 * Builds a catalog of archived cohorts and downloads one ticker's market archive for a UTC day.
 * For the catalog, each cohort file in one directory is read, hashed and validated, then paired
 * with a flat-file and a day-scoped archive. All per-file readers share one volume context, so
 * volumes opened for one file are reused by later ones. The download checks the ticker and takes a
 * per-day lock, then optionally verifies the source.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<MassiveArchiveCohortCatalogEntry>> GetArchiveCohortsAsync(CancellationToken cancellationToken)
    {
        // On Windows the volume cache ignores case, matching that platform's path comparison, and
        // elsewhere it compares exactly.
        var volumes = new PageRequestContext
        {
            VolumeCache = new Dictionary<string, StorageVolume>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal),
            Owner = this,
            Token = cancellationToken,
        };
        var directory = Path.Combine(archiveRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.lW());

        var entries = new List<MassiveArchiveCohortCatalogEntry>();

        // A missing cohort directory yields an empty catalog rather than an error.
        if (!Directory.Exists(directory))
        {
            return entries;
        }

        // Ordinal sorting keeps the entry order stable whatever order the file system enumerates
        // in.
        foreach (var path in Directory.EnumerateFiles(directory, Resources.Messages.lw()).Order(StringComparer.Ordinal))
        {
            var reader = new ArchiveReader { VolumeResolverState = volumes };
            // Both companion paths come from the cohort file name by replacing the same fragment
            // with different text, so each cohort maps to one day-scoped and one flat-file
            // archive.
            var dayScopedPath = Path.Combine(directory, Path.GetFileName(path).Replace(Resources.Messages.lx(), Resources.Messages.ly(), StringComparison.Ordinal));
            var flatFilePath = Path.Combine(directory, Path.GetFileName(path).Replace(Resources.Messages.lx(), Resources.Messages.lY(), StringComparison.Ordinal));

            var bytes = await File.ReadAllBytesAsync(path, reader.VolumeResolverState.Token).ConfigureAwait(false);
            // The key hashes the exact bytes read, so any edit to the file changes the key and
            // therefore the volume tag built from it.
            reader.SourceKey = MassiveQuoteArchive.ComputeSha256Hex(bytes);
            // A JSON null becomes InvalidDataException, while malformed JSON fails inside the
            // serializer.
            reader.Cohort = JsonSerializer.Deserialize<MassiveArchiveCohort>(bytes, jsonOptions) ?? throw new InvalidDataException(Resources.Messages.lX());
            ValidateCohort(reader.Cohort);
            reader.Tag = Path.Combine(archiveRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.bH(), reader.SourceKey);
            // Offset is read before either archive is opened.
            reader.Offset = reader.VolumeResolverState.GetOrOpenVolume(reader.Tag).AvailableBytes;
            reader.OptionalOffset = null;

            // The flat-file archive is read before the day-scoped one, both through the same
            // reader state.
            var flatFileArchive = await reader.ReadArchiveAsync(flatFilePath, MassiveTradeArchiveTransport.FlatFiles).ConfigureAwait(false);
            var dayScopedArchive = await reader.ReadArchiveAsync(dayScopedPath, MassiveTradeArchiveTransport.DayScopedRest).ConfigureAwait(false);
            var cohort = reader.Cohort;
            // Symbols are de-duplicated and sorted, but unavailable symbols keep first-seen order:
            // windows A, B, A with B unavailable give symbols [A, B] and unavailable [B].
            entries.Add(new MassiveArchiveCohortCatalogEntry(
                reader.SourceKey,
                cohort.Name,
                cohort.FromUtc,
                cohort.ToUtc,
                cohort.Windows.Select(static window => window.Symbol).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
                path,
                flatFileArchive.Item1,
                flatFileArchive.Item2 == null,
                flatFileArchive.Item2,
                flatFileArchive.Item3,
                flatFileArchive.Item4,
                reader.Offset,
                cohort.Windows.Where(static window => window.UnavailableReason is not null).Select(static window => window.Symbol).Distinct(StringComparer.Ordinal).ToArray(),
                dayScopedArchive.Item1,
                dayScopedArchive.Item2 == null,
                dayScopedArchive.Item2,
                dayScopedArchive.Item3,
                dayScopedArchive.Item4));
        }

        return entries;
    }

    private async Task<MassiveMarketArchiveReceipt> DownloadMarketArchiveDayAsync(
        string ticker,
        DateTime utcDay,
        CancellationToken cancellationToken,
        string dataset,
        bool promoteDataBoundaryCompanion,
        Func<string, Task>? verifySource)
    {
        // A missing flat-file client fails before the ticker is checked.
        var client = FlatFileClient ?? throw new InvalidOperationException(Resources.Messages.lZ());

        // The ticker becomes a path segment, so both separators are rejected, and the next check
        // catches other characters invalid in file names.
        if (ticker.Contains('/') || ticker.Contains('\\'))
        {
            throw new ArgumentException(Resources.Messages.lz(), Resources.Messages.Dv());
        }

        if (ticker.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(Resources.Messages.lz(), Resources.Messages.Dv());
        }

        var directory = MarketArchiveDirectory(archiveRoot, ticker, utcDay);
        var target = Path.Combine(directory, string.Concat(utcDay.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture), Resources.Messages.lm()));
        // The lock handle is disposed only when the method returns, so it covers both the download
        // and the verification.
        using var day = await AcquireKeyedLockAsync(target, ticker, utcDay, cancellationToken).ConfigureAwait(false);
        // The download is told whether a verifier was supplied; the verifier itself runs only
        // after the download completes.
        var receipt = await DownloadArchiveAsync(client, target, dataset, ticker, utcDay, promoteDataBoundaryCompanion, verifySource is not null, cancellationToken).ConfigureAwait(false);
        if (verifySource is not null)
        {
            await verifySource(receipt.SourcePath).ConfigureAwait(false);
        }

        return receipt;
    }
}
