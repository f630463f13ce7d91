/*
 * Records that carry a walk-forward batch from request to report. A batch is started either from
 * explicit items (WalkForwardBatchRequest) or from stored optimizations
 * (WalkForwardBatchFromOptimizationRequest). WalkForwardBatchStartResponse returns its id, and
 * WalkForwardBatchRuntimeUpdateRequest changes its concurrency while it exists.
 * WalkForwardBatchStatusResponse holds the full stored state. The summary and catalog records
 * repeat parts of that state: the summary reuses WalkForwardBatchItemStatus, and each catalog
 * entry copies a batch's headline fields.
 */
namespace WELVORO.Api.Models;

// The walk-forward batch models that WalkForwardBatchService, its endpoints and the MCP facade
// read and write.

/// <summary>A batch of walk-forward runs and how many of them run at once.</summary>
public sealed record WalkForwardBatchRequest
{
    public string? BatchName { get; init; }
    /// <summary>
    /// Both limits are nullable here, while the from-optimization request gives them plain defaults
    /// of 1.
    /// </summary>
    public int? MaxActiveParentJobs { get; init; }
    public int? MaxAttempts { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a body with no items yields an empty batch rather than a null
    /// list.
    /// </summary>
    public List<WalkForwardBatchItemRequest> Items { get; init; } = new();
}

/// <summary>One walk-forward of a batch, and where it asks to run.</summary>
public sealed record WalkForwardBatchItemRequest
{
    /// <summary>
    /// Defaults to a new WalkForwardRequest, which carries an empty Algorithm, 5 windows and an
    /// in-sample ratio of 0.7 unless the body sets them.
    /// </summary>
    public WalkForwardRequest Request { get; init; } = new();
    public bool? DistributeAcrossWorkers { get; init; }
    /// <summary>
    /// Nullable like DistributeAcrossWorkers, so an item can leave worker placement unstated.
    /// </summary>
    public List<string>? WorkerPool { get; init; }
    public string? ComputeMode { get; init; }
}

/// <summary>
/// A batch built from the stored optimizations of each source: the best parameters become ranges
/// RangeWidthPct wide, searched by the genetic optimizer on every in-sample window.
/// </summary>
public sealed record WalkForwardBatchFromOptimizationRequest
{
    public string? BatchName { get; init; }
    public List<WalkForwardBatchSource> Sources { get; init; } = new();
    /// <summary>
    /// A percentage, not a fraction: the default 20 means 20, not 0.2.
    /// </summary>
    public decimal RangeWidthPct { get; init; } = 20m;
    public int PopulationSize { get; init; } = 20;
    public int Generations { get; init; } = 10;
    /// <summary>
    /// These window fields are nullable, while WalkForwardRequest makes NumberOfWindows and
    /// InSampleRatio plain values defaulting to 5 and 0.7.
    /// </summary>
    public int? NumberOfWindows { get; init; }
    public int? WindowSizeDays { get; init; }
    public int? StepSizeDays { get; init; }
    public double? InSampleRatio { get; init; }
    public int PurgeGapDays { get; init; }
    /// <summary>
    /// Defaults to 1 completed backtest.
    /// </summary>
    public int MinimumCompletedBacktests { get; init; } = 1;
    public int MaxActiveParentJobs { get; init; } = 1;
    public int MaxAttempts { get; init; } = 1;
    /// <summary>
    /// Defaults to the genetic optimizer, unlike WalkForwardRequest, whose default is brute force.
    /// </summary>
    public OptimizationStrategy OptimizationStrategy { get; init; } = OptimizationStrategy.GeneticAlgorithm;
    public OptimizationTarget TargetMetric { get; init; } = OptimizationTarget.SharpeRatio;
}

/// <summary>A stored optimization's data source and symbol, as the optimization history lists them.</summary>
public sealed record WalkForwardBatchSource
{
    public string Platform { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
}

/// <summary>
/// Carries only MaxActiveParentJobs; null means the request sets no new limit.
/// </summary>
public sealed record WalkForwardBatchRuntimeUpdateRequest
{
    public int? MaxActiveParentJobs { get; init; }
}

public sealed record WalkForwardBatchStartResponse
{
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// The number of items the batch was started with.
    /// </summary>
    public int TotalItems { get; init; }
}

/// <summary>A batch's stored state: its items, counts and newest events.</summary>
public sealed record WalkForwardBatchStatusResponse
{
    public int SchemaVersion { get; init; }
    /// <summary>
    /// A long counter kept apart from SchemaVersion, which describes the record's layout rather
    /// than its changes.
    /// </summary>
    public long Revision { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? Error { get; init; }
    public string? BatchName { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int MaxActiveParentJobs { get; init; }
    public int MaxAttempts { get; init; }
    /// <summary>
    /// Separate counters per item state; ProgressPercent is a double, not derived here from these
    /// counts.
    /// </summary>
    public int PendingItems { get; init; }
    public int RunningItems { get; init; }
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public int CancelledItems { get; init; }
    public int TotalItems { get; init; }
    public double ProgressPercent { get; init; }
    public List<WalkForwardBatchItemStatus> Items { get; init; } = new();
    public List<WalkForwardBatchEvent> Events { get; init; } = new();
}

public sealed record WalkForwardBatchItemStatus
{
    public string ItemId { get; init; } = string.Empty;
    public WalkForwardRequest Request { get; init; } = new();
    public string Algorithm { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? WalkForwardId { get; init; }
    /// <summary>
    /// Attempt is the current try, and AuthorizedAttempts is the number of tries the item may make.
    /// </summary>
    public int Attempt { get; init; }
    public int AuthorizedAttempts { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public double ProgressPercent { get; init; }
    public int CurrentWindow { get; init; }
    public int TotalWindows { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Walk-forward ids of the item's earlier attempts; WalkForwardId holds the current one.
    /// </summary>
    public List<string> PreviousWalkForwardIds { get; init; } = new();
}

public sealed record WalkForwardBatchEvent
{
    public DateTime Timestamp { get; init; }
    public string Level { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? ItemId { get; init; }
}

/// <summary>A terminal batch's summary, written beside its status as JSON and Markdown.</summary>
public sealed record WalkForwardBatchSummaryResponse
{
    public int SchemaVersion { get; init; }
    public string BatchId { get; init; } = string.Empty;
    /// <summary>
    /// BatchRevision is the same long kind of value as the status record's Revision.
    /// </summary>
    public long BatchRevision { get; init; }
    public DateTime GeneratedAt { get; init; }
    public string JsonPath { get; init; } = string.Empty;
    public string MarkdownPath { get; init; } = string.Empty;
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public List<WalkForwardBatchItemStatus> Items { get; init; } = new();
}

/// <summary>One page of the stored batches, newest first.</summary>
public sealed record WalkForwardBatchCatalogPageResponse
{
    public int SchemaVersion { get; init; }
    /// <summary>
    /// Cursor is the position this page starts from, and NextCursor is the one to send for the page
    /// after it.
    /// </summary>
    public string? Cursor { get; init; }
    public string? NextCursor { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// TotalBatches counts stored batches, not the entries on this page, which PageSize bounds.
    /// </summary>
    public int TotalBatches { get; init; }
    public List<WalkForwardBatchCatalogEntry> Items { get; init; } = new();
}

/// <summary>
/// A catalog row: the batch's identity, status, times and three of its item counts, without items
/// or events.
/// </summary>
public sealed record WalkForwardBatchCatalogEntry
{
    public string BatchId { get; init; } = string.Empty;
    public string? BatchName { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int TotalItems { get; init; }
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
}
