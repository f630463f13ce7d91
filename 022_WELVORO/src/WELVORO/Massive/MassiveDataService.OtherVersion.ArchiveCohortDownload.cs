/*
 * Runs a cohort-scoped archive download. It validates the request, then loads or builds a cohort
 * manifest and stores it in a directory named after the manifest's SHA-256, along with any
 * capacity plan and whatever LoadCohortAsync returns. It then checks free disk space, enumerates
 * the days of the range, and lists archive objects for them unless a REST transport is selected.
 * One DownloadTarget per day runs on the thread pool, with the number in flight bounded by the
 * computed parallelism. All per-run state lives in a CohortDownloadContext shared by the day
 * targets; after the day loop, DownloadCohortAsync runs and per-symbol error strings are gathered
 * into the result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Data;
using Microsoft.Extensions.Logging;
using O = System.OperatingSystem;
namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns a result whose Success is true only when no symbol ended up with an error entry.
    /// </summary>
    private async Task<MassiveDownloadResult> DownloadAsync2(
        MassiveDownloadRequest request,
        Action<MassiveDownloadProgressEvent>? progress,
        CancellationToken cancellationToken)
    {
        var context = new CohortDownloadContext();
        context.Service = this;
        context.Request = request;
        context.OnProgress = progress;
        context.UseCache = request.QuoteArchiveTransport == MassiveQuoteArchiveTransport.NewestFirstRest;
        context.Paused = request.TradeArchiveTransport == MassiveTradeArchiveTransport.DayScopedRest;

        // A flat-file client is required only when neither REST transport is selected; otherwise
        // the variable stays null, and later working-file checks treat it as absent.
        MassiveFlatFileClient? flatFileClient2 = context.UseCache | context.Paused
            ? null
            : FlatFileClient ?? throw new ArgumentException(Resources.ArchiveLayout.LL());

        context.LastAvailableUtc = NormalizeDownloadDateUtc(request.FromDate);
        context.CutoffUtc = NormalizeDownloadDateUtc(request.ToDate);
        // Symbols are normalized, deduplicated and sorted ordinally so they can be compared
        // element by element with the cohort's symbols, and so the window order in a built cohort
        // does not depend on request order.
        context.Symbols9 = request.Symbols
            .Select(NormalizeHistoricalStockTicker)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

        // The newest-first quote transport accepts only a range that ends before now and spans at
        // most seven days; a range from the 1st to the 9th spans eight days and is rejected.
        if (context.UseCache
            && (context.CutoffUtc >= DateTime.UtcNow || (context.CutoffUtc - context.LastAvailableUtc).TotalDays > 7d))
        {
            throw new ArgumentException(Resources.ArchiveLayout.LM());
        }

        byte[] cohortBytes;
        string? cohortManifestPath = request.ArchiveCohortManifestPath;
        // A supplied manifest is read as raw bytes so the hash below is taken over the file
        // exactly as stored, not over a re-serialization.
        if (cohortManifestPath is { Length: > 0 })
        {
            cohortBytes = await File.ReadAllBytesAsync(ResolveSafePath(cohortManifestPath), cancellationToken).ConfigureAwait(false);
            context.Cohort = JsonSerializer.Deserialize<MassiveArchiveCohort>(cohortBytes, jsonOptions)
                ?? throw new InvalidDataException(Resources.ArchiveLayout.Ku());
            ValidateCohort(context.Cohort);

            if (!context.Cohort.CompleteMembership)
            {
                throw new InvalidDataException(Resources.ArchiveLayout.LQ());
            }

            IEnumerable<string> cohortSymbols = context.Cohort.Windows
                .Select(w => w.Symbol)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal);
            // The request symbols must equal the cohort's distinct symbols exactly; both sides are
            // sorted ordinally, but any extra or missing ticker fails.
            if (!context.Symbols9.SequenceEqual(cohortSymbols))
            {
                throw new ArgumentException(Resources.ArchiveLayout.Lm());
            }

            // The requested range must lie inside the cohort: the start no earlier than FromUtc
            // and the end strictly before ToUtc, which acts as an exclusive bound.
            if (context.LastAvailableUtc < context.Cohort.FromUtc || context.CutoffUtc >= context.Cohort.ToUtc)
            {
                throw new ArgumentException(Resources.ArchiveLayout.Lo());
            }
        }
        else
        {
            // Without a manifest, one is built from the request; an end date on the 5th gives
            // ToUtc at midnight on the 6th.
            context.Cohort = new MassiveArchiveCohort
            {
                Name = Resources.ArchiveLayout.LN(),
                FromUtc = context.LastAvailableUtc.Date,
                ToUtc = context.CutoffUtc.Date.AddDays(1d),
                Windows = context.Symbols9.Select(context.CreateWindow).ToArray(),
            };
            ValidateCohort(context.Cohort);
            // Serialized with the same options used for reading, so these bytes key the directory
            // just as a file's bytes would.
            cohortBytes = JsonSerializer.SerializeToUtf8Bytes(context.Cohort, jsonOptions);
        }

        // The hex digest of the manifest bytes names the working directory, so the same manifest
        // bytes always map to the same directory, which lets a later run resume there.
        context.Key = MassiveQuoteArchive.ComputeSha256Hex(cohortBytes);
        context.Label = Path.Combine(
            archiveRoot,
            Resources.ArchiveLayout.bG(),
            Resources.ArchiveLayout.bg(),
            Resources.ArchiveLayout.bH(),
            context.Key);
        EnsureFreeSpace(context.Label, FilteredArchiveDiskReserve);

        Directory.CreateDirectory(context.Label);
        await WriteBytesAsync(Path.Combine(context.Label, Resources.ArchiveLayout.Ki()), cohortBytes, cancellationToken).ConfigureAwait(false);

        // With resume enabled, bytes already present under the directory are measured so the disk
        // reserve can credit them; otherwise this is zero.
        long existingBytes = request.ResumeIfPossible
            ? await MeasureSelectedBytesAsync(context.Label, cancellationToken).ConfigureAwait(false)
            : 0L;

        // A capacity plan, when given, is parsed, passed to WriteCapacityPlanAsync with the range
        // and trade transport, and its raw bytes are also copied under a name containing their own
        // hash.
        if (!string.IsNullOrWhiteSpace(request.ArchiveCapacityPlanPath))
        {
            byte[]? planBytes = await File.ReadAllBytesAsync(ResolveSafePath(request.ArchiveCapacityPlanPath), cancellationToken).ConfigureAwait(false);
            context.CapacityPlan = JsonSerializer.Deserialize<MassiveFilteredArchiveCapacityPlan>(planBytes, jsonOptions)
                ?? throw new InvalidDataException(Resources.ArchiveLayout.LP());
            await WriteCapacityPlanAsync(
                context.CapacityPlan,
                context.Key,
                context.Label,
                context.LastAvailableUtc,
                context.CutoffUtc,
                request.TradeArchiveTransport,
                cancellationToken).ConfigureAwait(false);
            await WriteBytesAsync(
                Path.Combine(context.Label, string.Concat(Resources.ArchiveLayout.Lp(), MassiveQuoteArchive.ComputeSha256Hex(planBytes), Resources.ArchiveLayout.Br())),
                planBytes,
                cancellationToken).ConfigureAwait(false);
            planBytes = null;
        }
        else
        {
            context.CapacityPlan = null;
        }

        // LoadCohortAsync may return null; when it returns data, its bytes are saved in a
        // subfolder under a file named after its Sha256.
        context.Source9 = await LoadCohortAsync(context.Label, cancellationToken).ConfigureAwait(false);
        if (context.Source9 is not null)
        {
            await WriteBytesAsync(
                Path.Combine(context.Label, Resources.ArchiveLayout.Ln(), string.Concat(context.Source9.Sha256, Resources.ArchiveLayout.Br())),
                context.Source9.Bytes,
                cancellationToken).ConfigureAwait(false);
        }

        long byteOffset;
        if (context.CapacityPlan != null)
        {
            // Required free space comes from the plan, adjusted for the bytes already present when
            // resuming.
            byteOffset = ComputeDiskReserve(context.CapacityPlan.RequiredFreeBytes, existingBytes, request.ResumeIfPossible);
        }
        else
        {
            // Without a plan, a fixed reserve is used and the range is capped at seven days for
            // every transport.
            byteOffset = 65498251264L;
            if ((context.CutoffUtc - context.LastAvailableUtc).TotalDays > 7d)
            {
                throw new ArgumentException(Resources.ArchiveLayout.Ll());
            }
        }

        context.DatasetName = request.Resolution == MassiveDownloadResolution.Tick
            ? Resources.ArchiveLayout.bk()
            : Resources.ArchiveLayout.bI();
        // Working location for the volume check: a subfolder of the cohort directory for the
        // newest-first transport, the shared transfer directory when the flat-file client uses a
        // working file, and null otherwise.
        string? objectKey2 = context.UseCache
            ? Path.Combine(context.Label, Resources.ArchiveLayout.kh())
            : flatFileClient2 != null && flatFileClient2.UsesFilteredArchiveWorkingFile
                ? FilteredTransferDirectory
                : null;

        var entry = FindTightestVolume(
            context.Cohort,
            context.Label,
            new[] { context.DatasetName },
            context.LastAvailableUtc,
            context.CutoffUtc,
            byteOffset,
            objectKey2,
            context.CapacityPlan?.LargestSourceObjectBytes ?? 0L,
            null);
        // A space shortfall found by FindTightestVolume stops the run here, before any listing or
        // download.
        entry.ThrowIfShortfall();

        // For the day-bucketed dataset the range widens to whole days: 10:00 on the 3rd to 14:00
        // on the 4th becomes midnight on the 3rd through the last tick of the 4th.
        bool byDay = context.DatasetName == Resources.ArchiveLayout.bI();
        DateTime rangeStart = byDay ? context.LastAvailableUtc.Date : context.LastAvailableUtc;
        DateTime rangeEnd = byDay ? context.CutoffUtc.Date.AddDays(1d).AddTicks(-1L) : context.CutoffUtc;
        context.Days = EnumerateDays(rangeStart, rangeEnd, context.DatasetName).ToArray();

        DateTime firstDay = context.Days[0];
        DateTime lastDay = context.Days[context.Days.Length - 1];
        // Listing is skipped for both REST transports, so the map built below is empty and no day
        // has a listed object.
        IReadOnlyList<MassiveArchiveObject> listed = !(context.UseCache | context.Paused)
            ? await ListArchiveObjectsAsync(new Archive.SingleItemList<string>(context.DatasetName), firstDay, lastDay, cancellationToken).ConfigureAwait(false)
            : Array.Empty<MassiveArchiveObject>();
        MassiveArchiveObject[] objects = listed.OrderBy(o => o.DayUtc).ToArray();
        // A single oversized object fails the whole run before any day starts.
        if (objects.Length != 0 && objects.Any(context.IsOversized))
        {
            throw new InvalidDataException(Resources.ArchiveLayout.LO());
        }

        // ToDictionary throws on two objects with the same DayUtc, so a duplicate day in the
        // listing aborts the run.
        context.ObjectsByDay = objects.ToDictionary(o => o.DayUtc);
        context.Limit = context.Days.Length;

        // The requested degree is clamped to at least 1 and to the configured limit (itself
        // clamped to 1..8), and never exceeds the day count; a request of 12 with a config of 20
        // and 30 days gives 8.
        int parallelism = Math.Min(
            context.Limit,
            Math.Clamp(request.MaxDegreeOfParallelism, 1, Math.Clamp(configuration.FlatFilesMaxConcurrentDays, 1, 8)));

        // Without a plan, ByteCount takes a fixed figure; the newest-first transport uses it as
        // its largest object size because nothing was listed.
        context.ByteCount = context.CapacityPlan?.LargestSourceObjectBytes ?? 8589934592L;
        long largestObjectBytes = context.UseCache
            ? context.ByteCount
            : context.CapacityPlan?.LargestSourceObjectBytes ?? (objects.Length != 0 ? objects.Max(o => o.StoredBytes) : 0L);

        if (largestObjectBytes > 0L
            && (context.UseCache || flatFileClient2 is { UsesFilteredArchiveWorkingFile: true }))
        {
            StorageVolume volume = VolumeResolver(objectKey2!);
            long availableBytes = volume.AvailableBytes;
            // checked makes an overflow of reserve plus largest object throw instead of wrapping
            // to a small requirement.
            long requiredBytes = Math.Max(entry.WorkingRequired, checked(FilteredArchiveDiskReserve + largestObjectBytes));
            EnsureFreeSpace(objectKey2!, requiredBytes);
            if (parallelism > 1)
            {
                // Parallelism is cut to one plus how many largest objects fit in the space beyond
                // the requirement: 100 spare bytes with a largest object of 40 gives 1 + 2 = 3.
                parallelism = (int)Math.Min((long)parallelism, 1L + Math.Max(0L, availableBytes - requiredBytes) / largestObjectBytes);
            }
        }

        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        // The three semaphores are created in nested try blocks so each one already created is
        // disposed even if a later step throws; ReadGate admits one holder, the other two sixteen.
        context.ReadGate = new SemaphoreSlim(1, 1);
        try
        {
            context.Throttle = new SemaphoreSlim(16, 16);
            try
            {
                context.WriteGate = new SemaphoreSlim(16, 16);
                try
                {
                    // The linked source lets this method cancel in-flight day tasks without
                    // cancelling the caller's token.
                    using (CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        context.Token = linkedSource.Token;
                        context.PendingReceipts = new Queue<Task<MassiveFilteredSourceReceipt>>(parallelism);
                        Task pendingTask = Task.CompletedTask;
                        context.TotalBytes = 0L;
                        context.Processed = 0;
                        Exception? gate3 = null;

                        try
                        {
                            foreach (DateTime day in context.Days)
                            {
                                var target = new DownloadTarget();
                                target.Context = context;
                                target.StartUtc8 = day;

                                // When the queue is full, the oldest task is awaited unless it
                                // already succeeded, which rethrows its failure, and then the
                                // context's ExecuteAsync runs before another day is started.
                                if (target.Context.PendingReceipts.Count == parallelism)
                                {
                                    if (target.Context.PendingReceipts.TryPeek(out Task<MassiveFilteredSourceReceipt>? oldest)
                                        && !oldest.IsCompletedSuccessfully)
                                    {
                                        await oldest.ConfigureAwait(false);
                                    }

                                    await target.Context.ExecuteAsync().ConfigureAwait(false);
                                }

                                target.Context.Token.ThrowIfCancellationRequested();
                                // Each target receives the task started for the previous day; the
                                // first target gets an already completed task.
                                target.ReceiptTask = pendingTask;
                                Task<MassiveFilteredSourceReceipt> receiptTask =
                                    Task.Run<MassiveFilteredSourceReceipt>(target.Run, target.Context.Token);
                                target.Context.PendingReceipts.Enqueue(receiptTask);
                                pendingTask = receiptTask;
                            }

                            // After every day is queued, ExecuteAsync runs once more on the
                            // context.
                            await context.ExecuteAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // The first failure is held rather than rethrown at once, so the
                            // remaining day tasks can be cancelled and awaited first.
                            gate3 = ex;
                        }

                        if (context.PendingReceipts.Count > 0)
                        {
                            // Outstanding tasks are cancelled and awaited; their exceptions are
                            // discarded because the held exception is the one rethrown.
                            await linkedSource.CancelAsync().ConfigureAwait(false);
                            try
                            {
                                await Task.WhenAll(context.PendingReceipts).ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                        }

                        if (gate3 != null)
                        {
                            // ExceptionDispatchInfo rethrows the held exception with its original
                            // stack trace.
                            ExceptionDispatchInfo.Capture(gate3).Throw();
                        }

                        // DownloadCohortAsync runs only after the day loop and all queued tasks
                        // finished without a held exception.
                        await DownloadCohortAsync(request, context.Cohort, context.Label, cancellationToken, context.Source9).ConfigureAwait(false);

                        // For quote ticks, each symbol with windows that pass IsWithinAvailability
                        // gets an error entry listing those windows as round-trip ISO ranges
                        // joined by a separator.
                        if (request.Resolution == MassiveDownloadResolution.QuoteTick)
                        {
                            foreach (IGrouping<string, MassiveArchiveSecurityWindow> group in context.Cohort.Windows
                                .Where(context.IsWithinAvailability)
                                .GroupBy(w => w.Symbol))
                            {
                                headers[group.Key] = string.Join(
                                    Resources.ArchiveLayout.Lq(),
                                    group.Select(w => $"{w.FromUtc:O}/{w.ToUtc:O}"));
                            }
                        }

                        // Intervals that pass OverlapsUnavailable are appended to any existing
                        // entry for the same symbol rather than replacing it.
                        if (context.Source9 is not null)
                        {
                            foreach (IGrouping<string, MassiveProviderUnavailableInterval> group in context.Source9.Intervals
                                .Where(context.OverlapsUnavailable)
                                .GroupBy(i => i.Symbol, StringComparer.Ordinal))
                            {
                                string text = string.Join(Resources.ArchiveLayout.Lq(), group.Select(context.BuildCacheKey));
                                headers[group.Key] = headers.TryGetValue(group.Key, out string? existing)
                                    ? string.Concat(existing, Resources.ArchiveLayout.Lq(), text)
                                    : text;
                            }
                        }

                        // Each key in headers counts as one unsuccessful symbol; TotalBars is
                        // filled from the context's TotalBytes.
                        return new MassiveDownloadResult
                        {
                            Success = headers.Count == 0,
                            TotalSymbols = context.Symbols9.Length,
                            SuccessfulSymbols = context.Symbols9.Length - headers.Count,
                            TotalBars = context.TotalBytes,
                            Errors = headers,
                        };
                    }
                }
                finally
                {
                    // The semaphores are disposed in the reverse order of their creation.
                    context.WriteGate?.Dispose();
                }
            }
            finally
            {
                context.Throttle?.Dispose();
            }
        }
        finally
        {
            context.ReadGate?.Dispose();
        }
    }
}
