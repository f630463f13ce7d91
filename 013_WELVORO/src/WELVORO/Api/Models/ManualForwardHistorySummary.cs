/*
 * Holds a snapshot of one manual forward run as immutable init-only properties: its identifiers,
 * requested range and timeframes, lifecycle timestamps, progress counters, trade totals and error
 * text.
 */
namespace WELVORO.Api.Models;

public sealed record ManualForwardHistorySummary
{
    public ManualForwardHistorySummary()
    {
    }

    public Guid? SessionId { get; init; }
    public string? ConfigurationName { get; init; }
    public Guid? ConfigurationId { get; init; }
    /// <summary>
    /// default! only silences nullable warnings, so these non-nullable strings stay null until an
    /// initializer sets them.
    /// </summary>
    public string Status { get; init; } = default!;
    public string Symbol { get; init; } = default!;
    public string AccountId { get; init; } = default!;
    /// <summary>
    /// Both lists start empty rather than null, so readers can enumerate them without a null check.
    /// </summary>
    public List<string> Timeframes { get; init; } = [];
    public List<string> WindowTimeframes { get; init; } = [];
    public DateTime RequestedStartUtc { get; init; }
    public DateTime RequestedEndUtc { get; init; }
    public string Feed { get; init; } = default!;
    public string ExecutionAdapter { get; init; } = default!;
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// These two are nullable, so an unset time is null rather than the DateTime.MinValue default
    /// of the non-nullable timestamps.
    /// </summary>
    public DateTime? StartedUtc { get; init; }
    public DateTime? CompletedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
    public int ProcessedSourceBars { get; init; }
    public int TotalSourceBars { get; init; }
    public long ProcessedStepCount { get; init; }
    public int TradeCount { get; init; }
    public decimal TotalPnl { get; init; }
    public string? ErrorMessage { get; init; }
    public bool HasReport { get; init; }
}
