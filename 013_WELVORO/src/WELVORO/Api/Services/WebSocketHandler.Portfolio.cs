/*
 * Sends each portfolio optimization event to every client as an anonymous message tagged with a
 * Type string and the job id, and lets a job's message buffer be dropped. Clients can tell these
 * events apart only by the Type value.
 */
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>The portfolio optimization's realtime messages, as the service sends them.</summary>
public sealed partial class WebSocketHandler
{
    /// <summary>Drops a job's message buffer, as when the job is deleted.</summary>
    public void ClearJobBuffer(string jobId) => _jobBuffers.TryRemove(jobId, out _);

    /// <summary>
    /// The progress fields are spread into the message itself, so Status, Generation, the candidate
    /// counts and ProgressPercent arrive as top-level fields beside Type and JobId rather than
    /// nested.
    /// </summary>
    public Task BroadcastPortfolioOptimizationProgressAsync(string jobId, PortfolioOptimizationProgress progress) =>
        BroadcastToAllAsync(new
        {
            Type = "portfolio_optimization_progress",
            JobId = jobId,
            progress.Status,
            progress.Generation,
            progress.CompletedCandidates,
            progress.TotalCandidates,
            progress.ProgressPercent
        });

    public Task BroadcastPortfolioCandidateCompleteAsync(string jobId, PortfolioCandidateResult candidate) =>
        BroadcastToAllAsync(new { Type = "portfolio_candidate_complete", JobId = jobId, Candidate = candidate });

    /// <summary>
    /// A null result is sent as is; failures go out as the separate error message instead.
    /// </summary>
    public Task BroadcastPortfolioOptimizationCompleteAsync(string jobId, PortfolioOptimizationResult? result) =>
        BroadcastToAllAsync(new { Type = "portfolio_optimization_complete", JobId = jobId, Result = result });

    public Task BroadcastPortfolioOptimizationErrorAsync(string jobId, string error) =>
        BroadcastToAllAsync(new { Type = "portfolio_optimization_error", JobId = jobId, Error = error });
}
