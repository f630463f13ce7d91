/*
 * Holds the data shapes of batch optimization: a batch request, changes to its runtime settings,
 * worker-slot commands and statuses, its saved snapshot and its history. All are records or enums
 * with initializers and no logic. Status and slot-state fields are strings seeded with nameof, so
 * they carry enum member names, not numbers. Several defaults are repeated across types, so
 * MaxConcurrentOptimizations 1 and IncludeLocalWorker true must be kept in step when they change.
 */
namespace WELVORO.Api.Models;

// The batch-optimization models that BatchOptimizationService, its endpoints and the REST
// catalogue read and write.

/// <summary>A batch of optimizations and how it spreads them over worker slots.</summary>
public sealed record BatchOptimizationRequest
{
    public List<OptimizationRequest> Optimizations { get; init; } = new();
    /// <summary>
    /// Defaults to 1, and IncludeLocalWorker defaults to true, so a request that omits them keeps
    /// these values.
    /// </summary>
    public int MaxConcurrentOptimizations { get; init; } = 1;
    public bool DistributeAcrossWorkers { get; init; }
    public List<string> WorkerPool { get; init; } = new();
    public bool IncludeLocalWorker { get; init; } = true;
    public bool SyncRemoteDataBeforeStart { get; init; }
    public string? BatchName { get; init; }
}

/// <summary>
/// The members are numbered in order, from 0 (Queued) to 7 (Succeeded); reordering them changes any
/// numeric value already stored.
/// </summary>
public enum BatchOptimizationStatus
{
    Queued,
    Running,
    Completed,
    PartiallyCompleted,
    PartiallyFailed,
    Failed,
    Cancelled,
    Succeeded
}

/// <summary>A change to a running batch's settings; null leaves a value as it is.</summary>
public sealed record BatchOptimizationRuntimeUpdateRequest
{
    /// <summary>
    /// All of these are nullable, so each value can be left out independently.
    /// </summary>
    public int? MaxConcurrentOptimizations { get; init; }
    public bool? DistributeAcrossWorkers { get; init; }
    public bool? IncludeLocalWorker { get; init; }
    public List<string>? WorkerPool { get; init; }
    public bool? SyncRemoteDataBeforeStart { get; init; }
}

public sealed record BatchOptimizationRuntimeSettingsResponse
{
    public string BatchId { get; init; } = string.Empty;
    public int MaxConcurrentOptimizations { get; init; } = 1;
    public bool DistributeAcrossWorkers { get; init; }
    public List<string> WorkerPool { get; init; } = new();
    public bool IncludeLocalWorker { get; init; } = true;
    public bool SyncRemoteDataBeforeStart { get; init; }
    /// <summary>
    /// EffectiveWorkerSlots is reported next to the requested settings and is not derived from them
    /// in this type.
    /// </summary>
    public int EffectiveWorkerSlots { get; init; }
    public bool Applied { get; init; }
}

public sealed record BatchWorkerSlotAddRequest
{
    public string? WorkerName { get; init; }
}

public enum BatchWorkerSlotRemoveMode
{
    Remove,
    Drain
}

public sealed record BatchWorkerSlotRemoveRequest
{
    /// <summary>
    /// An omitted Mode defaults to Remove, the enum's zero value, not to Drain.
    /// </summary>
    public BatchWorkerSlotRemoveMode Mode { get; init; }
    public string? Reason { get; init; }
}

public sealed record BatchWorkerSlotQuarantineRequest
{
    public string? Reason { get; init; }
}

public enum BatchWorkerSlotState
{
    Idle,
    Running,
    Draining,
    Quarantined,
    Faulted
}

public sealed record BatchOptimizationWorkerSlotStatus
{
    public string SlotId { get; init; } = string.Empty;
    /// <summary>
    /// SlotId and BaseSlotId are separate identifiers, so several slots may share one base.
    /// </summary>
    public string BaseSlotId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? RunOn { get; init; }
    /// <summary>
    /// Defaults to the text "Idle" through nameof; renaming the enum member changes that text.
    /// </summary>
    public string State { get; init; } = nameof(BatchWorkerSlotState.Idle);
    public string? CurrentOptimizationId { get; init; }
    public string? Reason { get; init; }
}

public sealed record BatchWorkerSlotOperationResponse
{
    public string BatchId { get; init; } = string.Empty;
    public string SlotId { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public bool Applied { get; init; }
    public string? Message { get; init; }
    public BatchOptimizationRuntimeSettingsResponse? RuntimeSettings { get; init; }
    public List<BatchOptimizationWorkerSlotStatus> Slots { get; init; } = new();
}

public sealed record BatchOptimizationEventDto
{
    public DateTime Timestamp { get; init; }
    public string Severity { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? Worker { get; init; }
    public string? OptimizationId { get; init; }
    /// <summary>
    /// Details may be null; a present map holds only string values.
    /// </summary>
    public Dictionary<string, string>? Details { get; init; }
}

public sealed record BatchOptimizationLeaderboardEntry
{
    public int Rank { get; init; }
    public string OptimizationId { get; init; } = string.Empty;
    public string Algorithm { get; init; } = string.Empty;
    public string? Symbol { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? Worker { get; init; }
    public string? BacktestId { get; init; }
    public string? TargetMetric { get; init; }
    /// <summary>
    /// The leaderboard holds metrics as doubles, not the decimals used in backtest results.
    /// </summary>
    public double? TargetMetricValue { get; init; }
    public double? TotalReturnPct { get; init; }
    public double? MaxDrawdownPct { get; init; }
    public int? TotalTrades { get; init; }
}

/// <summary>One plan of a batch as it is saved: its request, where it runs and its retries.</summary>
public sealed record BatchOptimizationPlanState
{
    public int Index { get; init; }
    public string PlanId { get; init; } = string.Empty;
    /// <summary>
    /// A new plan holds an empty OptimizationRequest rather than null.
    /// </summary>
    public OptimizationRequest Request { get; init; } = new();
    public string? EffectiveRunOn { get; init; }
    public string? CurrentOptimizationId { get; init; }
    public string? WorkerSlotId { get; init; }
    public int InfrastructureRetryCount { get; init; }
    public bool InfrastructureRetryExhausted { get; init; }
    /// <summary>
    /// Lists the optimization IDs this plan had before being rerun, and starts out empty.
    /// </summary>
    public List<string> SupersededOptimizationIds { get; init; } = new();
    public int RequeueCount { get; init; }
    public string? ExhaustionReason { get; init; }
}

public sealed record BatchOptimizationFailureCounters
{
    public int StrategyFailed { get; init; }
    public int InfrastructureFailed { get; init; }
    public int Interrupted { get; init; }
    public int Requeued { get; init; }
    public int Exhausted { get; init; }
    public int UnknownFailed { get; init; }
}

/// <summary>
/// Unknown is the zero value, so an unset failure kind reads as Unknown.
/// </summary>
public enum BatchOptimizationFailureKind
{
    Unknown,
    Cancelled,
    StrategyCriteria,
    OptimizationNoRows,
    RemoteConnectionReset,
    RemoteTimeout,
    NativeUnsupported,
    NativeCrash,
    DataMissing,
    DataMismatch,
    ApiExited
}

/// <summary>A batch's saved snapshot (status.json) and its status answer.</summary>
public sealed record BatchOptimizationStatusResponse
{
    /// <summary>
    /// New snapshots carry version 2, while history entries and pages start at 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public string BatchId { get; init; } = string.Empty;
    /// <summary>
    /// Starts as the text "Queued" through nameof, matching the enum member's name.
    /// </summary>
    public string Status { get; init; } = nameof(BatchOptimizationStatus.Queued);
    public string? BatchName { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int TotalOptimizations { get; init; }
    public int CompletedOptimizations { get; init; }
    public int SuccessfulOptimizations { get; init; }
    public int FailedOptimizations { get; init; }
    public double ProgressPercent { get; init; }
    public string? Error { get; init; }
    public int MaxConcurrentOptimizations { get; init; } = 1;
    public bool DistributeAcrossWorkers { get; init; }
    public List<string> WorkerPool { get; init; } = new();
    public bool IncludeLocalWorker { get; init; } = true;
    public bool SyncRemoteDataBeforeStart { get; init; }
    public int EffectiveWorkerSlots { get; init; }
    public List<BatchOptimizationPlanState> Plans { get; init; } = new();
    public List<OptimizationStatusResponse> Optimizations { get; init; } = new();
    /// <summary>
    /// These three maps and WorkerSlots start out empty, never null.
    /// </summary>
    public Dictionary<string, string> FaultedWorkerBaseSlots { get; init; } = new();
    public Dictionary<string, string> DrainingWorkerSlots { get; init; } = new();
    public Dictionary<string, string> QuarantinedWorkerSlots { get; init; } = new();
    public List<BatchOptimizationWorkerSlotStatus> WorkerSlots { get; init; } = new();
    public BatchOptimizationFailureCounters FailureCounters { get; init; } = new();
    public List<BatchOptimizationLeaderboardEntry> Leaderboard { get; init; } = new();
    public List<BatchOptimizationEventDto> RecentEvents { get; init; } = new();
}

public sealed record BatchOptimizationStartResponse
{
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}

/// <summary>A batch's line in the history (history.json beside its snapshot).</summary>
public sealed record BatchOptimizationHistoryEntry
{
    public int SchemaVersion { get; init; } = 1;
    public string BatchId { get; init; } = string.Empty;
    public string? BatchName { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int TotalOptimizations { get; init; }
    public int CompletedOptimizations { get; init; }
    public int SuccessfulOptimizations { get; init; }
    public int FailedOptimizations { get; init; }
    public double ProgressPercent { get; init; }
    public string? Error { get; init; }
}

public sealed record BatchOptimizationHistoryPageResponse
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Cursor and NextCursor are opaque strings; this type does not define their format.
    /// </summary>
    public string? Cursor { get; init; }
    public string? NextCursor { get; init; }
    public int PageSize { get; init; }
    public int TotalBatches { get; init; }
    public List<BatchOptimizationHistoryEntry> Items { get; init; } = new();
}
