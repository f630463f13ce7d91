/*
 * Declares a compile-time System.Text.Json serialization context whose generated partial body
 * supplies metadata for the research API's response contracts: mostly arrays, plus page responses,
 * a portfolio estimate and ProblemDetails error bodies. Serialization code can pass this context
 * instead of relying on reflection.
 */
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Serialization;

// These options are built into the generated metadata. Null properties are omitted when writing,
// names are camelCased, reading ignores property-name case, and enums travel as names rather than
// numbers. Registering an array also covers its element type.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(BacktestHistoryEntry[]))]
[JsonSerializable(typeof(BacktestStatusResponse[]))]
[JsonSerializable(typeof(BacktestTradeMarkerPageResponse))]
[JsonSerializable(typeof(BatchBacktestHistoryEntry[]))]
[JsonSerializable(typeof(BatchOptimizationEventDto[]))]
[JsonSerializable(typeof(BatchOptimizationLeaderboardEntry[]))]
[JsonSerializable(typeof(BatchOptimizationWorkerSlotStatus[]))]
[JsonSerializable(typeof(CTraderComparisonStatusResponse[]))]
[JsonSerializable(typeof(OptimizationHistoryEntry[]))]
[JsonSerializable(typeof(OptimizationStatusResponse[]))]
[JsonSerializable(typeof(ParameterSensitivityData[]))]
[JsonSerializable(typeof(PortfolioCandidateOrderPageResponse))]
[JsonSerializable(typeof(PortfolioCandidateTradePageResponse))]
[JsonSerializable(typeof(PortfolioOptimizationEstimate))]
[JsonSerializable(typeof(PortfolioOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(PortfolioOptimizationStatusResponse[]))]
[JsonSerializable(typeof(ProblemDetails))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(StrategySensitivityPointResponse[]))]
[JsonSerializable(typeof(WalkForwardHistoryEntry[]))]
public partial class ResearchContractJsonContext : JsonSerializerContext;
