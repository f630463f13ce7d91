/*
 * Holds one account's quote result as an immutable record that System.Text.Json reads and writes,
 * with each property tied to a snake_case key by its attribute. Every property is init-only, so
 * its values are fixed once the object is built or deserialized. Most numeric fields are nullable,
 * so a key that is absent or null in the JSON stays null instead of reading as zero. The plain
 * bool and int fields fall back to false and 0.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// As a record, two instances are equal when all properties match, but the List properties compare
/// by reference, not by their contents.
/// </summary>
public sealed record SentAlertCrossAccountQuoteResponse
{
    [JsonPropertyName("account_id")] public string? AccountId { get; init; }
    [JsonPropertyName("valid")] public bool Valid { get; init; }
    /// <summary>
    /// Platform and Venue start as an empty string when their keys are absent, unlike the other
    /// strings, which start as null.
    /// </summary>
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("venue")] public string Venue { get; init; } = "";
    [JsonPropertyName("venue_type")] public string? VenueType { get; init; }
    [JsonPropertyName("symbol")] public string? Symbol { get; init; }
    [JsonPropertyName("computed")] public bool Computed { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("point_value")] public decimal? PointValue { get; init; }
    [JsonPropertyName("pip_value")] public decimal? PipValue { get; init; }
    [JsonPropertyName("quote_currency")] public string? QuoteCurrency { get; init; }
    [JsonPropertyName("conversion_applied")] public bool ConversionApplied { get; init; }
    [JsonPropertyName("account_currency")] public string? AccountCurrency { get; init; }
    [JsonPropertyName("conversion_pair")] public string? ConversionPair { get; init; }
    [JsonPropertyName("conversion_rate_available")] public bool ConversionRateAvailable { get; init; }
    [JsonPropertyName("conversion_source")] public string? ConversionSource { get; init; }
    [JsonPropertyName("digits")] public int? Digits { get; init; }
    [JsonPropertyName("tick_size")] public decimal? TickSize { get; init; }
    [JsonPropertyName("tick_value")] public decimal? TickValue { get; init; }
    [JsonPropertyName("contract_size")] public decimal? ContractSize { get; init; }
    [JsonPropertyName("asset_class")] public string? AssetClass { get; init; }
    [JsonPropertyName("market_open")] public bool MarketOpen { get; init; }
    [JsonPropertyName("min_volume")] public decimal? MinVolume { get; init; }
    [JsonPropertyName("max_volume")] public decimal? MaxVolume { get; init; }
    [JsonPropertyName("volume_step")] public decimal? VolumeStep { get; init; }
    [JsonPropertyName("bid")] public decimal? Bid { get; init; }
    [JsonPropertyName("ask")] public decimal? Ask { get; init; }
    /// <summary>
    /// The capture time is kept as the raw JSON string, while LastErrorAt below is parsed into a
    /// DateTime and needs an ISO 8601 value to deserialize.
    /// </summary>
    [JsonPropertyName("timestamp_capture")] public string? TimestampCapture { get; init; }
    [JsonPropertyName("confidence")] public string? Confidence { get; init; }
    [JsonPropertyName("confidence_reason")] public string? ConfidenceReason { get; init; }
    /// <summary>
    /// Errors and Warnings stay null, not empty, when their keys are missing, so callers must check
    /// for null before iterating.
    /// </summary>
    [JsonPropertyName("errors")] public List<string>? Errors { get; init; }
    [JsonPropertyName("conversion_rate")] public decimal? ConversionRate { get; init; }
    [JsonPropertyName("spread")] public decimal? Spread { get; init; }
    [JsonPropertyName("spread_pips")] public decimal? SpreadPips { get; init; }
    [JsonPropertyName("last_error_at")] public DateTime? LastErrorAt { get; init; }
    [JsonPropertyName("last_error")] public string? LastError { get; init; }
    [JsonPropertyName("lot_size")] public decimal? LotSize { get; init; }
    [JsonPropertyName("notional")] public decimal? Notional { get; init; }
    [JsonPropertyName("initial_margin_required")] public decimal? InitialMarginRequired { get; init; }
    [JsonPropertyName("elapsed_ms")] public decimal? ElapsedMs { get; init; }
    [JsonPropertyName("inference_source")] public string? InferenceSource { get; init; }
    [JsonPropertyName("inferred")] public bool Inferred { get; init; }
    [JsonPropertyName("stale")] public bool Stale { get; init; }
    [JsonPropertyName("from_cache")] public bool FromCache { get; init; }
    /// <summary>
    /// A missing attempt_count reads as 0 because the property is not nullable.
    /// </summary>
    [JsonPropertyName("attempt_count")] public int AttemptCount { get; init; }
    [JsonPropertyName("warnings")] public List<string>? Warnings { get; init; }
}
