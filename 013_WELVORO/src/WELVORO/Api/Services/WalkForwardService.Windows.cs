using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WalkForwardService
{
    /// <summary>A copy of a window that shares no mutable state with it (its parameters are copied too).</summary>
    internal static WalkForwardWindow CloneWindow(WalkForwardWindow window) => new()
    {
        WindowNumber = window.WindowNumber,
        InSampleStart = window.InSampleStart,
        InSampleEnd = window.InSampleEnd,
        PurgeGapStart = window.PurgeGapStart,
        PurgeGapEnd = window.PurgeGapEnd,
        OutOfSampleStart = window.OutOfSampleStart,
        OutOfSampleEnd = window.OutOfSampleEnd,
        Status = window.Status,
        Error = window.Error,
        InSampleMetric = window.InSampleMetric,
        OutOfSampleMetric = window.OutOfSampleMetric,
        BacktestDegradationPct = window.BacktestDegradationPct,
        OptimizedParameters = window.OptimizedParameters is null ? null : new Dictionary<string, object>(window.OptimizedParameters, StringComparer.OrdinalIgnoreCase),
        OptimizationId = window.OptimizationId,
        InSampleBacktestId = window.InSampleBacktestId,
        ValidationBacktestId = window.ValidationBacktestId,
        InSampleSummary = window.InSampleSummary,
        ValidationSummary = window.ValidationSummary,
    };
}
