/*
 * Builds one day's quote archive for a symbol, or reuses an existing one. Under an in-process lock
 * and a cross-process file lock, both keyed on a full path derived from the day's archive path, it
 * imports any existing archive and returns it if the caller's predicate accepts it. Otherwise it
 * works out the parts of the day outside the excluded ranges and streams ticks for them into a
 * save context. It then writes blocks, persists the source cache and stamps blocks and one source
 * receipt with the stream's proof. The manifest is written last, under a second pair of locks
 * scoped to the whole archive directory.
 */
using WELVORO.Core.Concurrency;
using WELVORO.Massive.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<MassiveQuoteArchive.ArchiveManifest> SaveQuoteArchiveAsync(
            string symbol,
            DateTime day,
            string archiveDirectory,
            MassiveQuoteStorageMode storageMode,
            IReadOnlyList<(DateTime Start, DateTime End)> excludedRanges,
            Func<MassiveQuoteArchive.ArchiveManifest, bool> isReusable,
            CancellationToken ct)
        {
            var job = new QuoteArchiveSaveContext();
            job.CancelToken = ct;
            job.StartUtc = day;
            job.SourcePath = MassiveQuoteArchive.BuildArchivePath(archiveDirectory, symbol, job.StartUtc);
            string directoryPath = Path.GetFullPath(Path.Combine(job.SourcePath, Resources.Messages.KP()));

            using (await CompactLocks.AcquireAsync(directoryPath, job.CancelToken).ConfigureAwait(false))
            {
                // On Windows the path is lowercased, so paths that differ only in letter case
                // share one cross-process lock name.
                string lockName = string.Concat(
                    Resources.Messages.Kp(),
                    OperatingSystem.IsWindows() ? directoryPath.ToLowerInvariant() : directoryPath);

                using (await CrossProcessFileLock.AcquireUntilAvailableAsync(
                    Path.Combine(archiveRoot, Resources.Messages.bQ()), lockName, job.CancelToken).ConfigureAwait(false))
                {
                    // The reuse check runs only after both locks are held, so an archive another
                    // thread or process has just finished is found here and not rebuilt.
                    var existing = await ImportArchiveAsync(archiveDirectory, symbol, job.StartUtc, job.CancelToken).ConfigureAwait(false);
                    if (existing != null && isReusable(existing))
                        return existing;

                    EnsureDiskSpace(job.SourcePath);
                    Directory.CreateDirectory(job.SourcePath);
                    job.EndUtc = job.StartUtc.AddDays(1d);

                    // The cursor walks from the day's start past each excluded range, and every
                    // gap before a range becomes a window. For a day starting 00:00 with
                    // exclusions (02:00,03:00) and (10:00,12:00), the windows are (00:00,02:00),
                    // (03:00,10:00) and (12:00,next 00:00). The cursor only moves forward, so an
                    // overlapping or nested range adds no window.
                    var selectionWindows = new List<(DateTime Start, DateTime End)>();
                    var cursor = job.StartUtc;
                    foreach (var (start, end) in excludedRanges)
                    {
                        if (start > cursor)
                            selectionWindows.Add((cursor, start));
                        if (end > cursor)
                            cursor = end;
                    }
                    if (cursor < job.EndUtc)
                        selectionWindows.Add((cursor, job.EndUtc));

                    // If the exclusions cover the whole day there is nothing to fetch. The error
                    // text comes from GetDownloadLinkAsync, or from a message built from the
                    // symbol and date when that returns null.
                    if (selectionWindows.Count == 0)
                    {
                        string reason = await GetDownloadLinkAsync(symbol, job.StartUtc, job.EndUtc, job.CancelToken).ConfigureAwait(false);
                        throw new InvalidDataException(reason
                            ?? $"{Resources.Messages.KQ()}{symbol}{Resources.Messages.Kq()}{job.StartUtc.ToString(Resources.Messages.W())}{Resources.Messages.X()}");
                    }

                    job.Archive = MassiveQuoteArchive.CreateDescriptor(symbol, job.StartUtc, storageMode);
                    job.Ticks = new List<MassiveQuoteTick>(50000);

                    // Ticks reach the context through AddTickAsync while streaming. WriteAsync
                    // runs only after the stream has returned its proof.
                    var proof = await StreamQuoteTicksAsync(symbol, selectionWindows, job.AddTickAsync, job.CancelToken).ConfigureAwait(false);
                    await job.WriteAsync().ConfigureAwait(false);

                    // A day with no stored blocks still gets one empty block, so the manifest
                    // always lists at least one block.
                    if (job.Archive.Blocks.Count == 0)
                    {
                        job.Archive.Blocks.Add(await MassiveQuoteArchive.CompressQuoteBlockAsync(
                            job.SourcePath,
                            job.Archive,
                            Array.Empty<MassiveQuoteTick>(),
                            job.CancelToken,
                            CompressionLevel.SmallestSize).ConfigureAwait(false));
                    }

                    // The source cache is persisted before any block or receipt is stamped and
                    // before the manifest is written.
                    await PersistQuoteCacheAsync(job.SourcePath, proof, job.CancelToken).ConfigureAwait(false);

                    foreach (var block in job.Archive.Blocks)
                    {
                        block.SourceObjectKey = proof.ObjectKey;
                        block.SourceSha256 = proof.ProofSha256;
                    }

                    // Only a single window spanning exactly the day counts as whole-day coverage.
                    // The receipt then leaves the fingerprint and window list null; any partial
                    // selection records each window instead.
                    bool coversWholeDay = selectionWindows.Count == 1
                        && selectionWindows[0].Start == job.StartUtc
                        && selectionWindows[0].End == job.EndUtc;

                    job.Archive.Sources = new List<MassiveQuoteArchive.SourceReceipt>(1)
                    {
                        new MassiveQuoteArchive.SourceReceipt
                        {
                            Transport = Resources.Messages.bK(),
                            ObjectKey = proof.ObjectKey,
                            Sha256 = proof.ProofSha256,
                            CoverageStartUtc = job.StartUtc,
                            CoverageEndUtc = job.EndUtc,
                            SourceRecords = proof.Records,
                            StoredRecords = job.Archive.Records,
                            SelectionFingerprint = coversWholeDay ? null : Resources.Messages.KR(),
                            SelectionWindows = coversWholeDay
                                ? null
                                : selectionWindows
                                    .Select(window => new MassiveQuoteArchive.SelectionWindow { StartUtc = window.Start, EndUtc = window.End })
                                    .ToList(),
                        },
                    };

                    // This is the last cancellation check before the manifest locks are taken, so
                    // a cancel here leaves no manifest written.
                    job.CancelToken.ThrowIfCancellationRequested();

                    // These directory-wide locks are taken while the per-day locks are still held,
                    // always in that order.
                    using (await QuoteLocks.AcquireAsync(Path.GetFullPath(archiveDirectory), job.CancelToken).ConfigureAwait(false))
                    using (await CrossProcessFileLock.AcquireUntilAvailableAsync(
                        Path.Combine(archiveRoot, Resources.Messages.bQ()), Resources.Messages.Kr(), job.CancelToken).ConfigureAwait(false))
                    {
                        await MassiveQuoteArchive.WriteManifestAsync(job.SourcePath, job.Archive, true, job.CancelToken).ConfigureAwait(false);
                        return job.Archive;
                    }
                }
            }
        }
    }
}
