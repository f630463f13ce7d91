using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>Whether a job's stored artifacts may be read, and why not.</summary>
public sealed record ArtifactAccessDecision(bool Allowed, string? Error)
{
    public static ArtifactAccessDecision Allow { get; } = new(true, null);
}

/// <summary>
/// The catalog's access check, as the handlers call it: a job whose artifacts a remote worker
/// still owns under a conflicting claim is not read locally.
/// </summary>
public sealed partial class JobHistoryCatalogService(RemoteJobTracker remoteJobs)
{
    public Task<ArtifactAccessDecision> CheckBacktestArtifactAccessAsync(string jobId) => Task.FromResult(Check(jobId));

    public Task<ArtifactAccessDecision> CheckOptimizationArtifactAccessAsync(string runId) => Task.FromResult(Check(runId));

    public const string OwnershipConflictErrorCode = "REMOTE_ARTIFACT_OWNERSHIP_CONFLICT";

    private ArtifactAccessDecision Check(string jobId) =>
        remoteJobs.GetJobInfo(jobId) is { Status: RemoteJobStatus.OwnershipConflict } job
            ? new ArtifactAccessDecision(false, $"The artifacts of job '{jobId}' are claimed by worker '{job.WorkerName}' ({OwnershipConflictErrorCode}).")
            : ArtifactAccessDecision.Allow;
}
