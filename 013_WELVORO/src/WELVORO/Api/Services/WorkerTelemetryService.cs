/*
 * Computes a process CPU percentage for worker heartbeats from cumulative CPU-seconds samples. The
 * previous sample's time, CPU seconds and percent live in fields guarded by _cpuGate, so
 * concurrent callers share one baseline and each call measures from the one before it.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Builds one immutable telemetry snapshot for a worker heartbeat and keeps the
/// per-process CPU sample for the next heartbeat.
/// </summary>
public sealed partial class WorkerTelemetryService
{
    private readonly WelvoroConfiguration _config;
    private readonly BacktestService _backtests;
    private readonly OptimizationService _optimizations;
    private readonly BatchOptimizationService _batches;
    private readonly WalkForwardService _walkForwards;
    private readonly NativeExecutionBoundaryService _nativeExecution;
    private readonly ILogger<WorkerTelemetryService> _logger;
    private WorkerCheckInRequest? _lastCheckIn;
    private DateTime? _lastCpuAtUtc;
    private double _lastCpuSeconds;
    private double? _lastPercent;

    private double? Sample(double seconds, DateTime utc)
    {
        lock (_cpuGate)
        {
            // Before any sample is stored, the baseline is _startedUtc and _startedCpuSeconds.
            var oldUtc = _lastCpuAtUtc ?? _startedUtc;
            var oldSeconds = _lastCpuAtUtc.HasValue ? _lastCpuSeconds : _startedCpuSeconds;
            var elapsed = utc - oldUtc;
            // Samples under one second apart reuse the cached percent and leave the baseline
            // untouched. The first call always computes, because no percent is cached yet.
            if (elapsed < TimeSpan.FromSeconds(1) && _lastPercent.HasValue)
                return _lastPercent;
            double? value = CpuPercent(seconds - oldSeconds, elapsed, Environment.ProcessorCount);
            _lastCpuAtUtc = utc;
            _lastCpuSeconds = seconds;
            // The baseline advances even when CpuPercent yields null. In that case the previous
            // percent is still returned.
            _lastPercent = value ?? _lastPercent;
            return _lastPercent;
        }
    }
}
