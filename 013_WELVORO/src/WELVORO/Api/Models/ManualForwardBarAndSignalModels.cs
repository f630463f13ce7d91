/*
 * Plain data records for one forward-run price bar, the status of a run and one emitted signal,
 * with no logic of their own. Non-nullable strings start as empty text, so a reader gets "" rather
 * than null unless the property is declared nullable.
 */
namespace WELVORO.Api.Models;

public sealed record ManualForwardBarDto
{
    public string RunId { get; init; } = string.Empty;
    public string IngestionId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string Timeframe { get; init; } = string.Empty;
    public DateTime TimestampUtc { get; init; }
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public long Volume { get; init; }
    public long Sequence { get; init; }
}

public sealed record ManualForwardStrategyStatus
{
    public string RunId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string TradingMode { get; init; } = string.Empty;
    public string SafetyState { get; init; } = string.Empty;
    public string? OperatorId { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, and a copy made with a with-expression
    /// shares the same list instance.
    /// </summary>
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public int ProcessedBarCount { get; init; }
    public int DroppedBarCount { get; init; }
    public DateTime? LastBarTimestamp { get; init; }
    public int OpenTradeCount { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? StoppedAtUtc { get; init; }
    public string? LastError { get; init; }
}

public sealed record ManualForwardSignalDto
{
    /// <summary>
    /// Starts as "screener" unless the initializer sets another kind.
    /// </summary>
    public string SourceKind { get; init; } = "screener";
    public string? SourceId { get; init; }
    public string StrategyId { get; init; } = string.Empty;
    public string ScreenerId { get; init; } = string.Empty;
    public string RowId { get; init; } = string.Empty;
    public string? RuleId { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    /// <summary>
    /// Holds the enum member's name as text, so the default is "None" rather than a number.
    /// </summary>
    public string Direction { get; init; } = ManualForwardDirection.None.ToString();
    public string Timeframe { get; init; } = string.Empty;
    public DateTime TimestampUtc { get; init; }
    /// <summary>
    /// Being internal, it cannot be read or set from outside this assembly. Like the list above, it
    /// is compared by reference and shared by with-expression copies.
    /// </summary>
    internal Dictionary<string, string> Metadata { get; init; } = [];

    public long? SignalSequence { get; init; }
    public DateTime? EmittedAtUtc { get; init; }
    public string Source { get; init; } = string.Empty;

    public decimal? SignalLevel { get; init; }

    public decimal? SuggestedStop { get; init; }

    /// <summary>
    /// Holds the enum member's name as text, so it defaults to "Na".
    /// </summary>
    public string Confirmation { get; init; } = ManualForwardConfirmation.Na.ToString();
    public string Context { get; init; } = string.Empty;
    public string? MarkerAbbreviation { get; init; }
    public string? MarkerLabel { get; init; }
    public string? MarkerDescription { get; init; }
    /// <summary>
    /// Unlike every other property in this record, this one uses set, so the style can still be
    /// changed after the record is built.
    /// </summary>
    public ManualForwardMarkerStyleDto? MarkerStyle { get; set; }
}
