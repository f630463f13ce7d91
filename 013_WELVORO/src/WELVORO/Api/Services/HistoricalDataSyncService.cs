/*
 * Builds a list of the local bar files that a set of symbols needs, zips those files in memory and
 * posts the archive to a remote worker. CreateManifest scans the data folder and hashes each
 * matching file. PreflightWorkerDataAsync and ApplyDataToWorkerAsync each rebuild that manifest.
 * Preflight only pings the worker and reports sizes. Apply uploads every listed file, and
 * EnsureWorkerDataAsync turns a failed apply into an exception. The only shared state is the
 * configured data folder, which is read again on each use.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Copies the local bar files a run needs to a remote worker (another machine running this API),
/// as one zip posted to the worker's historical-data-sync import. Its callers are the sync
/// handlers (Program.WorkerJobsAndDataSync.cs) and the batch optimization's data sync.
/// </summary>
public sealed class HistoricalDataSyncService(WelvoroConfiguration configuration)
{
    /// <summary>The outcome of one apply: the worker's line and what was uploaded.</summary>
    public sealed record ApplyOutcome(HistoricalDataSyncWorkerApplyResult WorkerResult)
    {
        public int RequiredFileCount => WorkerResult.RequiredFileCount;
        public int UploadedFileCount => WorkerResult.AppliedFileCount;
        public long UploadedBytes => WorkerResult.AppliedBytes;
    }

    /// <summary>
    /// Throws InvalidOperationException when no folder is configured, so a manifest or zip step
    /// fails before any file is read.
    /// </summary>
    private string DataFolder => configuration.DataFolder ?? throw new InvalidOperationException("No data folder is configured.");

    /// <summary>The files under the data folder whose path names a requested symbol.</summary>
    public HistoricalDataSyncManifestResponse CreateManifest(HistoricalDataSyncRequest request)
    {
        // A full path makes GetRelativePath yield paths relative to the data folder.
        var root = Path.GetFullPath(DataFolder);
        // When the folder is absent, every requested symbol ends up missing.
        var all = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList()
            : new List<string>();
        var files = new List<HistoricalDataSyncManifestFile>();
        var missing = new List<string>();
        // Blank symbols are dropped and duplicates that differ only in case collapse to one; a
        // missing symbol is reported untrimmed.
        foreach (var symbol in request.Symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A file matches when any segment of its relative path, without its extension, equals
            // the symbol. For ES, both "ES/2024.csv" and "futures/ES.csv" match, but "ES.2024.csv"
            // does not, because its name without extension is "ES.2024".
            var matches = all.Where(path => Path.GetRelativePath(root, path)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(part => Path.GetFileNameWithoutExtension(part).Equals(symbol.Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (matches.Count == 0)
                missing.Add(symbol);
            foreach (var path in matches)
            {
                // Forward slashes keep the path the same on any OS, and it doubles as the zip
                // entry name.
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                // A file that matches two symbols is listed only once.
                if (files.All(file => file.RelativePath != relative))
                    files.Add(new HistoricalDataSyncManifestFile(relative, new FileInfo(path).Length, HashFile(path)));
            }
        }

        return new HistoricalDataSyncManifestResponse
        {
            Files = files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToList(),
            MissingSymbols = missing,
            TotalBytes = files.Sum(file => file.Length)
        };
    }

    /// <summary>
    /// Only missing symbols block a sync.
    /// </summary>
    public static int CountBlockingIssues(HistoricalDataSyncManifestResponse manifest) => manifest.MissingSymbols.Count;

    /// <summary>A key for one data request: the same symbols and dates give the same key.</summary>
    public string CreateSyncKey(HistoricalDataSyncRequest request)
    {
        // Symbols are trimmed, uppercased, deduplicated and sorted, so "es, NQ " and "NQ, ES" give
        // the same key; dates use round-trip format.
        var text = string.Join(",", request.Symbols.Select(s => s.Trim().ToUpperInvariant()).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            + "|" + request.StartDate.ToString("O") + "|" + request.EndDate.ToString("O");
        // The key is the first 16 hex characters of the SHA-256, which is 64 bits, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    /// <summary>The worker has no manifest call, so every local file counts as needed once it answers.</summary>
    public async Task<HistoricalDataSyncWorkerPreflight> PreflightWorkerDataAsync(RemoteWorkerClient worker, HistoricalDataSyncRequest request, CancellationToken cancellationToken)
    {
        var manifest = CreateManifest(request);
        // CanApply requires both a reachable worker and no missing symbols.
        var (healthy, error) = await worker.PingAsync(cancellationToken).ConfigureAwait(false);
        return new HistoricalDataSyncWorkerPreflight
        {
            WorkerName = worker.WorkerName,
            IsReachable = healthy,
            CanApply = healthy && CountBlockingIssues(manifest) == 0,
            RequiredFileCount = manifest.Files.Count,
            PlannedUploadBytes = manifest.TotalBytes,
            Errors = healthy ? new List<string>() : new List<string> { error ?? "Worker " + worker.WorkerName + " is unreachable." }
        };
    }

    public async Task<ApplyOutcome> ApplyDataToWorkerAsync(RemoteWorkerClient? worker, HistoricalDataSyncRequest request, CancellationToken cancellationToken)
    {
        // A null worker fails before any data is read.
        if (worker is null)
            return new ApplyOutcome(new HistoricalDataSyncWorkerApplyResult { Success = false, Error = "Worker client unavailable." });
        var manifest = CreateManifest(request);
        // Any missing symbol blocks the whole upload and nothing is sent.
        if (CountBlockingIssues(manifest) > 0)
            return new ApplyOutcome(new HistoricalDataSyncWorkerApplyResult
            {
                WorkerName = worker.WorkerName,
                Success = false,
                RequiredFileCount = manifest.Files.Count,
                Error = "No local data for " + string.Join(", ", manifest.MissingSymbols) + "."
            });
        try
        {
            // The whole archive is held in memory, so memory use grows with the manifest's total
            // bytes.
            using var zip = new MemoryStream();
            // leaveOpen lets disposing the archive write the zip's central directory without
            // closing the stream. This block must end before the rewind and upload, or the posted
            // zip is incomplete.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in manifest.Files)
                    archive.CreateEntryFromFile(Path.Combine(DataFolder, file.RelativePath), file.RelativePath);
            }

            // Rewinding lets the upload read the archive from its start.
            zip.Position = 0;
            await worker.HistoricalDataSyncImportAsync(zip, cancellationToken).ConfigureAwait(false);
            // The applied counts come from the manifest, not the worker's reply, and every file is
            // counted as skipped for verification.
            return new ApplyOutcome(new HistoricalDataSyncWorkerApplyResult
            {
                WorkerName = worker.WorkerName,
                Success = true,
                RequiredFileCount = manifest.Files.Count,
                AppliedFileCount = manifest.Files.Count,
                AppliedBytes = manifest.TotalBytes,
                ManifestsCompatible = true,
                ManifestVerificationSkippedFileCount = manifest.Files.Count
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only HTTP, IO and timeout errors become a failed outcome, and only while the
            // caller's token is not cancelled. Caller cancellation and other exceptions propagate.
            return new ApplyOutcome(new HistoricalDataSyncWorkerApplyResult
            {
                WorkerName = worker.WorkerName,
                Success = false,
                RequiredFileCount = manifest.Files.Count,
                Error = ex.Message
            });
        }
    }

    /// <summary>Uploads a run's data to a worker; throws when the upload fails.</summary>
    public async Task<ApplyOutcome> EnsureWorkerDataAsync(RemoteWorkerClient worker, HistoricalDataSyncRequest request, string algorithm, CancellationToken cancellationToken, bool force)
    {
        // A failed outcome becomes an InvalidOperationException that carries the worker's error
        // text.
        var outcome = await ApplyDataToWorkerAsync(worker, request, cancellationToken).ConfigureAwait(false);
        return outcome.WorkerResult.Success
            ? outcome
            : throw new InvalidOperationException("Data sync for " + algorithm + " to " + worker.WorkerName + " failed: " + outcome.WorkerResult.Error);
    }

    private static string HashFile(string path)
    {
        // The hash is the SHA-256 of the file's full contents, as lowercase hex.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
