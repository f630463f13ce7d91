/*
 * A request body for previewing an indicator, deserialized with System.Text.Json: the backtest
 * stays a raw JsonElement, and the other fields map to camelCase JSON names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// EndUtc and Take are optional and stay null when the JSON omits them.
/// </summary>
public sealed record ManualForwardDeclaredIndicatorsPreviewRequest(
    [property: JsonPropertyName("backtest")]
    JsonElement Backtest,
    [property: JsonPropertyName("strategyId")]
    string StrategyId,
    [property: JsonPropertyName("instrumentId")]
    string InstrumentId,
    [property: JsonPropertyName("timeframe")]
    string Timeframe,
    [property: JsonPropertyName("endUtc")]
    DateTime? EndUtc = null,
    [property: JsonPropertyName("take")]
    int? Take = null);
