using System;
using System.Collections.Generic;

namespace WELVORO.Algorithms;

/// <summary>
/// Represents the indicator point.
/// </summary>
public sealed record PluginIndicatorPoint
{
    /// <summary>
    /// Gets the timestamp.
    /// </summary>
    public required DateTime Timestamp { get; init; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public decimal Value { get; init; }
}

/// <summary>
/// Represents the indicator series.
/// </summary>
public sealed record PluginIndicatorSeries
{
    /// <summary>
    /// Gets the indicator id.
    /// </summary>
    public required string IndicatorId { get; init; }
    /// <summary>
    /// Gets the type value.
    /// </summary>
    public required string Type { get; init; }
    /// <summary>
    /// Gets the value label.
    /// </summary>
    public string? ValueLabel { get; init; }
    /// <summary>
    /// Gets the value style name.
    /// </summary>
    public string? ValueStyle { get; init; }
    /// <summary>
    /// Gets a value indicating whether include in price scale is enabled.
    /// </summary>
    public bool IncludeInPriceScale { get; init; } = true;
    /// <summary>
    /// Gets the values.
    /// </summary>
    public IReadOnlyList<PluginIndicatorPoint> Values { get; init; } = [];
    /// <summary>
    /// Gets the extra values.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<PluginIndicatorPoint>> ExtraValues { get; init; } =
        new Dictionary<string, IReadOnlyList<PluginIndicatorPoint>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gets the extra value labels.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraValueLabels { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gets the extra value styles.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraValueStyles { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gets the extra value order.
    /// </summary>
    public IReadOnlyList<string> ExtraValueOrder { get; init; } = [];
}
