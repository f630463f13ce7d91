using System.Text.Json.Serialization;
using WELVORO.Api.Services;

namespace WELVORO.Api.Models;

/// <summary>
/// Request to start a parameter optimization run.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OptimizationRequest
{
    /// <summary>Algorithm identifier.</summary>
    public string Algorithm { get; init; } = string.Empty;

    /// <summary>The plug-in payload hash each required plug-in must have on the worker that runs this request.</summary>
    public Dictionary<string, string>? RequiredPluginRuntimePayloadHashes { get; init; }

    /// <summary>Algorithm folder name. Optional override when calling directly.</summary>
    public string? Folder { get; init; }

    /// <summary>Strategy defaults to apply before explicit parameter overrides.</summary>
    public Dictionary<string, string> Defaults { get; init; } = new();

    /// <summary>How positions still open at the end of a run are handled.</summary>
    public BacktestTerminalPositionHandlingRequest? TerminalPositionHandling { get; init; }

    /// <summary>Instruments using the shared backtest input contract.</summary>
    public List<BacktestInstrumentRequest> Instruments { get; init; } = new();

    /// <summary>Primary execution instrument.</summary>
    public string? PrimaryInstrumentId { get; init; }

    /// <summary>Execution account mappings using the shared backtest execution-account contract.</summary>
    public List<BacktestExecutionAccountRequest>? ExecutionAccounts { get; init; }

    /// <summary>Per-instrument margin schedules using the shared backtest contract.</summary>
    public List<BacktestMarginScheduleRequest>? MarginSchedules { get; init; }

    /// <summary>How cross-currency P&amp;L rolls up into the portfolio reporting currency.</summary>
    public string PortfolioReportingCurrency { get; init; } = "Native";

    /// <summary>Execution defaults used when entry or exit fill style is not supplied per order.</summary>
    public Dictionary<string, string>? FillStyleDefaults { get; init; }

    /// <summary>Currency conversion routes for P&amp;L and portfolio currency translation.</summary>
    public List<BacktestCurrencyConversionRouteRequest>? CurrencyConversionRoutes { get; init; }

    /// <summary>Simulation start.</summary>
    public DateTime StartDate { get; init; }

    /// <summary>Simulation end.</summary>
    public DateTime EndDate { get; init; }

    /// <summary>Optimization strategy: BruteForce, GridSearch, or GeneticAlgorithm.</summary>
    public OptimizationStrategy Strategy { get; init; } = OptimizationStrategy.BruteForce;

    /// <summary>
    /// Parameter ranges to sweep. Each combination becomes one full backtest run.
    /// </summary>
    public List<ParameterRange> Parameters { get; init; } = new();

    /// <summary>Metric to rank results by. Defaults to Sharpe.</summary>
    public OptimizationTarget TargetMetric { get; init; } = OptimizationTarget.SharpeRatio;

    /// <summary>Maximum results to return, sorted by TargetMetric descending. Default 0 (all results).</summary>
    public int ResultLimit { get; init; } = 0;

    /// <summary>Maximum parameter combinations to evaluate. Default 10,000.</summary>
    public int? MaxBacktests { get; init; } = 10_000;

    /// <summary>Maximum concurrent backtests. Defaults to Environment.ProcessorCount.</summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Max(1, Environment.ProcessorCount);

    /// <summary>Grid search configuration. Required when Strategy is GridSearch.</summary>
    public GridSearchConfig? GridSearchConfig { get; init; }

    /// <summary>Genetic algorithm configuration. Required when Strategy is GeneticAlgorithm.</summary>
    public GeneticAlgorithmConfig? GeneticConfig { get; init; }

    /// <summary>
    /// Parameters to hold constant across all optimization runs.
    /// </summary>
    public Dictionary<string, object> FixedParameters { get; init; } = new();

    /// <summary>
    /// Maximum strategy drawdown from run start, as a positive percentage.
    /// </summary>
    public decimal? MaxDrawdownFromStartPct { get; init; }

    /// <summary>
    /// Native engine-level live drawdown threshold as a positive percentage of run start equity.
    /// </summary>
    public decimal? MaxDrawdownStopPct { get; init; }

    /// <summary>Optional label for the run.</summary>
    public string? RunLabel { get; init; }

    /// <summary>Number of warm-up days loaded before the start.</summary>
    public int WarmupDays { get; init; }

    /// <summary>Optional simulation seed.</summary>
    public int? SimulationSeed { get; init; }

    /// <summary>Optional simulated clock start.</summary>
    public DateTime? SimulationStartTimeUtc { get; init; }

    /// <summary>How bars are dispatched to the algorithm, by AlgorithmDispatchMode name.</summary>
    public string? AlgorithmDispatchMode { get; init; }

    /// <summary>Indicator history kept per series.</summary>
    public int? IndicatorHistoryDepth { get; init; }

    /// <summary>Optional data cut-off point.</summary>
    public DateTime? DataAsOf { get; init; }

    /// <summary>
    /// The continuous-contract adjustment basis used during optimization.
    /// </summary>
    public string? ContinuousPriceMode { get; init; }

    /// <summary>Automatic futures maintenance applied to each optimization run.</summary>
    public string? FuturesAutoRoll { get; init; }

    /// <summary>Continuous-contract stitching method for optimization.</summary>
    public string? ContinuousRollHandling { get; init; }

    /// <summary>
    /// Candidate evaluation surface. Use InProcessAlgorithm for SDK algorithms that must
    /// be invoked in-memory by the optimizer, or ExternalServices for portfolios that
    /// require the external services/backtest endpoint.
    /// </summary>
    public string? RunOn { get; init; }
}

/// <summary>Normalizes optimization requests before the optimization engine consumes them.</summary>
public static partial class OptimizationRequestNormalizer
{
    /// <summary>
    /// Returns a new record and leaves the caller's instance unchanged. Invalid input surfaces as
    /// ArgumentException or ArgumentOutOfRangeException before any shared backtest normalization
    /// runs.
    /// </summary>
    public static OptimizationRequest ValidateAndNormalize(OptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // System.Text.Json accepts numeric enum values that have no named member, such as 7, so
        // range membership must be checked explicitly.
        if (!Enum.IsDefined(request.Strategy))
            throw new ArgumentOutOfRangeException(nameof(request), request.Strategy, "Unsupported optimization strategy.");

        if (!Enum.IsDefined(request.TargetMetric))
            throw new ArgumentOutOfRangeException(nameof(request), request.TargetMetric, "Unsupported optimization target metric.");

        // The initializer only applies when the property is absent. An explicit JSON null still
        // overwrites it with null.
        if (request.Parameters == null)
            throw new ArgumentException("Parameters must not be null.", nameof(request));

        if (request.FixedParameters == null)
            throw new ArgumentException("FixedParameters must not be null.", nameof(request));

        // Null skips this check; only zero and negative values are rejected.
        if (request.MaxBacktests.HasValue && request.MaxBacktests.Value <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "MaxBacktests must be positive.");

        // Null leaves the threshold unset. Zero is rejected along with negatives because the value
        // is a positive percentage.
        if (request.MaxDrawdownStopPct.HasValue && request.MaxDrawdownStopPct.Value <= 0m)
            throw new ArgumentOutOfRangeException(nameof(request), "MaxDrawdownStopPct must be positive.");

        if (request.MaxDrawdownFromStartPct.HasValue && request.MaxDrawdownFromStartPct.Value <= 0m)
            throw new ArgumentOutOfRangeException(nameof(request), "MaxDrawdownFromStartPct must be positive.");

        ValidateMaxDegreeOfParallelism(request.MaxDegreeOfParallelism, request);
        ValidateStrategyConfigs(request.Strategy, request.GridSearchConfig, request.GeneticConfig, request);

        // Shared inputs go through the same normalizer as a single backtest, so both paths enforce
        // identical instrument, account and currency rules. It runs after the
        // optimization-specific checks, so those errors are reported first.
        var backtestRequest = BacktestRequestNormalizer.ValidateAndNormalize(ToBacktestRequest(request));

        // Only the shared simulation fields are replaced with their normalized values. Strategy,
        // Parameters, limits, search configs and every field not listed keep the caller's values.
        return request with
        {
            Algorithm = backtestRequest.Algorithm,
            Folder = backtestRequest.Folder,
            Instruments = backtestRequest.Instruments,
            PrimaryInstrumentId = backtestRequest.PrimaryInstrumentId,
            ExecutionAccounts = backtestRequest.ExecutionAccounts,
            MarginSchedules = backtestRequest.MarginSchedules,
            PortfolioReportingCurrency = backtestRequest.PortfolioReportingCurrency,
            FillStyleDefaults = backtestRequest.FillStyleDefaults,
            CurrencyConversionRoutes = backtestRequest.CurrencyConversionRoutes,
            RunOn = backtestRequest.RunOn,
            FuturesAutoRoll = backtestRequest.FuturesAutoRoll,
            ContinuousRollHandling = backtestRequest.ContinuousRollHandling,
            ContinuousPriceMode = backtestRequest.ContinuousPriceMode
        };
    }

    /// <summary>
    /// Exactly the configuration matching the strategy must be present, and none for BruteForce.
    /// The request argument is used only for the reported parameter name, so any request type can
    /// be passed.
    /// </summary>
    internal static void ValidateStrategyConfigs(
        OptimizationStrategy strategy,
        GridSearchConfig? gridConfig,
        GeneticAlgorithmConfig? geneticConfig,
        object request)
    {
        switch (strategy)
        {
            case OptimizationStrategy.BruteForce:
                if (gridConfig != null || geneticConfig != null)
                    throw new ArgumentException("GridSearchConfig and GeneticConfig must not be provided when Strategy is BruteForce.", nameof(request));
                break;

            case OptimizationStrategy.GridSearch:
                // Supplying both configs is rejected rather than ignoring the unused one.
                if (gridConfig == null || geneticConfig != null)
                    throw new ArgumentException("GridSearchConfig is required and GeneticConfig must not be provided when Strategy is GridSearch.", nameof(request));
                // Reached only with a non-null grid config, which the null check above guarantees.
                OptimizationEngine.ValidateGridConfig(gridConfig);
                break;

            case OptimizationStrategy.GeneticAlgorithm:
                if (geneticConfig == null || gridConfig != null)
                    throw new ArgumentException("GeneticConfig is required and GridSearchConfig must not be provided when Strategy is GeneticAlgorithm.", nameof(request));
                // Reached only with a non-null genetic config.
                GeneticOptimizationEngine.ValidateConfig(geneticConfig);
                break;

            // ValidateAndNormalize already rejects undefined strategies, so this branch only
            // catches direct callers passing an out-of-range value.
            default:
                throw new ArgumentOutOfRangeException(nameof(strategy), strategy, "Unsupported optimization strategy.");
        }
    }
}
