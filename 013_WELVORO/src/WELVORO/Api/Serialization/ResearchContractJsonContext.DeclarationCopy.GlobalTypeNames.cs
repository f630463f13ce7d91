using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Serialization;

/// <summary>
/// Source-generated serializer context for the research contract payloads.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BacktestHistoryEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BacktestStatusResponse[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BacktestTradeMarkerPageResponse))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BatchBacktestHistoryEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BatchOptimizationEventDto[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BatchOptimizationLeaderboardEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.BatchOptimizationWorkerSlotStatus[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.OptimizationHistoryEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.OptimizationStatusResponse[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.ParameterSensitivityData[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.PortfolioCandidateOrderPageResponse))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse))]
[JsonSerializable(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate))]
[JsonSerializable(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationStatusResponse[]))]
[JsonSerializable(typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.PortfolioCTraderOptimizationStatusResponse[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.PortfolioCTraderOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.StrategySensitivityPointResponse[]))]
[JsonSerializable(typeof(global::WELVORO.Api.Models.WalkForwardHistoryEntry[]))]
public partial class ResearchContractJsonContext : JsonSerializerContext {
}
