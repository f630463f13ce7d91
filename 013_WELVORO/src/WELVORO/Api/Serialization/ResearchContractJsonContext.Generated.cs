/*
 * Declares a System.Text.Json serializer context that carries serialization metadata for the
 * research API's backtest, optimization, portfolio, walk-forward and sensitivity models, plus
 * ProblemDetails for error bodies. System.Text.Json source generation fills in the rest of this
 * partial class with type metadata from the attributes above it, so serialization does not have to
 * discover these types by reflection at runtime. Most models are registered as arrays, and
 * metadata for each element type follows from the array, while page responses and the portfolio
 * estimate are registered as single objects. A type reachable from none of these registrations has
 * no metadata in this context.
 */
namespace WELVORO.Api.Serialization;

// These options apply to every registered type. Property names are written in camelCase, so a
// property named RunId is written as "runId", and reading binds "RUNID" or "runid" to it because
// matching ignores case. Properties holding null are left out of written JSON, and enums are
// written and read as their member names rather than as numbers.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BacktestHistoryEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BacktestStatusResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BacktestTradeMarkerPageResponse))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BatchBacktestHistoryEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BatchOptimizationEventDto[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BatchOptimizationLeaderboardEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.BatchOptimizationWorkerSlotStatus[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.OptimizationHistoryEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.OptimizationStatusResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.ParameterSensitivityData[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.PortfolioCandidateOrderPageResponse))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationStatusResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.PortfolioCTraderOptimizationStatusResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.PortfolioCTraderOptimizationHistoryEntry[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.StrategySensitivityPointResponse[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.WalkForwardHistoryEntry[]))]
public partial class ResearchContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
