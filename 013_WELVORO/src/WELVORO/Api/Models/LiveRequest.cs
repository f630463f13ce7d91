/*
 * Declares immutable API data shapes: a screener column request whose Id and Kind must be set at
 * creation while every other property is optional, a command parameter description, and a command
 * result with status, error, a defer count and an optional JSON payload.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Properties not marked required stay null when omitted, so readers must null-check the strings
/// and dictionaries before use.
/// </summary>
public sealed record UiMarketScreenerColumnRequest
{
    public required string Id { get; init; }
    public required WELVORO.Screener.Models.ScreenerColumnKind Kind { get; init; }
    public WELVORO.Screener.Models.ScreenerQuoteField? QuoteField { get; init; }
    public string OutputKey { get; init; }
    public Dictionary<string, double> Parameters { get; init; }
    public string IndicatorType { get; init; }
    public string Timeframe { get; init; }
    public Dictionary<string, double> ComputedInputs { get; init; }
    public double? PositiveThreshold { get; init; }
    public double? NegativeThreshold { get; init; }
    public string SparklineSeries { get; init; }
    public string HeaderGroup { get; init; }
    public double? Width { get; init; }
    public bool? Visible { get; init; }
    public bool? Numeric { get; init; }
    public int? Decimals { get; init; }
    public bool? Frozen { get; init; }
    public string Title { get; init; }
    public int? SparklineHistoryCount { get; init; }
    public string SparklineTimeframe { get; init; }
}

public sealed partial record UiCommandParameterDto(string Name, string DisplayName, bool Required, string Type, string Description);
/// <summary>
/// Payload is a nullable JsonElement, so an absent payload differs from one holding a JSON null.
/// </summary>
public sealed record UiCommandResult(string Status, string Error, bool Recovered, int DeferCount, string Code,
    System.Text.Json.JsonElement? Payload, string Raw, string Symbol);
