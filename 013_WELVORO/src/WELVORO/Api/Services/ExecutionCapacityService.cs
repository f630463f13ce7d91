/*
 * Builds execution-capacity data for a status view by reading jobs from the backtest,
 * optimization, batch, walk-forward and remote-job services and by polling configured remote
 * workers. GetJobPhaseSnapshots maps each source's status enum into one of three phases, so
 * callers can count queued and running work without knowing each service's statuses.
 * PollWorkerAsync checks one worker under a time limit and always returns a result; it never
 * throws a failure back to the caller, except when the caller itself cancels.
 */
using WELVORO.Api.Models;
using WELVORO.Api.ViewModels;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class ExecutionCapacityService
{
    private readonly BacktestService _backtestService;
    private readonly OptimizationService _optimizationService;
    private readonly BatchBacktestService _batchBacktestService;
    private readonly BatchOptimizationService _batchOptimizationService;
    private readonly WalkForwardService _walkForwardService;
    private readonly RemoteJobTracker _remoteJobTracker;
    private readonly RemoteWorkerClientFactory _remoteWorkerClientFactory;
    private readonly OptimizationCpuCapacityGovernor _optimizationCpuCapacityGovernor;
    private readonly ILogger<ExecutionCapacityService> _logger;

    /// <summary>
    /// Rebuilds the list on every call by walking all six sources in a fixed order, so a job
    /// tracked by more than one service appears once per source.
    /// </summary>
    private List<CapacityEntry> GetJobPhaseSnapshots()
    {
        var jobs = new List<CapacityEntry>();

        foreach (var job in _backtestService.GetAllJobs())
        {
            // Any status other than Queued or Running, whatever its outcome, is counted as Done.
            var phase = job.Status == BacktestJobStatus.Queued
                ? JobPhase.Queued
                : job.Status == BacktestJobStatus.Running
                    ? JobPhase.Running
                    : JobPhase.Done;
            // The flag is true only when RunningOn holds non-blank text; null, empty or whitespace
            // gives false.
            jobs.Add(new CapacityEntry(WorkloadKinds.Backtest, job.Id, phase, !string.IsNullOrWhiteSpace(job.RunningOn)));
        }

        foreach (var job in _optimizationService.GetAllJobs())
        {
            // Preparing counts as Queued, and the three working stages all count as Running, so a
            // job mid-optimization is never reported as Done.
            var phase = job.Status is OptimizationJobStatus.Queued or OptimizationJobStatus.Preparing
                ? JobPhase.Queued
                : job.Status is OptimizationJobStatus.Running or
                    OptimizationJobStatus.TestingCandidates or
                    OptimizationJobStatus.BuildingResults
                    ? JobPhase.Running
                    : JobPhase.Done;

            jobs.Add(new CapacityEntry(
                WorkloadKinds.Optimization,
                job.Id,
                phase,
                !string.IsNullOrWhiteSpace(job.RunningOn)));
        }

        foreach (var batch in _batchBacktestService.GetAllBatches())
        {
            var phase = batch.Status is BatchBacktestStatus.Queued
                ? JobPhase.Queued
                : batch.Status == BatchBacktestStatus.Running
                    ? JobPhase.Running
                    : JobPhase.Done;

            // Batches use literal kind strings rather than WorkloadKinds and always set the flag
            // to false.
            jobs.Add(new CapacityEntry("batch-backtest", batch.BatchId, phase, Local: false));
        }

        foreach (var batch in _batchOptimizationService.GetAllBatches())
        {
            var phase = batch.Status is BatchOptimizationStatus.Queued
                ? JobPhase.Queued
                : batch.Status == BatchOptimizationStatus.Running
                    ? JobPhase.Running
                    : JobPhase.Done;

            jobs.Add(new CapacityEntry("batch-optimization", batch.BatchId, phase, Local: false));
        }

        foreach (var job in _walkForwardService.GetAllJobs())
        {
            var phase = job.Status is WalkForwardJobStatus.Queued ? JobPhase.Queued : job.Status == WalkForwardJobStatus.Running ? JobPhase.Running : JobPhase.Done;
            // Walk-forward jobs always set the flag to false, whatever their state.
            jobs.Add(new CapacityEntry(WorkloadKinds.WalkForward, job.Id, phase, Local: false));
        }

        foreach (var job in _remoteJobTracker.GetAllJobs())
        {
            // WaitingForWorker and Accepted already count as Running, because the job has left the
            // submission stage.
            var phase = job.Status is RemoteJobStatus.Submitting or RemoteJobStatus.Queued
                ? JobPhase.Queued
                : job.Status is RemoteJobStatus.WaitingForWorker or RemoteJobStatus.Accepted or RemoteJobStatus.Running
                    ? JobPhase.Running
                    : JobPhase.Done;

            // The comparison ignores case, so "Optimization" also matches; any other type,
            // including null, falls back to Backtest.
            var kind = string.Equals(job.JobType, "optimization", StringComparison.OrdinalIgnoreCase)
                ? WorkloadKinds.Optimization
                : WorkloadKinds.Backtest;

            // Remote entries are keyed by LocalJobId and always set the flag to true.
            jobs.Add(new CapacityEntry(kind, job.LocalJobId, phase, Local: true));
        }

        return jobs;
    }

    /// <summary>
    /// One flattened job row: the workload kind, the job or batch id, the collapsed phase and the
    /// boolean flag.
    /// </summary>
    private sealed record CapacityEntry(string WorkloadKind, string JobId, JobPhase Phase, bool Local);

    private enum JobPhase
    {
        Queued,
        Running,
        Done
    }

    private async Task<ExecutionCapacityWorker> PollWorkerAsync(RemoteWorkerConfiguration worker, CancellationToken ct)
    {
        // Disabled workers return at once, with no client created and no network call.
        if (!worker.Enabled)
            return new ExecutionCapacityWorker { Name = worker.Name, Enabled = false, Status = "disabled" };

        try
        {
            // Linking to ct means either the caller's cancellation or the WorkerCheckTimeout
            // deadline stops the ping and telemetry calls.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(WorkerCheckTimeout);

            using var client = _remoteWorkerClientFactory.CreateClient(worker.Name, true);
            // A null client is reported as offline rather than as an error.
            if (client == null)
            {
                return new ExecutionCapacityWorker
                {
                    Name = worker.Name,
                    Enabled = true,
                    Status = "offline"
                };
            }

            var (healthy, _) = await client.PingAsync(cts.Token).ConfigureAwait(false);
            if (!healthy)
            {
                return new ExecutionCapacityWorker
                {
                    Name = worker.Name,
                    Enabled = true,
                    Status = "unhealthy"
                };
            }

            // Telemetry may be null; the worker is still reported online, and its cores, CPU, job
            // count and build are left null.
            var telemetry = await client.GetWorkerTelemetryAsync(cts.Token).ConfigureAwait(false);

            return new ExecutionCapacityWorker
            {
                Name = worker.Name,
                Enabled = true,
                Status = "online",
                Online = true,
                Cores = telemetry?.ProcessorCount,
                CpuPercent = telemetry?.CpuPercent,
                ActiveJobs = telemetry?.ActiveJobCount,
                BuildVersion = telemetry?.BuildVersion
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation through only when the caller's ct fired, so a timeout
            // from cts alone is caught here and reported as offline.
            _logger.LogDebug(ex, "Worker {Worker}: telemetry poll failed", worker.Name);
            return new ExecutionCapacityWorker
            {
                Name = worker.Name,
                Enabled = true,
                Status = "offline"
            };
        }
    }
}
