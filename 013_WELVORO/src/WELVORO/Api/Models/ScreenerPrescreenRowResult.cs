/*
 * Models a prescreen run as callers see it. A run moves through the stage strings defined here and
 * counts the symbols it has scanned against the total. It collects passing rows whose values are
 * keyed by filter id, and the filter labels are keyed the same way. Starting a run returns only
 * its run id.
 */
namespace WELVORO.Api.Models;

/// <summary>A symbol that passed every filter, with each filter's metric value keyed by filter id.</summary>
public sealed record ScreenerPrescreenRowResult
{
    public required string Market { get; init; }
    public required string Symbol { get; init; }
    /// <summary>
    /// Filter ids compare ordinally, so ids that differ only by case are separate keys; the same
    /// comparer is used for FilterLabels.
    /// </summary>
    public Dictionary<string, decimal?> Values { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>One prescreen run: its stage, progress, passing rows and warnings.</summary>
public sealed record ScreenerPrescreenRun
{
    public required string RunId { get; init; }
    public string? DefinitionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Stage { get; init; } = ScreenerPrescreenStages.Queued;
    public bool Scheduled { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public int TotalSymbols { get; init; }
    /// <summary>
    /// Progress can be read against TotalSymbols. For example, 50 scanned of 200 total means a
    /// quarter of the symbols have been checked.
    /// </summary>
    public int ScannedSymbols { get; init; }
    public Dictionary<string, string> FilterLabels { get; init; } = new(StringComparer.Ordinal);
    public List<ScreenerPrescreenRowResult> Rows { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>
/// These are the lower-case values that Stage takes. A new run starts as Queued. Code that tests
/// Stage should compare against these constants.
/// </summary>
public static class ScreenerPrescreenStages
{
    public const string Queued = "queued";
    public const string Scanning = "scanning";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}

public sealed record ScreenerPrescreenRunStarted
{
    public required string RunId { get; init; }
}
