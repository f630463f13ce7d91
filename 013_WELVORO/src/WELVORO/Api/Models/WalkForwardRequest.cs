/*
 * Carries the settings for a walk-forward optimization run. These cover the plugin and instruments
 * to test, the time span, the parameter ranges to sweep, and the optimization target and search
 * strategy. They also set how history is split into training and testing windows and which
 * per-period filters apply. Most members are nullable or have defaults, such as Rolling mode, 60
 * training days and a 0.2 testing ratio, so a caller can leave them out.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Unknown JSON property names make System.Text.Json deserialization throw rather than be ignored,
/// so a misspelled field such as "TrainingDay" is rejected instead of silently falling back to its
/// default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WalkForwardRequest(
    BacktestTerminalPositionHandlingRequest? TerminalPositionHandlingRequest,
    WalkForwardInnerValidationConfig? InnerValidationConfig,
    int? MaxExecutionMs,
    string PluginId,
    string Symbol = "EURUSD",
    List<BacktestInstrumentRequest>? Instruments = null,
    string Timezone = "UTC",
    List<BacktestExecutionAccountRequest>? ExecutionAccounts = null,
    Dictionary<string, string>? SymbolMappings = null,
    List<BacktestMarginScheduleRequest>? MarginSchedule = null,
    string AccountCurrency = "USD",
    List<BacktestCurrencyConversionRouteRequest>? CurrencyConversionRoutes = null,

    DateTime StartTime = default,
    DateTime EndTime = default,

    // Axis ranges to sweep
    List<ParameterRange>? ParameterRanges = null,

    Dictionary<string, object>? Params = null,

    // Optimization config
    OptimizationTarget Target = OptimizationTarget.SharpeRatio,
    OptimizationStrategy Strategy = OptimizationStrategy.GridSearch,

    WalkForwardMode Mode = WalkForwardMode.Rolling,

    // Walk-forward parameters
    int TrainingDays = 60,
    double TestingRatio = 0.2,
    int? TrainingBars = null,
    int? TestingBars = null,
    int StepsPerWindow = 5,
    int MaxPerAxis = 10,
    int MinTradesPerPeriod = 1,
    decimal? MaxDrawdownPerPeriod = null,
    decimal? MinWinRate = null,
    string OutOfSampleMethod = "None",
    string SearchPatternMode = "Ordered",
    int MaxPaths = 10,

    int? FixedComparisonDaysAgo = null,
    DateTime? FixedComparisonDate = null,

    GridSearchConfig? GridSearch = null,
    GeneticAlgorithmConfig? GeneticAlgorithm = null,
    string? LegacyParameterSelectionMode = null,
    string? BinaryApproximationPolicy = null,
    string? RowFilteringMode = null);
