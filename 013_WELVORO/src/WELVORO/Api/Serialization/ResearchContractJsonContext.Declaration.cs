/*
 * Supplies compile-time System.Text.Json metadata for the research API's response contracts, so
 * these payloads serialize without runtime reflection. The source generator fills in the partial
 * class, and it also covers types nested in the listed ones, such as array element types.
 */
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Serialization
{
    // These options apply to every listed type. Case-insensitive matching only affects reading.
    // Null properties are left out of output. Enums are written by member name, so renaming an
    // enum member changes the wire format. A type not registered here has no metadata in this
    // context.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(PortfolioOptimizationEstimate))]
    [JsonSerializable(typeof(PortfolioOptimizationHistoryEntry[]))]
    [JsonSerializable(typeof(PortfolioOptimizationStatusResponse[]))]
    [JsonSerializable(typeof(OptimizationHistoryEntry[]))]
    [JsonSerializable(typeof(OptimizationStatusResponse[]))]
    [JsonSerializable(typeof(ParameterSensitivityData[]))]
    [JsonSerializable(typeof(BatchBacktestHistoryEntry[]))]
    [JsonSerializable(typeof(WalkForwardHistoryEntry[]))]
    [JsonSerializable(typeof(BatchOptimizationEventDto[]))]
    [JsonSerializable(typeof(BatchOptimizationLeaderboardEntry[]))]
    [JsonSerializable(typeof(BatchOptimizationWorkerSlotStatus[]))]
    [JsonSerializable(typeof(StrategySensitivityPointResponse[]))]
    [JsonSerializable(typeof(BacktestHistoryEntry[]))]
    [JsonSerializable(typeof(BacktestStatusResponse[]))]
    [JsonSerializable(typeof(CTraderComparisonStatusResponse[]))]
    [JsonSerializable(typeof(BacktestTradeMarkerPageResponse))]
    [JsonSerializable(typeof(PortfolioCandidateOrderPageResponse))]
    [JsonSerializable(typeof(PortfolioCandidateTradePageResponse))]
    [JsonSerializable(typeof(ProblemDetails))]
    [JsonSerializable(typeof(PortfolioCTraderOptimizationStatusResponse[]))]
    [JsonSerializable(typeof(PortfolioCTraderOptimizationHistoryEntry[]))]
    public partial class ResearchContractJsonContext : JsonSerializerContext
    {
    }
}
