/*
 * The capacity answer is built from one snapshot of job phases. It has an optional entry for this
 * API and one entry per configured remote worker, with all workers polled concurrently. Queued and
 * running jobs are counted overall and per workload kind. The constructor stores the services that
 * the other parts of this class read, and it uses the process-wide shared CPU governor rather than
 * an injected one.
 */
using WELVORO.Api.Models;
using WELVORO.Api.ViewModels;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>The workload kinds of the capacity answer.</summary>
internal static class WorkloadKinds
{
    public const string Backtest = "backtest";
    public const string Optimization = "optimization";
    public const string WalkForward = "walk-forward";
}

/// <summary>
/// ExecutionCapacityService's constructor and the capacity answer (GET /api/v1/execution/capacity)
/// over this API (the listener) and its remote workers.
/// </summary>
public sealed partial class ExecutionCapacityService
{
    private static readonly TimeSpan WorkerCheckTimeout = TimeSpan.FromSeconds(5);
    private readonly WelvoroConfiguration _configuration;

    public ExecutionCapacityService(
        WelvoroConfiguration configuration,
        BacktestService backtestService,
        OptimizationService optimizationService,
        BatchBacktestService batchBacktestService,
        BatchOptimizationService batchOptimizationService,
        WalkForwardService walkForwardService,
        RemoteJobTracker remoteJobTracker,
        RemoteWorkerClientFactory remoteWorkerClientFactory,
        ILogger<ExecutionCapacityService> logger)
    {
        _configuration = configuration;
        _backtestService = backtestService;
        _optimizationService = optimizationService;
        _batchBacktestService = batchBacktestService;
        _batchOptimizationService = batchOptimizationService;
        _walkForwardService = walkForwardService;
        _remoteJobTracker = remoteJobTracker;
        _remoteWorkerClientFactory = remoteWorkerClientFactory;
        // The Shared instance is one governor for the whole process, not one per service.
        _optimizationCpuCapacityGovernor = OptimizationCpuCapacityGovernor.Shared;
        _logger = logger;
    }

    /// <summary>Polls every configured worker at once; with includeListener, this API comes first.</summary>
    public async Task<ExecutionCapacityResponse> GetCapacityAsync(bool includeListener, CancellationToken cancellationToken)
    {
        // One snapshot is used for all the counts below, so they agree with each other even while
        // jobs change phase.
        var jobs = GetJobPhaseSnapshots();
        var workers = new List<ExecutionCapacityWorker>();
        if (includeListener)
        {
            // Cores is this machine's processor count. ActiveJobs counts running jobs whose Local
            // flag is false.
            workers.Add(new ExecutionCapacityWorker
            {
                Name = LocalExecutionWorkerRouter.LocalFrameworkName,
                Enabled = true,
                Status = "online",
                Online = true,
                Cores = Environment.ProcessorCount,
                ActiveJobs = jobs.Count(job => job.Phase == JobPhase.Running && !job.Local)
            });
        }

        // Task.WhenAll polls the workers concurrently and returns results in configuration order
        // after the listener entry. A null worker list adds nothing.
        workers.AddRange(await Task.WhenAll((_configuration.RemoteWorkers ?? []).Select(worker => PollWorkerAsync(worker, cancellationToken))).ConfigureAwait(false));
        // The timestamp comes from DateTime.UtcNow, and only workload kinds with at least one job
        // appear in Workloads.
        return new ExecutionCapacityResponse
        {
            GeneratedAtUtc = DateTime.UtcNow,
            Workers = workers,
            QueuedJobs = jobs.Count(job => job.Phase == JobPhase.Queued),
            RunningJobs = jobs.Count(job => job.Phase == JobPhase.Running),
            Workloads = jobs.GroupBy(job => job.WorkloadKind).ToDictionary(
                group => group.Key,
                group => new ExecutionCapacityWorkload(
                    group.Count(job => job.Phase == JobPhase.Queued),
                    group.Count(job => job.Phase == JobPhase.Running),
                    group.Count(job => job.Phase == JobPhase.Running && job.Local)))
        };
    }
}
