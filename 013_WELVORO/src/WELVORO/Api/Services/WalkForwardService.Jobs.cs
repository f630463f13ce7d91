using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WalkForwardService
{
    /// <summary>The job with this id while it is held in memory, else null.</summary>
    public WalkForwardJob? GetJob(string jobId) => _jobs.TryGetValue(jobId, out var job) ? job : null;

    /// <summary>A snapshot of the jobs held in memory.</summary>
    public IReadOnlyList<WalkForwardJob> GetAllJobs() => _jobs.Values.ToArray();

    /// <summary>Claims and cancels a running job; false for an unknown, finished or claimed one.</summary>
    public bool CancelJob(string jobId) => GetJob(jobId)?.CancelJob() ?? false;

    /// <summary>The stored result of a job, or null when none is stored.</summary>
    public async Task<WalkForwardResultResponse?> GetResultAsync(string jobId) =>
        _serializer is null ? null : await _serializer.LoadAsync(jobId).ConfigureAwait(false);

    public ValueTask DisposeAsync() => new(BeginShutdown());

    public void Dispose() => BeginShutdown().GetAwaiter().GetResult();
}
