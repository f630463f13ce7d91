/*
 * Manages portfolio optimization jobs that live in the `_jobs` map keyed by id, and falls back to
 * the result serializer's stored artifacts when an id is not in that map. Cancelling and deleting
 * act on both the live job and its stored status or folder. A cross-process file lock guards
 * deletion. During a run, CandidateSyncContext buffers finished candidates and persists them as a
 * batch, then updates the job's count and live best under the job's SyncRoot before sending
 * WebSocket messages. Queries return null once a job is PersistenceFailed, and broadcast failures
 * are logged rather than rethrown.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Core.Concurrency;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class PortfolioOptimizationService : IDisposable, IAsyncDisposable
{
    private const int ChannelCapacity = 128;
    /// <summary>
    /// Handed to every inspection evaluator that CreateInspectionEvaluatorAsync builds.
    /// </summary>
    private readonly string _executionLeaseDirectory;
    private readonly ILogger<PortfolioOptimizationService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly WebSocketHandler? _wsHandler;
    private readonly PortfolioOptimizationResultSerializer _resultSerializer;
    private readonly OptimizationResultSerializer _optimizationResultSerializer;
    private readonly IPortfolioOptimizationNativeWorkloadProtection _nativeProtection;
    private readonly OptimizationCpuCapacityGovernor _cpuGovernor;

    private Task? _indexRebuildTask;
    private Func<CancellationToken, Task>? _indexWaitCallback;
    private Action<string>? _indexMigrationReporter;

    /// <summary>
    /// Returns false when the id is unknown or the job refuses the cancellation request. Once the
    /// request is accepted, it returns true even if the status broadcast below fails.
    /// </summary>
    public bool CancelJob(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
        {
            return false;
        }

        if (!job.TryRequestCancellation())
        {
            return false;
        }

        var lockObj = job.SyncRoot;
        int completed;
        // FlushCandidates increments CompletedCandidates under this same SyncRoot, so the read is
        // taken inside the lock.
        lock (lockObj) { completed = job.CompletedCandidates; }
        var limit = job.EvaluationLimit;
        try
        {
            // Blocks until the status is written. For example, completed 30 with limit 120 gives
            // 25 percent, and a limit of zero or less reports 0 instead of dividing by zero.
            _resultSerializer.UpdateStatusAsync(job.Id, new PortfolioOptimizationStatusResponse
            {
                Id = job.Id,
                Status = PortfolioJobStatus.Cancelling,
                StartedAtUtc = job.StartedAtUtc,
                ProgressPercent = limit <= 0 ? 0 : ((double)completed / limit) * 100,
                CompletedCandidates = completed,
                TotalCandidates = limit,
                RunningOn = job.RunningOn
            }, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast cancelling status for job {JobId}", job.Id);
        }

        return true;
    }

    /// <summary>
    /// Validates the id before it is used as part of a lock name and a folder operation.
    /// </summary>
    public PortfolioOptimizationDeleteOutcome DeleteJob(string jobId)
    {
        NameValidation.ValidateName(jobId, Resources.ProviderCatalog.df());

        _jobs.TryGetValue(jobId, out var job);
        // Counts as active when the terminal state has not completed, or when it has completed but
        // the status still orders at or below Cancelling.
        var active = job is not null &&
                     (!job.TerminalState.IsCompleted || job.Status <= PortfolioJobStatus.Cancelling);
        if (active)
        {
            return PortfolioOptimizationDeleteOutcome.Running;
        }

        // The lock name is a catalog prefix plus the job id, inside the lease folder. A null
        // result means another holder has the lock, which is reported as Running. The `using`
        // keeps the lock until the method returns.
        using var cleanupLock = CrossProcessFileLock.TryAcquire(
            _resultSerializer.ExecutionLeaseFolder,
            Resources.ProviderCatalog.Bbe() + jobId);
        if (cleanupLock is null)
        {
            return PortfolioOptimizationDeleteOutcome.Running;
        }

        // The result is the destination of the moved folder, or null when there was none to move.
        var moveTask = _resultSerializer.MoveJobFolderToDeletedAsync(jobId).GetAwaiter().GetResult();
        // This pair overload removes the entry only while the id still maps to this same job
        // instance.
        var removed = job is not null && _jobs.TryRemove(new KeyValuePair<string, PortfolioOptimizationJob>(jobId, job));
        // NotFound only when no folder was moved and no live entry was removed. Either one alone
        // still counts as a delete.
        if (moveTask is null && !removed)
        {
            return PortfolioOptimizationDeleteOutcome.NotFound;
        }

        if (moveTask is not null)
        {
            _logger.LogInformation("Optimization job {JobId} deleted by user; artifact folder moved to {Dest}.", jobId, moveTask);
        }

        _wsHandler?.ClearJobBuffer(jobId);
        if (_wsHandler is not null)
        {
            // Fire-and-forget; BroadcastHistoryUpdatedAsync catches and logs its own errors.
            _ = BroadcastHistoryUpdatedAsync();
        }

        return PortfolioOptimizationDeleteOutcome.Deleted;
    }

    /// <summary>
    /// Binds one job to its pending candidate buffer. The caller must set all three properties
    /// before use, because they start as null.
    /// </summary>
    private sealed class CandidateSyncContext
    {
        public PortfolioOptimizationService Owner { get; set; } = null!;
        public PortfolioOptimizationJob Job { get; set; } = null!;
        public List<PortfolioCandidateResult> CandidateBuffer { get; set; } = null!;

        internal void ApplyProgress(PortfolioOptimizationProgress progress)
        {
            // Flushing first makes CompletedCandidates include every buffered candidate before it
            // is compared with the checkpoint.
            FlushCandidates();
            // A Cancelling status is kept so that progress reports cannot overwrite a pending
            // cancellation.
            if (Job.Status != PortfolioJobStatus.Cancelling)
            {
                Job.Status = progress.Status;
            }

            // The live count must equal the checkpoint exactly. For example, live 10 against
            // checkpoint 12 throws InvalidDataException.
            if (Job.CompletedCandidates != progress.CompletedCandidates)
            {
                throw new InvalidDataException(
                    $"Portfolio progress checkpoint regression for job {Job.Id}: live={Job.CompletedCandidates}, checkpoint={progress.CompletedCandidates}.");
            }

            Job.TotalCandidates = progress.TotalCandidates;
            Job.ProgressPercent = progress.ProgressPercent;
            Owner._wsHandler?.BroadcastPortfolioOptimizationProgressAsync(Job.Id, progress);
        }

        internal void FlushCandidates()
        {
            if (CandidateBuffer.Count == 0) return;
            // Takes a snapshot before persisting. If the append throws, Clear is never reached, so
            // the buffer keeps its candidates and no counts are changed.
            var toAppend = CandidateBuffer.ToArray();
            Owner._resultSerializer.AppendCandidatesAsync(Job.Id, toAppend, CancellationToken.None).GetAwaiter().GetResult();
            CandidateBuffer.Clear();
            foreach (var candidate in toAppend)
            {
                var bestSnapshot = BuildOptimizationResultSummaryDto(candidate);
                lock (Job.SyncRoot)
                {
                    Job.CompletedCandidates++;
                    // A higher fitness wins. On equal scores, the ordinally smaller hash wins, so
                    // "a1" beats "b2" at 0.8, which keeps the choice stable whatever the arrival
                    // order.
                    if (Job.LiveBestCandidate is null
                        || bestSnapshot.FitnessScore > Job.LiveBestCandidate.FitnessScore
                        || (bestSnapshot.FitnessScore.Equals(Job.LiveBestCandidate.FitnessScore) &&
                            string.CompareOrdinal(bestSnapshot.CandidateHash, Job.LiveBestCandidate.CandidateHash) < 0))
                    {
                        Job.LiveBestCandidate = bestSnapshot;
                    }
                }
                Owner._wsHandler?.BroadcastPortfolioCandidateCompleteAsync(Job.Id, bestSnapshot);
            }
        }
    }

    /// <summary>
    /// Relies on the caller having checked `_wsHandler` for null, as DeleteJob does.
    /// </summary>
    private async Task BroadcastHistoryUpdatedAsync()
    {
        try
        {
            await _wsHandler!.BroadcastToAllAsync(new HistoryUpdatedWsMessage
            {
                Category = Resources.ProviderCatalog.Bbh()
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Resources.ProviderCatalog.EKZ());
        }
    }

    /// <summary>
    /// Builds the evaluator from this service's shared dependencies and initializes it for
    /// inspection before returning it. The caller owns the returned evaluator.
    /// </summary>
    private async Task<PortfolioArtifactCandidateEvaluator> CreateInspectionEvaluatorAsync(
        PortfolioOptimizationRequest request,
        CancellationToken cancellationToken)
    {
        var evaluator = new PortfolioArtifactCandidateEvaluator(
            _executionLeaseDirectory,
            _loggerFactory.CreateLogger<PortfolioArtifactCandidateEvaluator>(),
            _optimizationResultSerializer,
            _nativeProtection);
        await evaluator.InitializeForInspectionAsync(request, cancellationToken).ConfigureAwait(false);
        return evaluator;
    }

    private async Task DrainBackgroundWorkAsync()
    {
        // The signal is disposed only after the queue run has finished, so processing never
        // touches a disposed signal.
        await _backgroundQueue.RunAsync(ProcessBackgroundWork).ConfigureAwait(false);
        _backgroundSignal.Dispose();
    }

    public async Task<PortfolioCandidatePageResponse?> GetCandidatesPageAsync(
        string jobId,
        int offset,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Offset must be non-negative and limit must be within 1 to 500 inclusive.
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.ProviderCatalog.BP(), Resources.ProviderCatalog.Bay());
        }

        if (limit < 1 || limit > 500)
        {
            throw new ArgumentOutOfRangeException(Resources.ProviderCatalog.aqv(), Resources.ProviderCatalog.BaZ());
        }

        _jobs.TryGetValue(jobId, out var job);
        if (job?.Status == PortfolioJobStatus.PersistenceFailed)
        {
            return null;
        }

        var page = await _resultSerializer.LoadCandidatesPageAsync(jobId, offset, limit, cancellationToken).ConfigureAwait(false);
        // The status is checked again because the job may turn PersistenceFailed while the page
        // loads.
        if (job?.Status == PortfolioJobStatus.PersistenceFailed)
        {
            return null;
        }

        // A known live job with nothing stored yet gets an empty page. An unknown id with no
        // stored page returns null.
        if (page is null && job is not null)
        {
            return new PortfolioCandidatePageResponse
            {
                JobId = jobId,
                Offset = offset,
                Limit = limit,
                TotalCandidates = 0,
                HasMore = false,
                Candidates = new List<PortfolioCandidateResult>()
            };
        }

        return page;
    }

    public async Task<PortfolioOptimizationRequest?> GetRequestAsync(string jobId, CancellationToken cancellationToken)
    {
        // The live job's request is preferred; storage is read only for ids not in memory.
        if (_jobs.TryGetValue(jobId, out var job))
        {
            return job.Request;
        }

        return await _resultSerializer.LoadRequestAsync(jobId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PortfolioOptimizationResult?> GetResultSummaryAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
        {
            // Ids not in memory are answered from the persisted summary.
            return await _resultSerializer.LoadResultSummaryAsync(jobId, cancellationToken).ConfigureAwait(false);
        }

        if (job.Status == PortfolioJobStatus.PersistenceFailed)
        {
            return null;
        }

        PortfolioCandidateResult? bestCandidate;
        // The final Result's best candidate takes priority. Before completion, the running best is
        // read under SyncRoot.
        if (job.Result is not null)
        {
            bestCandidate = job.Result.BestCandidate;
        }
        else
        {
            lock (job.SyncRoot)
            {
                bestCandidate = job.LiveBestCandidate;
            }
        }

        var result = new PortfolioOptimizationResult
        {
            JobId = job.Id,
            Status = job.Status,
            StartedAtUtc = job.StartedAtUtc,
            CompletedAtUtc = job.CompletedAtUtc,
            Request = job.Request,
            Candidates = new List<PortfolioCandidateResult>(),
            BestCandidate = bestCandidate,
            CompletedCandidates = job.CompletedCandidates,
            TotalCandidates = job.TotalCandidates,
            EvaluationLimit = job.EvaluationLimit,
            CompletionReason = job.Result?.CompletionReason,
            Error = job.Error
        };

        // The status is checked again because it may have changed to PersistenceFailed while the
        // summary was being built.
        return job.Status == PortfolioJobStatus.PersistenceFailed ? null : result;
    }

    /// <summary>
    /// Does nothing without a WebSocket handler. Success sends the job's Result, and failure sends
    /// Error or a catalog fallback. Either path then sends a history update. Any exception is
    /// logged, not thrown.
    /// </summary>
    private async Task BroadcastJobCompletionAsync(PortfolioOptimizationJob job, bool succeeded)
    {
        if (_wsHandler is null)
        {
            return;
        }

        try
        {
            if (succeeded)
            {
                await _wsHandler.BroadcastPortfolioOptimizationCompleteAsync(job.Id, job.Result).ConfigureAwait(false);
            }
            else
            {
                await _wsHandler.BroadcastPortfolioOptimizationErrorAsync(job.Id, job.Error ?? Resources.ProviderCatalog.EkH()).ConfigureAwait(false);
            }

            await _wsHandler.BroadcastToAllAsync(new HistoryUpdatedWsMessage
            {
                Category = Resources.ProviderCatalog.Bbh()
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Resources.ProviderCatalog.Ekh(), job.Id, job.Status);
        }
    }

    /// <summary>
    /// Reports a failed write by returning the exception instead of throwing it, and returns null
    /// on success. Progress here is based on TotalCandidates, so zero or fewer total candidates
    /// gives 0 percent.
    /// </summary>
    private async Task<Exception?> TryMarkPersistenceFailedAsync(PortfolioOptimizationJob job, DateTime failedAtUtc, string error)
    {
        try
        {
            await _resultSerializer.MarkPersistenceFailedAsync(job.Id, new PortfolioOptimizationStatusResponse
            {
                Id = job.Id,
                Status = PortfolioJobStatus.PersistenceFailed,
                StartedAtUtc = job.StartedAtUtc,
                CompletedAtUtc = failedAtUtc,
                ProgressPercent = job.TotalCandidates <= 0 ? 0 : ((double)job.CompletedCandidates / job.TotalCandidates) * 100,
                CompletedCandidates = job.CompletedCandidates,
                TotalCandidates = job.TotalCandidates,
                Error = error,
                RunningOn = job.RunningOn
            }, CancellationToken.None).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Resources.ProviderCatalog.EkI(), job.Id);
            return ex;
        }
    }

    /// <summary>
    /// Returns null for ids not in memory. Otherwise it waits for the terminal state, and the token
    /// cancels only the wait, not the job.
    /// </summary>
    public async Task<PortfolioOptimizationJob?> WaitForJobAsync(string jobId, CancellationToken cancellationToken)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
        {
            return null;
        }

        await job.TerminalState.WaitAsync(cancellationToken).ConfigureAwait(false);
        return job;
    }
}
