/*
 * Declares part of a source-generated System.Text.Json context that builds serialization metadata
 * at compile time for the research API's history, status, page and estimate contracts. Callers
 * pass this context's type info to the serializer instead of relying on runtime reflection.
 */
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Serialization;

// On write, null properties are omitted and names are camelCased (TotalReturn becomes
// totalReturn). On read, name matching ignores case. Enums are read and written as their names.
// Array registrations also produce metadata for the element types they contain.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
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
public partial class ResearchContractJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
