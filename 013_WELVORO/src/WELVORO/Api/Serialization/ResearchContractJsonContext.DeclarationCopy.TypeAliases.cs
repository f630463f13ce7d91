using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;
using PortfolioCTraderOptimizationHistoryEntry = WELVORO.Api.Models.PortfolioCTraderOptimizationHistoryEntry;
using PortfolioCTraderOptimizationStatusResponse = WELVORO.Api.Models.PortfolioCTraderOptimizationStatusResponse;

namespace WELVORO.Api.Serialization;

[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	PropertyNameCaseInsensitive = true,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	UseStringEnumConverter = true)]
[JsonSerializable(typeof(OptimizationStatusResponse[]))]
[JsonSerializable(typeof(OptimizationHistoryEntry[]))]
[JsonSerializable(typeof(ParameterSensitivityData[]))]
[JsonSerializable(typeof(StrategySensitivityPointResponse[]))]
[JsonSerializable(typeof(BatchOptimizationEventDto[]))]
[JsonSerializable(typeof(BatchOptimizationWorkerSlotStatus[]))]
[JsonSerializable(typeof(BatchOptimizationLeaderboardEntry[]))]
[JsonSerializable(typeof(WalkForwardHistoryEntry[]))]
[JsonSerializable(typeof(BatchBacktestHistoryEntry[]))]
[JsonSerializable(typeof(BacktestStatusResponse[]))]
[JsonSerializable(typeof(BacktestHistoryEntry[]))]
[JsonSerializable(typeof(BacktestTradeMarkerPageResponse))]
[JsonSerializable(typeof(CTraderComparisonStatusResponse[]))]
[JsonSerializable(typeof(PortfolioOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(PortfolioOptimizationEstimate))]
[JsonSerializable(typeof(PortfolioCandidateOrderPageResponse))]
[JsonSerializable(typeof(PortfolioCandidateTradePageResponse))]
[JsonSerializable(typeof(ProblemDetails))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationHistoryEntry[]))]
public partial class ResearchContractJsonContext : JsonSerializerContext;
