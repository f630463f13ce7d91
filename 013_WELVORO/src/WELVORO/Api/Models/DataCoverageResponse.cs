/*
 * Holds a data coverage report: a response header with one entry per symbol. The response is
 * init-only, while the per-symbol entry has setters, so it can be filled field by field after
 * creation.
 */
namespace WELVORO.Api.Models;

/// <summary>The local data coverage of a feed's symbols at one resolution.</summary>
public sealed class DataCoverageResponse
{
    public string Feed { get; init; } = string.Empty;
    public string? Account { get; init; }
    public string Resolution { get; init; } = string.Empty;
    public DateTime GeneratedUtc { get; init; }
    public List<DataCoverageSymbol> Symbols { get; init; } = [];
}

/// <summary>One symbol's local file and the trading days it lacks.</summary>
public sealed class DataCoverageSymbol
{
    public string Symbol { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public string? LocalPath { get; set; }
    public long FileBytes { get; set; }
    public string? RecordType { get; set; }
    public long? Records { get; set; }
    public DateTime? FirstBarUtc { get; set; }
    public DateTime? LastBarUtc { get; set; }
    /// <summary>
    /// MissingTradingDays is a separate field from the list of dates and is not derived from it in
    /// this type.
    /// </summary>
    public int MissingTradingDays { get; set; }
    public string? TradingCalendar { get; set; }
    public List<DateOnly> MissingTradingDayDates { get; set; } = [];
    /// <summary>
    /// The list has its own truncation flag, kept next to it.
    /// </summary>
    public bool MissingTradingDayDatesTruncated { get; set; }
    public string? CoverageStatus { get; set; }
    public string? CoverageExplanation { get; set; }
    public string? Error { get; set; }
    public string? RepairStatus { get; set; }
    public int? RepairAttempts { get; set; }
    public string? RepairExplanation { get; set; }
    /// <summary>
    /// The repair fields are all nullable and are not tied to CoverageStatus here.
    /// </summary>
    public DateTime? NextRepairUtc { get; set; }
}
