using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The walk-forward runs a batch drives: it starts them, reads their jobs and stored results and
/// cancels them.
/// </summary>
public interface IWalkForwardBatchEngine
{
    WalkForwardJob StartWalkForward(WalkForwardRequest request, string jobId, string? batchId, string? batchName);
    WalkForwardJob? GetJob(string jobId);
    bool CancelJob(string jobId);
    Task<WalkForwardResultResponse?> GetResultAsync(string jobId);
}
