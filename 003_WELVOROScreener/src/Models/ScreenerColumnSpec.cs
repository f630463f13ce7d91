namespace WELVORO.Screener.Models;

/// <summary>
/// Value-semantics column descriptor for a screener. The <c>Kind</c> field selects how a cell is
/// evaluated; <c>QuoteField</c> / <c>IndicatorType</c> / <c>Parameters</c> / <c>OutputKey</c> carry the
/// per-kind payload, with <c>ComputedInputs</c>, <c>PositiveThreshold</c> and <c>NegativeThreshold</c> on top.
/// </summary>
public sealed record ScreenerColumnSpec
{
    /// <summary>Unique id within the parent screener.</summary>
    public required string Id { get; init; }

    /// <summary>Cell-evaluation strategy.</summary>
    public required ScreenerColumnKind Kind { get; init; }

    /// <summary>
    /// When <see cref="Kind"/> == <see cref="ScreenerColumnKind.QuoteField"/>, names the quote field to read.
    /// </summary>
    public ScreenerQuoteField? QuoteField { get; init; }

    /// <summary>
    /// When <see cref="Kind"/> == <see cref="ScreenerColumnKind.LineIndicator"/>, the indicator type name.
    /// </summary>
    public string? IndicatorType { get; init; }

    /// <summary>
    /// When <see cref="Kind"/> == <see cref="ScreenerColumnKind.LineIndicator"/>, the indicator's static
    /// inputs (length, smoothing, etc.).
    /// </summary>
    public Dictionary<string, double> Parameters { get; init; } = new();

    /// <summary>
    /// When <see cref="Kind"/> == <see cref="ScreenerColumnKind.LineIndicator"/>, the bar-output key.
    /// </summary>
    public string? OutputKey { get; init; }

    /// <summary>
    /// Optional per-column timeframe override.
    /// </summary>
    public string? Timeframe { get; init; }

    /// <summary>
    /// Optional computed-input map. Keys are the indicator's input names.
    /// </summary>
    public Dictionary<string, double> ComputedInputs { get; init; } = new();

    /// <summary>Optional positive threshold.</summary>
    public double? PositiveThreshold { get; init; }

    /// <summary>Optional negative threshold.</summary>
    public double? NegativeThreshold { get; init; }

    /// <summary>
    /// Optional grouping label for the column header.
    /// </summary>
    public string? HeaderGroup { get; init; }

    /// <summary>Column header title.</summary>
    public required string Title { get; init; }

    /// <summary>Initial column width.</summary>
    public double Width { get; init; } = 80.0;

    /// <summary>Whether the column is visible.</summary>
    public bool Visible { get; init; } = true;

    /// <summary>Whether the column holds numeric values.</summary>
    public bool Numeric { get; init; } = true;

    /// <summary>
    /// Optional per-cell decimal precision.
    /// </summary>
    public int? Decimals { get; init; }

    /// <summary>If <c>true</c>, the column is frozen.</summary>
    public bool Frozen { get; init; }

    /// <summary>Sparkline series binding.</summary>
    public string? SparklineSeries { get; init; }

    /// <summary>
    /// Number of bars shown by the sparkline.
    /// </summary>
    public int SparklineHistoryCount { get; init; } = 64;

    /// <summary>Optional sparkline timeframe override.</summary>
    public string? SparklineTimeframe { get; init; }
}
