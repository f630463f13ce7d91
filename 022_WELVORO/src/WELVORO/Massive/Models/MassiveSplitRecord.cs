using System.Text.Json.Serialization;

namespace WELVORO.Massive.Models;

/// <summary>
/// Represents a single historical stock-split record returned by the Massive splits endpoint.
/// </summary>
public sealed record MassiveSplitRecord
(
    /// <summary>Stock ticker this split belongs to.</summary>
    [property: JsonPropertyName("ticker")] string? Ticker,

    /// <summary>Date the split was executed (ISO <c>YYYY-MM-DD</c>).</summary>
    [property: JsonPropertyName("execution_date")] DateOnly ExecutionDate,

    /// <summary>
    /// The "from" side of the split ratio (old-share count) — e.g. for a 4-for-1,
    /// this is 1.0.
    /// </summary>
    [property: JsonPropertyName("split_from")] decimal SplitFrom,

    /// <summary>
    /// The "to" side of the split ratio (new-share count) — e.g. for a 4-for-1,
    /// this is 4.0.
    /// </summary>
    [property: JsonPropertyName("split_to")] decimal SplitTo,

    /// <summary>
    /// Historical price-adjustment factor (multiplier) for back-adjusting
    /// pre-split prices.
    /// </summary>
    [property: JsonPropertyName("historical_adjustment_factor")] decimal HistoricalAdjustmentFactor,

    /// <summary>Massive split-type code.</summary>
    [property: JsonPropertyName("adjustment_type")] string? AdjustmentType,

    /// <summary>Unique Massive-assigned split record identifier.</summary>
    [property: JsonPropertyName("id")] string? Id = null
);
