using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WELVORO.Api.Models;
using WELVORO.Optimization;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Serialization;

/// <summary>
/// Source-generated JSON metadata for the research contracts. Keeping this context explicit
/// avoids the reflection-based serialization path.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(BacktestHistoryEntry[]))]
[JsonSerializable(typeof(BacktestStatusResponse[]))]
[JsonSerializable(typeof(BacktestTradeMarkerPageResponse))]
[JsonSerializable(typeof(BatchOptimizationEventDto[]))]
[JsonSerializable(typeof(BatchBacktestHistoryEntry[]))]
[JsonSerializable(typeof(BatchOptimizationLeaderboardEntry[]))]
[JsonSerializable(typeof(BatchOptimizationWorkerSlotStatus[]))]
[JsonSerializable(typeof(CTraderComparisonStatusResponse[]))]
[JsonSerializable(typeof(OptimizationHistoryEntry[]))]
[JsonSerializable(typeof(OptimizationStatusResponse[]))]
[JsonSerializable(typeof(ParameterSensitivityData[]))]
[JsonSerializable(typeof(PortfolioCandidateOrderPageResponse))]
[JsonSerializable(typeof(PortfolioCandidateTradePageResponse))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(PortfolioCTraderOptimizationStatusResponse[]))]
[JsonSerializable(typeof(PortfolioOptimizationEstimate))]
[JsonSerializable(typeof(PortfolioOptimizationHistoryEntry[]))]
[JsonSerializable(typeof(PortfolioOptimizationStatusResponse[]))]
[JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails))]
[JsonSerializable(typeof(StrategySensitivityPointResponse[]))]
[JsonSerializable(typeof(WalkForwardHistoryEntry[]))]
public partial class ResearchContractJsonContext : JsonSerializerContext { }
