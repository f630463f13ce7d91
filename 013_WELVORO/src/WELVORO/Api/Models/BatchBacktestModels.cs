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
