using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// A saved prescreen: the streams it scans, the filters a symbol must pass on its recent bars, where
/// the passing rows go and when it runs by itself.
/// </summary>
public sealed record ScreenerPrescreenDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public List<ScreenerPrescreenSource> Sources { get; init; } = [];
    public List<ScreenerPrescreenFilter> Filters { get; init; } = [];
    public int LookbackBars { get; init; } = 200;
    public ScreenerPrescreenTarget Target { get; init; } = new();
    public ScreenerPrescreenSchedule? Schedule { get; init; }
    public ScreenerPrescreenStatus Status { get; init; }
    public string? LastError { get; init; }
    public ScreenerPrescreenRunSummary? LastRun { get; init; }
    public DateTime? CreatedAtUtc { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
}

/// <summary>An Inline source names one market and symbol; a Group source an instrument group.</summary>
public sealed record ScreenerPrescreenSource
{
    public string Kind { get; init; } = ScreenerPrescreenSourceKinds.Inline;
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string GroupId { get; init; } = string.Empty;
}

/// <summary>Metric compared with a value, or with a second metric (required for crossings).</summary>
public sealed record ScreenerPrescreenFilter
{
    public required ScreenerPrescreenMetric Metric { get; init; }
    public ScreenerComparator Comparator { get; init; }
    public ScreenerPrescreenMetric? CompareTo { get; init; }
    public decimal? Value { get; init; }
}

/// <summary>
/// Price is the last close; Ratio the last close over the close Period bars earlier; Fundamental
/// the market capitalisation (last close times shares outstanding); Column the value of a
/// screener column computed on the symbol's bars.
/// </summary>
public sealed record ScreenerPrescreenMetric
{
    public string Kind { get; init; } = ScreenerPrescreenMetricKinds.Price;
    public ScreenerColumnSpec? Column { get; init; }
    public int? Period { get; init; }
    public string? Timeframe { get; init; }
}

/// <summary>How many passing rows to keep, the filter that orders them and the configuration they open in.</summary>
public sealed record ScreenerPrescreenTarget
{
    public int MaxRows { get; init; } = 50;
    public string? ConfigName { get; init; }
    public string? SortByFilterId { get; init; }
}

/// <summary>Interval runs every IntervalMinutes; AfterPostClose at TimeOfDay on the listed days (0 = Sunday).</summary>
public sealed record ScreenerPrescreenSchedule
{
    public string Kind { get; init; } = ScreenerPrescreenScheduleKinds.Interval;
    public bool Enabled { get; init; }
    public int IntervalMinutes { get; init; } = 60;
    public string? TimeOfDay { get; init; }
    public List<int> Days { get; init; } = [];
    public string TimeZone { get; init; } = "UTC";
}

public static class ScreenerPrescreenSourceKinds
{
    public const string Inline = "inline";
    public const string Group = "group";
}

public static class ScreenerPrescreenMetricKinds
{
    public const string Price = "price";
    public const string Column = "column";
    public const string Ratio = "ratio";
    public const string Fundamental = "fundamental";
}

public static class ScreenerPrescreenScheduleKinds
{
    public const string Interval = "interval";
    public const string AfterPostClose = "afterPostClose";
}

public enum ScreenerPrescreenStatus
{
    Idle,
    Running,
    Completed,
    Failed,
    Cancelled
}

public sealed record ScreenerPrescreenListResponse
{
    public List<ScreenerPrescreenDefinition> Definitions { get; init; } = [];
}

/// <summary>What prescreens can use here: the universe cap and whether fundamentals are available.</summary>
public sealed record ScreenerPrescreenCapabilities
{
    public int MaximumUniverse { get; init; }
    public bool FundamentalsAvailable { get; init; }
    public string? FundamentalsUnavailableReason { get; init; }
}
