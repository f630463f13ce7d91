namespace WELVORO.Algorithms;

/// <summary>
/// Type of chart indicator to add to the UI. Maps to the string-based type in <see cref="ChartIndicatorDefinition"/>.
/// </summary>
public enum ChartIndicatorType
{
    /// <summary>Simple Moving Average.</summary>
    Sma,

    /// <summary>Exponential Moving Average.</summary>
    Ema,

    /// <summary>Bollinger Bands.</summary>
    BollingerBands,

    /// <summary>Relative Strength Index.</summary>
    Rsi,

    /// <summary>Moving Average Convergence Divergence.</summary>
    Macd,

    /// <summary>Pivot points.</summary>
    PivotPoints,

    /// <summary>Any indicator type registered under a custom string key.</summary>
    Custom
}

/// <summary>
/// Configuration for a chart indicator to be displayed in the UI.
/// </summary>
/// <remarks>
/// <para>Use the typed property <see cref="Type"/> for type-safe indicator configuration.
/// Use <see cref="GetResolvedType"/> to get the string representation sent to the UI.</para>
/// <para>For truly custom indicators not covered by the built-in types, set
/// <see cref="Type"/> to <see cref="ChartIndicatorType.Custom"/> and provide
/// <see cref="CustomType"/> with any parameter keys in <see cref="Parameters"/>.</para>
/// </remarks>
public sealed record ChartIndicatorDefinition
{
    /// <summary>
    /// Stable indicator id.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Built-in indicator type. Use <see cref="ChartIndicatorType.Custom"/> with
    /// <see cref="CustomType"/> for indicators not covered by the enum values.
    /// </summary>
    public required ChartIndicatorType Type { get; init; }

    /// <summary>
    /// Custom indicator type key used when <see cref="Type"/> is <see cref="ChartIndicatorType.Custom"/>.
    /// Any string is valid; surrounding whitespace is trimmed.
    /// Ignored for all other <see cref="Type"/> values.
    /// </summary>
    public string? CustomType { get; init; }

    /// <summary>
    /// Target chart panel. Defaults to "main".
    /// </summary>
    public string PanelId { get; init; } = "main";

    /// <summary>
    /// Human-readable panel title shown in the UI panel header.
    /// </summary>
    public string? PanelTitle { get; init; }

    /// <summary>
    /// Single lookback period. Commonly used by SMA, EMA, RSI.
    /// </summary>
    public int? Period { get; init; }

    /// <summary>
    /// Fast-line period. Commonly used by MACD.
    /// </summary>
    public int? FastPeriod { get; init; }

    /// <summary>
    /// Slow-line period. Commonly used by MACD.
    /// </summary>
    public int? SlowPeriod { get; init; }

    /// <summary>
    /// Signal-line period. Commonly used by MACD.
    /// </summary>
    public int? SignalPeriod { get; init; }

    /// <summary>
    /// Standard-deviation multiplier, used by Bollinger Bands.
    /// </summary>
    public decimal? StdDev { get; init; }

    /// <summary>Optional calculation style.</summary>
    public string? CalculationStyle { get; init; }

    /// <summary>
    /// Additional key-value parameters for custom indicators beyond the well-known fields above.
    /// Keys are matched case-insensitively.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the indicator is initially visible in the UI chart.
    /// </summary>
    public bool Visible { get; init; } = true;

    /// <summary>
    /// The instrument the indicator is drawn for; null draws it for every instrument.
    /// </summary>
    public string? InstrumentId { get; init; }

    /// <summary>
    /// Whether this indicator's values are included when the UI auto-scales the main chart's
    /// price axis. Set to false when the indicator sits on a different scale from prices.
    /// </summary>
    public bool? IncludeInPriceScale { get; init; }

    /// <summary>
    /// Returns the wire-format type string for the UI: a well-known indicator key (sma, ema,
    /// bollinger_bands, rsi, macd, pivot_points) or the value of <see cref="CustomType"/> when
    /// <see cref="Type"/> is <see cref="ChartIndicatorType.Custom"/>.
    /// </summary>
    public string GetResolvedType() => Type.ToApiType(CustomType);

    /// <summary>
    /// Whether a chart-indicator plug-in computes this indicator's values: every indicator that
    /// names a type, that is, all but <see cref="ChartIndicatorType.Custom"/> without a key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsComputed => Type != ChartIndicatorType.Custom || !string.IsNullOrWhiteSpace(CustomType);
}
