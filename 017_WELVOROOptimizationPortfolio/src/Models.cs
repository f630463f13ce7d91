/*
 * Defines the JSON request model for a portfolio optimization run: a list of strategies, each with
 * weight bounds, parameter ranges, data and sizing profiles, plus run-level dates, cash,
 * constraints, fitness, search and robustness settings. Each class rejects JSON properties it does
 * not declare. Mandatory keys come from either the C# required modifier or JsonRequired, so an
 * incomplete request fails during deserialization rather than later.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Optimization.Portfolio;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PortfolioOptimizationRequest
{
    public required List<StrategyOptimizationSpec> Strategies { get; init; }
    public required DateTime StartDate { get; init; }
    public required DateTime EndDate { get; init; }

    /// <summary>
    /// JsonRequired makes the key mandatory in JSON even without the C# required modifier, so an
    /// omitted StartingCash throws instead of silently becoming 0.
    /// </summary>
    [JsonRequired]
    public decimal StartingCash { get; init; }
    public required string PortfolioReportingCurrency { get; init; }

    [JsonRequired]
    public PortfolioConstraintSet Constraints { get; init; }

    [JsonRequired]
    public PortfolioFitnessDefinition Fitness { get; init; }

    [JsonRequired]
    public PortfolioSearchConfig Search { get; init; }

    [JsonRequired]
    public required string AggregationModel { get; init; }

    /// <summary>
    /// The JSON key is "rollingStability"; because unmapped members are disallowed, a payload that
    /// uses "robustness" is rejected.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("rollingStability")]
    public RobustnessConfig Robustness { get; init; }

    [JsonRequired]
    public int RandomSeed { get; init; }

    /// <summary>
    /// Optional: when the key is absent these stay null.
    /// </summary>
    public string? RunOn { get; init; }

    public PortfolioFactorRiskConstraints? FactorRisk { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class StrategyOptimizationSpec
{
    public required string StrategyId { get; init; }
    public required string StrategyType { get; init; }
    public string? Folder { get; init; }

    [JsonRequired]
    public bool CanBeDisabled { get; init; }

    [JsonRequired]
    public decimal MinWeight { get; init; }

    [JsonRequired]
    public decimal MaxWeight { get; init; }

    [JsonRequired]
    public List<OptimizationParameterRange> ParameterRanges { get; init; }

    [JsonRequired]
    public StrategyDataProfile DataProfile { get; init; }

    [JsonRequired]
    public StrategySizingProfile SizingProfile { get; init; }

    [JsonRequired]
    public int SortKey { get; init; }

    public string? SourceOptimizationId { get; init; }
    public string? SourceBacktestId { get; init; }
    public string? SourceResultPath { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class StrategyDataProfile
{
    [JsonRequired]
    public required List<StrategyInstrumentReference> Instruments { get; init; }

    [JsonRequired]
    public required string PrimaryInstrumentId { get; init; }
    /// <summary>
    /// The empty-string default only matters for objects built in code; JSON input must still
    /// supply the key.
    /// </summary>
    [JsonRequired]
    public string PrimaryResolution { get; init; } = string.Empty;
    
    [JsonRequired]
    public string SourceResolution { get; init; } = string.Empty;

    [JsonRequired]
    public bool EnableTickCallbacks { get; init; }

    [JsonRequired]
    public int WarmupDays { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class StrategyInstrumentReference
{
    [JsonRequired]
    public required string Id { get; init; }

    [JsonRequired]
    public required string Symbol { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class StrategySizingProfile
{
    [JsonRequired]
    public string SizingMode { get; init; } = string.Empty;

    [JsonRequired]
    public decimal FixedLotScaleMin { get; init; }

    [JsonRequired]
    public decimal FixedLotScaleMax { get; init; }
}
