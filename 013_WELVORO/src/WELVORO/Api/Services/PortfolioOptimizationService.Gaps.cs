/*
 * Starts portfolio optimization jobs and answers lookups on them. A start validates the request,
 * persists it with a Running status, registers the job in the shared _jobs table and queues a
 * background run. The run feeds the engine's candidates through a locked context into the store,
 * saves the summary and settles a final status; a failed final status write turns the job into
 * PersistenceFailed. Lookups prefer the in-memory job, fall back to the result store, and answer
 * null or false for quarantined jobs.
 */
using System.Collections.Concurrent;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The portfolio optimization service's start and lookups, as the handlers call them: a
/// started job runs the library's PortfolioOptimizationEngine over an artifact evaluator in the
/// background; its request, status, candidates and result summary go to the result store.
/// </summary>
public sealed partial class PortfolioOptimizationService
{
    /// <summary>
    /// Holds each started run so that disposal can await them all.
    /// </summary>
    private readonly BackgroundWorkQueue _backgroundQueue = new();

    public PortfolioOptimizationJob? GetJob(string jobId) =>
        _jobs.TryGetValue(jobId, out var job) ? job : null;

    public async Task<PortfolioOptimizationJob> StartOptimizationAsync(PortfolioOptimizationRequest request)
    {
        // Starting after disposal throws ObjectDisposedException; the flag is read volatile
        // because disposal sets it with Interlocked.Exchange.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        PortfolioOptimizationEngine.ValidateRequest(request);
        var engine = new PortfolioOptimizationEngine(_loggerFactory.CreateLogger<PortfolioOptimizationEngine>());
        // The evaluation limit as the engine bounds it: the population times the generations,
        // capped by MaxEvaluations.
        var evaluationLimit = (int)Math.Min(request.Search.MaxEvaluations,
            Math.Min(int.MaxValue, (long)request.Search.PopulationSize * request.Search.MaxGenerations));
        // For example, population 50 over 100 generations gives 5000, and MaxEvaluations 2000 caps
        // the limit at 2000; the long product and the int.MaxValue cap keep the cast from
        // overflowing.
        var job = new PortfolioOptimizationJob(request, evaluationLimit, request.RunOn);
        // The request and a Running status are stored before the job is registered, so a store
        // failure throws to the caller and leaves no in-memory entry.
        await _resultSerializer.SaveRequestAsync(job.Id, request, CancellationToken.None).ConfigureAwait(false);
        job.Status = PortfolioJobStatus.Running;
        await _resultSerializer.UpdateStatusAsync(job.Id, BuildStatus(job), CancellationToken.None).ConfigureAwait(false);
        _jobs[job.Id] = job;
        // Task.Run returns the job without waiting for the engine, and the run's task is queued
        // for shutdown.
        _backgroundQueue.Add(Task.Run(() => RunJobAsync(job, engine)));
        return job;
    }

    private async Task RunJobAsync(PortfolioOptimizationJob job, PortfolioOptimizationEngine engine)
    {
        // Both engine callbacks lock this context, so buffer adds and flushes never interleave.
        var context = new CandidateSyncContext { Owner = this, Job = job, CandidateBuffer = new List<PortfolioCandidateResult>() };
        var succeeded = false;
        try
        {
            var evaluator = await CreateInspectionEvaluatorAsync(job.Request, job.CancellationToken).ConfigureAwait(false);
            await _resultSerializer.SaveSourcesAsync(job.Id, evaluator.CaptureSourceSnapshots(), job.CancellationToken).ConfigureAwait(false);
            var result = await engine.RunAsync(
                job.Id,
                job.Request,
                evaluator,
                job.StartedAtUtc,
                job.CancellationToken,
                progress => { lock (context) context.ApplyProgress(progress); },
                candidate => { lock (context) context.CandidateBuffer.Add(candidate); }).ConfigureAwait(false);
            // Candidates reported after the last progress checkpoint are flushed here, so the
            // stored count includes them.
            lock (context) context.FlushCandidates();
            job.Result = result;
            job.TotalCandidates = result.TotalCandidates;
            // The summary is saved with CancellationToken.None, so a late cancellation cannot
            // abort storing a finished result.
            await _resultSerializer.SaveResultSummaryAsync(job.Id, result, CancellationToken.None).ConfigureAwait(false);
            job.Complete(job.ComputeStatus(result.Status));
            // Only a Completed status leads to the success broadcast; cancelled, failed and other
            // outcomes broadcast an error.
            succeeded = job.Status == PortfolioJobStatus.Completed;
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            // Cancellation maps to Cancelled and is not logged as an error; any other exception
            // maps to Failed and is logged.
            job.Complete(job.ComputeStatus(ex is OperationCanceledException ? PortfolioJobStatus.Cancelled : PortfolioJobStatus.Failed));
            if (ex is not OperationCanceledException)
                _logger.LogError(ex, "Portfolio optimization job {JobId} failed.", job.Id);
        }

        // The final status is written on both the success and the failure path; if that write
        // throws, the job is quarantined as PersistenceFailed, stamped with its completion time or
        // else the current time.
        if (await TryWriteStatusAsync(job).ConfigureAwait(false) is { } persistenceError)
        {
            job.Status = PortfolioJobStatus.PersistenceFailed;
            await TryMarkPersistenceFailedAsync(job, job.CompletedAtUtc ?? DateTime.UtcNow, persistenceError.Message).ConfigureAwait(false);
        }
        // SignalTerminal runs only after the final status, including any PersistenceFailed switch,
        // is settled.
        job.SignalTerminal();
        await BroadcastJobCompletionAsync(job, succeeded).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the failure instead of throwing, so RunJobAsync can still signal and broadcast.
    /// </summary>
    private async Task<Exception?> TryWriteStatusAsync(PortfolioOptimizationJob job)
    {
        try
        {
            await _resultSerializer.UpdateStatusAsync(job.Id, BuildStatus(job), CancellationToken.None).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    private static PortfolioOptimizationStatusResponse BuildStatus(PortfolioOptimizationJob job) => new()
    {
        Id = job.Id,
        Status = job.Status,
        StartedAtUtc = job.StartedAtUtc,
        CompletedAtUtc = job.CompletedAtUtc,
        ProgressPercent = job.ProgressPercent,
        CompletedCandidates = job.CompletedCandidates,
        TotalCandidates = job.TotalCandidates,
        Error = job.Error,
        RunningOn = job.RunningOn
    };

    /// <summary>The full result: an in-memory job's final result, else the stored summary.</summary>
    public async Task<PortfolioOptimizationResult?> GetResultAsync(string jobId, CancellationToken cancellationToken)
    {
        // A quarantined job answers null even when it holds a result; a live job without a result
        // yet falls through to the stored summary.
        if (_jobs.TryGetValue(jobId, out var job) && job.Result is not null)
            return job.Status == PortfolioJobStatus.PersistenceFailed ? null : job.Result;
        return await _resultSerializer.LoadResultSummaryAsync(jobId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A job counts as quarantined when its status, live or stored, is PersistenceFailed.</summary>
    public async Task<bool> IsPersistenceQuarantinedAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // A live job's status decides; an unknown id uses the stored status, and no stored status
        // counts as not quarantined.
        if (_jobs.TryGetValue(jobId, out var job))
            return job.Status == PortfolioJobStatus.PersistenceFailed;
        var status = await _resultSerializer.LoadStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
        return status?.Status == PortfolioJobStatus.PersistenceFailed;
    }

    /// <summary>One candidate of a job by its id, read from the stored candidates.</summary>
    public async Task<PortfolioCandidateResult?> GetCandidateAsync(string jobId, string candidateId, CancellationToken cancellationToken)
    {
        // 500 is the largest page GetCandidatesPageAsync accepts; a candidate at position 1200 is
        // found on the third page, at offset 1000.
        const int pageSize = 500;
        for (var offset = 0; ; offset += pageSize)
        {
            var page = await GetCandidatesPageAsync(jobId, offset, pageSize, cancellationToken).ConfigureAwait(false);
            // A null page means an unknown or quarantined job.
            if (page is null)
                return null;
            var candidate = page.Candidates.FirstOrDefault(c => string.Equals(c.CandidateId, candidateId, StringComparison.Ordinal));
            if (candidate is not null || !page.HasMore)
                return candidate;
        }
    }

    /// <summary>The candidate as the live view carries it: its figures without its series.</summary>
    private static PortfolioCandidateResult BuildOptimizationResultSummaryDto(PortfolioCandidateResult candidate) =>
        candidate with
        {
            PortfolioEquity = new PortfolioEquitySeries { SamplingContract = candidate.PortfolioEquity.SamplingContract, Points = [] },
            PortfolioExposure = null
        };

    /// <summary>Awaits one job's run at shutdown; its own failures were logged by the run.</summary>
    private async Task ProcessBackgroundWork(Task run)
    {
        try
        {
            await run.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catching here keeps one failed run from stopping the drain of the others.
            _logger.LogWarning(ex, "Portfolio optimization background work failed.");
        }
    }

    /// <summary>The runs of the started jobs, drained one after another at shutdown.</summary>
    private sealed class BackgroundWorkQueue
    {
        /// <summary>
        /// A concurrent queue lets starts enqueue runs while shutdown is dequeuing them.
        /// </summary>
        private readonly ConcurrentQueue<Task> _pending = new();

        public void Add(Task run) => _pending.Enqueue(run);

        public async Task RunAsync(Func<Task, Task> process)
        {
            // Runs are awaited one at a time until the queue is empty.
            while (_pending.TryDequeue(out var run))
                await process(run).ConfigureAwait(false);
        }
    }
}
