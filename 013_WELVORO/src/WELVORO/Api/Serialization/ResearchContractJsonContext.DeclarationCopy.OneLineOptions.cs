/*
 * Registers the API's research response types with a System.Text.Json source-generated context, so
 * their serialization metadata is produced at compile time rather than found by reflection at run
 * time. Most entries are arrays of status or history records, which also bring in their element
 * types. The other entries are single page, estimate and ProblemDetails payloads. The class is
 * partial because the source generator adds its members to it.
 */
using System.Text.Json.Serialization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Serialization;

// These options apply to every registered type. Property names are written in camelCase, names are
// matched on read regardless of case, null properties are left out of the output, and enums travel
// as their names rather than as numbers.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(OptimizationStatusResponse[]))]
[JsonSerializable(typeof(OptimizationHistoryEntry[]))]
[JsonSerializable(typeof(BatchBacktestHistoryEntry[]))]
[JsonSerializable(typeof(BatchOptimizationEventDto[]))]
[JsonSerializable(typeof(BatchOptimizationLeaderboardEntry[]))]
[JsonSerializable(typeof(BatchOptimizationWorkerSlotStatus[]))]
[JsonSerializable(typeof(WalkForwardHistoryEntry[]))]
[JsonSerializable(typeof(StrategySensitivityPointResponse[]))]
[JsonSerializable(typeof(ParameterSensitivityData[]))]
[JsonSerializable(typeof(BacktestHistoryEntry[]))]
[JsonSerializable(typeof(BacktestStatusResponse[]))]
[JsonSerializable(typeof(BacktestTradeMarkerPageResponse))]
[JsonSerializable(typeof(PortfolioCandidateOrderPageResponse))]
[JsonSerializable(typeof(PortfolioCandidateTradePageResponse))]
[JsonSerializable(typeof(CTraderComparisonStatusResponse[]))]
[JsonSerializable(typeof(WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate))]
[JsonSerializable(typeof(WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(WELVORO.Optimization.Portfolio.PortfolioOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails))]
public partial class ResearchContractJsonContext : JsonSerializerContext;
