namespace WELVORO.Api.Models;

public enum BatchBacktestStatus
{
    Queued,
    Running,
    Completed,
    PartiallyCompleted,
    Failed,
    Stopped
}

/// <summary>A batch of backtests as stored in its batch.json: the batch's state and one entry per backtest.</summary>
public sealed record BatchBacktestManifest
{
    public int SchemaVersion { get; init; } = 1;
    public string BatchId { get; init; } = string.Empty;
    public string? BatchName { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int MaxConcurrentBacktests { get; init; } = 1;
    public string? Error { get; init; }
    public List<BatchBacktestManifestItem> Items { get; init; } = [];
}

/// <summary>One backtest of a stored batch; its Index is its ItemIndex.</summary>
public sealed record BatchBacktestManifestItem
{
    public string BatchItemId { get; init; } = string.Empty;
    public int ItemIndex { get; init; }
    public int Index => ItemIndex;
    public string LocalBacktestId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public long ProcessedBars { get; init; }
    public long TotalBars { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int? TotalTrades { get; init; }
    public string? Error { get; init; }
}

/// <summary>The summary of a stored batch in its history.json.</summary>
public sealed record BatchBacktestHistoryEntry
{
    public string BatchId { get; init; } = string.Empty;
    public string? BatchName { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int TotalBacktests { get; init; }
    public int CompletedBacktests { get; init; }
    public int SuccessfulBacktests { get; init; }
    public int FailedBacktests { get; init; }
    public string? Error { get; init; }
}

/// <summary>A batch of backtests, run side by side up to MaxConcurrentBacktests at a time.</summary>
public sealed record BatchBacktestRequest
{
    public string? BatchName { get; init; }
    public List<BacktestRequest> Backtests { get; init; } = [];
    public int MaxConcurrentBacktests { get; init; } = 1;
}

/// <summary>A batch's state and its items, as the batch backtest service answers it.</summary>
public sealed record BatchBacktestStatusResponse
{
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? BatchName { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int TotalBacktests { get; init; }
    public int CompletedBacktests { get; init; }
    public int SuccessfulBacktests { get; init; }
    public int FailedBacktests { get; init; }
    public double ProgressPercent { get; init; }
    public string? Error { get; init; }
    public List<BatchBacktestItemStatus> Items { get; init; } = [];
}

/// <summary>
/// One backtest of a batch: the service fills its run state; the Research Lab's batch analysis
/// also reads its symbol, algorithm and statistics, which a client sends back with the entries.
/// </summary>
public sealed record BatchBacktestItemStatus
{
    public string BatchItemId { get; init; } = string.Empty;
    public int ItemIndex { get; init; }
    public string LocalBacktestId { get; init; } = string.Empty;
    public BacktestJobStatus Status { get; init; }
    public long ProcessedBars { get; init; }
    public long TotalBars { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int? TotalTrades { get; init; }
    public string? Error { get; init; }
    public string? Symbol { get; init; }
    public string? Algorithm { get; init; }

    /// <summary>The statistics a client sent; without them, the item's own trade count.</summary>
    public BatchBacktestItemStats? Stats
    {
        get => stats ?? (TotalTrades is int trades ? new BatchBacktestItemStats { TradesCount = trades } : null);
        init => stats = value;
    }

    private readonly BatchBacktestItemStats? stats;
}

/// <summary>The figures of a batch item that the batch analysis sorts by.</summary>
public sealed record BatchBacktestItemStats
{
    public decimal? SharpeRatio { get; init; }
    public decimal? ReturnPct { get; init; }
    public decimal? MaxDrawdownPct { get; init; }
    public decimal? TradesCount { get; init; }
}
