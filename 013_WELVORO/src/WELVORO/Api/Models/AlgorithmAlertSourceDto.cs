/*
 * Immutable record carrying one algorithm alert's data. Its properties are set only in an object
 * initializer and compared by value, and optional fields stay null when not supplied.
 */
using System.Collections.Generic;
namespace WELVORO.Api.Models;
public sealed record AlgorithmAlertSourceDto
{
    public string? Id { get; init; }
    public string? Symbol { get; init; }
    public string? Timeframe { get; init; }
    public string? Theme { get; init; }
    public string? SignalChangedLabel { get; init; }
    public string? Note { get; init; }
    public string? Title { get; init; }
    public string? Message { get; init; }
    public long AlertTimestamp { get; init; }
    /// <summary>
    /// Nullable, so there are three states: true, false, or null when no signal was given.
    /// </summary>
    public bool? Signal { get; init; }
    public string? Trend { get; init; }
    public DateTime ReceivedAt { get; init; }
    public string? Count { get; init; }
    public bool ShowTimestamp { get; init; }
    public decimal? SourceOpacity { get; init; }
    public string? SourceId { get; init; }
    /// <summary>
    /// These non-nullable ints default to 0 when unset, so 0 cannot be told apart from a missing
    /// value.
    /// </summary>
    public int SlowSMA { get; init; }
    public int PeriodIndex { get; init; }
    public int MaType { get; init; }
    public SentAlertDto? SentAlert { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two records holding separate lists
    /// with equal contents are not equal.
    /// </summary>
    public List<AlgorithmIndicatorInfo>? Indicators { get; init; }
    public List<DateTime>? HistoricalTimestamps { get; init; }
    public List<string>? SourcePaths { get; init; }
}
