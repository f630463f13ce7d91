/*
 * Holds the service's job table, its wiring and its shutdown. The constructor falls back to the
 * shared CPU governor and creates the lease folder. Only the first disposal marks the service
 * disposed, requests cancellation of every held job and starts draining the queued runs. Every
 * disposal returns that drain task.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The portfolio optimization service's constructor, job table and shutdown: jobs are held by id,
/// leases go to the result store's lease folder, and disposal cancels the jobs and drains the
/// background work before returning.
/// </summary>
public sealed partial class PortfolioOptimizationService
{
    /// <summary>
    /// Job ids match ordinally, so they are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, PortfolioOptimizationJob> _jobs = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _backgroundSignal = new(0);
    /// <summary>
    /// An int so Interlocked.Exchange and Volatile.Read can set and test it.
    /// </summary>
    private int _disposed;
    private Task? _shutdown;

    public PortfolioOptimizationService(
        PortfolioOptimizationResultSerializer resultSerializer,
        OptimizationResultSerializer optimizationResultSerializer,
        IPortfolioOptimizationNativeWorkloadProtection nativeProtection,
        ILogger<PortfolioOptimizationService> logger,
        ILoggerFactory loggerFactory,
        WebSocketHandler? wsHandler = null,
        OptimizationCpuCapacityGovernor? cpuGovernor = null)
    {
        _resultSerializer = resultSerializer;
        _optimizationResultSerializer = optimizationResultSerializer;
        _nativeProtection = nativeProtection;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _wsHandler = wsHandler;
        _cpuGovernor = cpuGovernor ?? OptimizationCpuCapacityGovernor.Shared;
        _executionLeaseDirectory = resultSerializer.ExecutionLeaseFolder;
        Directory.CreateDirectory(_executionLeaseDirectory);
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call cancels jobs and starts the drain; later calls return the same
        // shutdown task.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            foreach (var job in _jobs.Values)
                job.TryRequestCancellation();
            _backgroundSignal.Release();
            _shutdown = DrainBackgroundWorkAsync();
        }
        return new ValueTask(_shutdown!);
    }

    /// <summary>
    /// Blocks the caller until every queued run has finished.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
