/*
 * Carries one sync of local bar files to remote workers. The preflight and apply requests both
 * wrap the same symbols-and-dates request plus worker names, and both answers pair a sync key with
 * per-worker results. The manifest lists each local file by relative path, length and SHA-256 hash
 * with a byte total. The preflight answer holds per-worker and overall counts of files and bytes
 * still to upload, and the apply answer the same for what was uploaded and verified.
 */
namespace WELVORO.Api.Models;

// The historical-data-sync models, read by the sync handlers and BatchOptimizationService.

/// <summary>The local bar data a run needs: its symbols over its dates.</summary>
public sealed record HistoricalDataSyncRequest
{
    /// <summary>
    /// Starts as an empty list, so a body without symbols gives an empty request rather than null.
    /// </summary>
    public List<string> Symbols { get; init; } = new();
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
}

public sealed record HistoricalDataSyncPreflightRequest
{
    /// <summary>
    /// Defaults to an empty request and an empty worker list, so neither is null when a body leaves
    /// them out.
    /// </summary>
    public HistoricalDataSyncRequest DataRequest { get; init; } = new();
    public List<string> WorkerNames { get; init; } = new();
}

public sealed record HistoricalDataSyncApplyRequest
{
    /// <summary>
    /// Same shape as the preflight request, so one data request and one worker list can be sent to
    /// both steps.
    /// </summary>
    public HistoricalDataSyncRequest DataRequest { get; init; } = new();
    public List<string> WorkerNames { get; init; } = new();
}

/// <summary>
/// Positional record, so two entries with the same path, length and hash compare equal.
/// </summary>
public sealed record HistoricalDataSyncManifestFile(string RelativePath, long Length, string Sha256);

public sealed record HistoricalDataSyncManifestResponse
{
    public List<HistoricalDataSyncManifestFile> Files { get; init; } = new();
    /// <summary>Symbols with no local file: each blocks a sync.</summary>
    public List<string> MissingSymbols { get; init; } = new();
    public long TotalBytes { get; init; }
}

public sealed record HistoricalDataSyncWorkerPreflight
{
    public string WorkerName { get; init; } = string.Empty;
    public bool IsReachable { get; init; }
    public bool CanApply { get; init; }
    public int RequiredFileCount { get; init; }
    public long PlannedUploadBytes { get; init; }
    /// <summary>
    /// For example, a worker with RequiredFileCount 0 and no errors has no blocking issue, while
    /// one with 3 files to upload, or with a single error, has one. The value is computed on each
    /// read, so it follows the current Errors list.
    /// </summary>
    public bool HasBlockingIssues => RequiredFileCount > 0 || Errors.Count > 0;
    public List<string> Errors { get; init; } = new();
}

public sealed record HistoricalDataSyncPreflightResponse
{
    public string SyncKey { get; init; } = string.Empty;
    public HistoricalDataSyncManifestResponse LocalManifest { get; init; } = new();
    public List<HistoricalDataSyncWorkerPreflight> Workers { get; init; } = new();
    public bool CanApply { get; init; }
    public int RequiredFileCount { get; init; }
    public int LocalBlockingIssueCount { get; init; }
    public int WorkersNeedingUpload { get; init; }
    public long TotalUploadBytes { get; init; }
}

public sealed record HistoricalDataSyncWorkerApplyResult
{
    public string WorkerName { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? Error { get; init; }
    public int RequiredFileCount { get; init; }
    public int AppliedFileCount { get; init; }
    public long AppliedBytes { get; init; }
    public bool ManifestsCompatible { get; init; }
    public int ManifestVerificationSkippedFileCount { get; init; }
    public int VerifiedAfterUploadFileCount { get; init; }
    public int VerifiedAfterUploadCount { get; init; }
}

public sealed record HistoricalDataSyncApplyResponse
{
    public string SyncKey { get; init; } = string.Empty;
    public List<HistoricalDataSyncWorkerApplyResult> Workers { get; init; } = new();
    /// <summary>
    /// The overall result sits beside the per-worker list, and nothing in this type keeps the two
    /// consistent.
    /// </summary>
    public bool Success { get; init; }
    public int AppliedFileCount { get; init; }
    public long AppliedBytes { get; init; }
    public bool ManifestsCompatible { get; init; }
    public int ManifestVerificationSkippedFileCount { get; init; }
    public int RequiredFileCount { get; init; }
    public int VerifiedAfterUploadFileCount { get; init; }
    public int VerifiedAfterUploadCount { get; init; }
}
