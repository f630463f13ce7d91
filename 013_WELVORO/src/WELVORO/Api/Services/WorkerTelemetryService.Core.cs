/*
 * Builds the worker's telemetry snapshot and job list from the backtest, optimization, batch and
 * walk-forward services, and cancels or adopts a job by id. GetJobsAsync maps each service's own
 * status enum onto RemoteJobStatus and tags each job with a kind string. Both the snapshot's
 * counts and CancelOrAdoptJobAsync rely on that list: cancellation looks up the job there and
 * dispatches on its kind string. A native execution status that cannot be read is reported as
 * unavailable instead of failing the snapshot.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// WorkerTelemetryService's constructor, the telemetry snapshot, the job list and the cancel or
/// adopt of one job.
/// </summary>
public sealed partial class WorkerTelemetryService
{
    private readonly object _cpuGate = new();
    private readonly DateTime _startedUtc;
    private readonly double _startedCpuSeconds;

    public WorkerTelemetryService(
        WelvoroConfiguration config,
        BacktestService backtests,
        OptimizationService optimizations,
        BatchOptimizationService batches,
        WalkForwardService walkForwards,
        NativeExecutionBoundaryService nativeExecution,
        ILogger<WorkerTelemetryService> logger)
    {
        _config = config;
        _backtests = backtests;
        _optimizations = optimizations;
        _batches = batches;
        _walkForwards = walkForwards;
        _nativeExecution = nativeExecution;
        _logger = logger;
        // Uptime is measured from the process's own start time, not from when this service was
        // built.
        using var process = Process.GetCurrentProcess();
        _startedUtc = process.StartTime.ToUniversalTime();
        _startedCpuSeconds = 0;
    }

    /// <summary>CPU use of this process over the interval as a share of all cores, 0 to 100; null for an empty interval.</summary>
    private static double? CpuPercent(double cpuSeconds, TimeSpan elapsed, int processorCount)
    {
        // Returns null when elapsed time or the core count is zero or negative, or when CPU
        // seconds are negative.
        if (elapsed <= TimeSpan.Zero || processorCount <= 0 || cpuSeconds < 0)
            return null;
        // Example: 2 CPU seconds over 1 second on 4 cores gives 2 / (1 × 4) × 100 = 50; values
        // beyond the range are clamped into 0 to 100.
        return Math.Clamp(cpuSeconds / (elapsed.TotalSeconds * processorCount) * 100d, 0d, 100d);
    }

    public async Task<WorkerTelemetryResponse> GetTelemetryAsync(CancellationToken cancellationToken)
    {
        using var process = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        // The job list is read once, so the active and completed counts and the Jobs list all
        // agree.
        var jobs = await GetJobsAsync().ConfigureAwait(false);
        string? nativeStatus = null, nativeDetail = null;
        try
        {
            var native = await _nativeExecution.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            nativeStatus = native.Status;
            nativeDetail = native.Error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes "unavailable" with the exception
            // message; a cancellation still propagates to the caller.
            _logger.LogDebug(ex, "Native execution status is unavailable for telemetry");
            nativeStatus = "unavailable";
            nativeDetail = ex.Message;
        }

        return new WorkerTelemetryResponse
        {
            Platform = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            BuildVersion = typeof(WorkerTelemetryService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            ProcessorCount = Environment.ProcessorCount,
            CpuPercent = Sample(process.TotalProcessorTime.TotalSeconds, now),
            UptimeSeconds = (long)(now - _startedUtc).TotalSeconds,
            WorkingSetBytes = process.WorkingSet64,
            PrivateMemoryBytes = process.PrivateMemorySize64,
            NativeStatus = nativeStatus,
            NativeDetail = nativeDetail,
            ActiveJobCount = jobs.Count(job => !IsTerminal(job.Status)),
            CompletedJobCount = jobs.Count(job => IsTerminal(job.Status)),
            Jobs = jobs
        };
    }

    /// <summary>The backtests, optimizations, batches and walk-forwards this API holds.</summary>
    public Task<IReadOnlyList<WorkerTelemetryJob>> GetJobsAsync()
    {
        var jobs = new List<WorkerTelemetryJob>();
        // The kind strings set here are the values CancelOrAdoptJobAsync switches on, so both
        // places must change together. An unlisted backtest status maps to Cancelled.
        jobs.AddRange(_backtests.GetAllJobs().Select(job => new WorkerTelemetryJob(job.Id, "backtest", job.Status switch
        {
            BacktestJobStatus.Waiting or BacktestJobStatus.Queued => RemoteJobStatus.Queued,
            BacktestJobStatus.Running => RemoteJobStatus.Running,
            BacktestJobStatus.Completed => RemoteJobStatus.Completed,
            BacktestJobStatus.Failed => RemoteJobStatus.Failed,
            _ => RemoteJobStatus.Cancelled
        })));
        // Here the fallback is Running, so any optimization status not listed counts as active.
        jobs.AddRange(_optimizations.GetAllJobs().Select(job => new WorkerTelemetryJob(job.Id, "optimization", job.Status switch
        {
            OptimizationJobStatus.Pending or OptimizationJobStatus.Queued or OptimizationJobStatus.Preparing => RemoteJobStatus.Queued,
            OptimizationJobStatus.Completed or OptimizationJobStatus.Succeeded => RemoteJobStatus.Completed,
            OptimizationJobStatus.Failed => RemoteJobStatus.Failed,
            OptimizationJobStatus.Cancelled => RemoteJobStatus.Cancelled,
            _ => RemoteJobStatus.Running
        })));
        // An unlisted batch status maps to Completed.
        jobs.AddRange(_batches.GetAllBatches().Select(batch => new WorkerTelemetryJob(batch.BatchId, "batch-optimization", batch.Status switch
        {
            BatchOptimizationStatus.Queued => RemoteJobStatus.Queued,
            BatchOptimizationStatus.Running => RemoteJobStatus.Running,
            BatchOptimizationStatus.Cancelled => RemoteJobStatus.Cancelled,
            BatchOptimizationStatus.Failed => RemoteJobStatus.Failed,
            _ => RemoteJobStatus.Completed
        })));
        // An unlisted walk-forward status maps to Cancelled.
        jobs.AddRange(_walkForwards.GetAllJobs().Select(job => new WorkerTelemetryJob(job.Id, "walk-forward", job.Status switch
        {
            WalkForwardJobStatus.Pending or WalkForwardJobStatus.Queued => RemoteJobStatus.Queued,
            WalkForwardJobStatus.Running => RemoteJobStatus.Running,
            WalkForwardJobStatus.Completed => RemoteJobStatus.Completed,
            WalkForwardJobStatus.Failed => RemoteJobStatus.Failed,
            _ => RemoteJobStatus.Cancelled
        })));
        // The list is built synchronously and only wrapped in a completed task.
        return Task.FromResult<IReadOnlyList<WorkerTelemetryJob>>(jobs);
    }

    public Task<WelvoroOperationResponse> CancelJobAsync(string id, CancellationToken cancellationToken) =>
        CancelOrAdoptJobAsync(id, adopt: false, cancellationToken);

    /// <summary>
    /// Cancels the job with this id, whichever kind it is; with adopt, only confirms that this
    /// API holds it and leaves it running. An unknown id answers NotFound.
    /// </summary>
    public async Task<WelvoroOperationResponse> CancelOrAdoptJobAsync(string id, bool adopt, CancellationToken cancellationToken)
    {
        // The id is matched exactly and case-sensitively. Jobs are listed in backtest,
        // optimization, batch and walk-forward order, so if two kinds share an id the earlier kind
        // wins.
        var job = (await GetJobsAsync().ConfigureAwait(false)).FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        if (job is null)
            return new WelvoroOperationResponse { Id = id, Status = WelvoroOperationStatus.NotFound, Message = "Job " + id + " not found." };
        // Adopt is checked before the terminal test, so adopting a finished job still answers
        // Completed.
        if (adopt)
            return new WelvoroOperationResponse { Id = id, Status = WelvoroOperationStatus.Completed, Message = job.Kind + " " + id + " adopted." };
        if (IsTerminal(job.Status))
            return new WelvoroOperationResponse { Id = id, Status = WelvoroOperationStatus.Failed, Message = job.Kind + " " + id + " already finished." };

        // Each kind reports success its own way: a missing optimization counts as not cancelled,
        // and a batch counts as cancelled when the batch service returns a value. Walk-forward is
        // the default arm, so any kind not listed is sent there.
        var cancelled = job.Kind switch
        {
            "backtest" => _backtests.CancelJob(id),
            "optimization" => _optimizations.GetJob(id)?.TryRequestCancel() == true,
            "batch-optimization" => await _batches.CancelBatchAsync(id).ConfigureAwait(false) is not null,
            _ => _walkForwards.CancelJob(id)
        };
        _logger.LogInformation("Worker job {JobId} ({Kind}) cancel requested: {Cancelled}", id, job.Kind, cancelled);
        return new WelvoroOperationResponse
        {
            Id = id,
            Status = cancelled ? WelvoroOperationStatus.Completed : WelvoroOperationStatus.Failed,
            Message = job.Kind + " " + id + (cancelled ? " cancelled." : " could not be cancelled.")
        };
    }

    /// <summary>
    /// Completed, Failed and Cancelled are final; Queued and Running count as active in the
    /// snapshot and can still be cancelled.
    /// </summary>
    private static bool IsTerminal(RemoteJobStatus status) =>
        status is RemoteJobStatus.Completed or RemoteJobStatus.Failed or RemoteJobStatus.Cancelled;
}
