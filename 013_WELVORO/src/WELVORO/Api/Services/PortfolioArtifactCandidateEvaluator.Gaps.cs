using WELVORO.Api.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The evaluator's state, constructor and run core: inspection loads each strategy's saved
/// backtest (from its source optimization, or the standalone result file), captures it and turns
/// it into a slice the library's PortfolioBacktestEngine prepares once; a candidate is then scored
/// by running the prepared slices at the candidate's weights.
/// </summary>
public sealed partial class PortfolioArtifactCandidateEvaluator
{
    private readonly Dictionary<string, ArtifactEntry> sourcesByStrategyId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BacktestResultResponse> resultsByStrategyId = new(StringComparer.Ordinal);

    private sealed record ArtifactEntry(
        StrategyOptimizationSpec Strategy,
        BacktestRunManifest Manifest,
        string? StandaloneSqlitePath,
        PortfolioStrategyArtifactDescriptor Descriptor);

    public PortfolioArtifactCandidateEvaluator(
        string mainDbPath,
        ILogger<PortfolioArtifactCandidateEvaluator> logger,
        OptimizationResultSerializer? optimizationResultSerializer,
        IPortfolioOptimizationNativeWorkloadProtection? nativeWorkloadProtection)
    {
        this.mainDbPath = mainDbPath;
        this.logger = logger;
        this.optimizationResultSerializer = optimizationResultSerializer;
        this.nativeWorkloadProtection = nativeWorkloadProtection;
    }

    /// <summary>
    /// Loads and checks every strategy's saved backtest, then prepares their slices for scoring.
    /// A strategy whose source cannot be loaded stops the inspection.
    /// </summary>
    public async Task InitializeForInspectionAsync(PortfolioOptimizationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var slices = new List<StrategyBacktestSlice>(request.Strategies.Count);
        foreach (var strategy in request.Strategies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await LoadSourceResultAsync(strategy).ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    $"Portfolio strategy '{strategy.StrategyId}' has no saved source backtest.");
            CaptureSource(strategy, result, strategy.SourceResultPath ?? string.Empty);
            slices.Add(CreateStrategySlice(strategy, result));
        }
        preparedData = engine.Prepare(slices);
        logger.LogInformation("Portfolio evaluator prepared {Count} strategy slices.", slices.Count);
    }

    /// <summary>Each inspected strategy's source backtest with its descriptor, trades and orders, for the job to store.</summary>
    internal List<PortfolioSourceArtifactSnapshot> CaptureSourceSnapshots() =>
        sourcesByStrategyId.Values.Select(entry => new PortfolioSourceArtifactSnapshot(
            entry.Descriptor.StrategyId,
            entry.Descriptor.StrategyType,
            entry.Descriptor.SourceOptimizationId,
            entry.Descriptor.SourceBacktestId,
            entry.Descriptor.SourceResultPath,
            resultsByStrategyId[entry.Descriptor.StrategyId].StartingEquity,
            entry.Manifest,
            entry.Descriptor,
            resultsByStrategyId[entry.Descriptor.StrategyId].Trades,
            resultsByStrategyId[entry.Descriptor.StrategyId].Orders)).ToList();

    public Task<PortfolioEvaluationResult> EvaluateAsync(
        PortfolioOptimizationRequest request,
        PortfolioEvaluationInput input,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var prepared = preparedData ?? throw new InvalidOperationException(
            "Portfolio evaluator was not initialized.");
        var violations = new List<RiskViolation>();
        CollectRiskViolations(request, input.StrategyWeights, violations);
        var run = engine.Run(request.StartingCash, input.StrategyWeights, prepared, request.Constraints);
        violations.AddRange(run.ConstraintViolations);
        ValidateEquitySeries(run.PortfolioEquity, input.CandidateId);
        var feasible = violations.Count == 0;
        // Each fitness weight scales its metric; drawdown and step jumps count against the score.
        var fitness = request.Fitness;
        var metrics = run.Metrics;
        var objective = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["return"] = fitness.ReturnWeight * (double)metrics.TotalReturnPct,
            ["profitFactor"] = fitness.ProfitFactorWeight * (double)Math.Min(metrics.ProfitFactor, 1_000_000m),
            ["winRate"] = fitness.WinRateWeight * (double)metrics.WinRate,
            ["timeWeightedTradeProfit"] = fitness.TimeWeightedTradeProfitWeight * (double)metrics.TimeWeightedTradeProfit,
            ["tradeCount"] = fitness.TradeCountWeight * metrics.TotalTrades
        };
        var penalty = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["drawdown"] = fitness.DrawdownPenaltyWeight * (double)metrics.MaxDrawdownPct,
            ["jump"] = fitness.JumpPenaltyWeight * (double)metrics.MaxStepJumpPct
        };
        return Task.FromResult(new PortfolioEvaluationResult
        {
            Feasible = feasible,
            InfeasibleReason = feasible ? null : violations[0].Message,
            ObjectiveComponents = objective,
            PenaltyComponents = penalty,
            Metrics = run.Metrics,
            ConstraintViolations = violations,
            Robustness = new RobustnessSummary { Windows = [] },
            PortfolioEquity = run.PortfolioEquity,
            PortfolioExposure = run.PortfolioExposure,
            PerStrategyMetrics = run.PerStrategyMetrics
        });
    }

    /// <summary>A saved source must be the backtest the strategy names, when it names one.</summary>
    private static void ValidateSourceIdentity(StrategyOptimizationSpec strategy, BacktestResultResponse result)
    {
        if (!string.IsNullOrWhiteSpace(strategy.SourceBacktestId) &&
            !string.Equals(result.Id, strategy.SourceBacktestId, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Portfolio strategy '{strategy.StrategyId}' source backtest '{result.Id}' is not '{strategy.SourceBacktestId}'.");
    }

    /// <summary>The loaded bars must be there, belong to the instrument and carry UTC times.</summary>
    private static void ValidateSelectedBars(string strategyId, BacktestInstrumentRequest instrument, IReadOnlyList<BarDto> bars)
    {
        if (bars.Count == 0)
            throw new InvalidDataException(
                $"Portfolio strategy '{strategyId}' has no bars for instrument '{instrument.Id}'.");
        if (bars.Any(bar => bar.Timestamp.Kind != DateTimeKind.Utc))
            throw new InvalidDataException(
                $"Portfolio strategy '{strategyId}' instrument '{instrument.Id}' has a non-UTC bar.");
    }

    private static object? ConvertDiscreteParameterValue(OptimizationParameterRange range, object? value) =>
        range.ConvertFixedValue(value);

    /// <summary>The values the finalist was pinned to: each range that fixes a single value.</summary>
    private static Dictionary<string, object?> BuildExpectedParameters(StrategyOptimizationSpec strategy)
    {
        var expected = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var range in strategy.ParameterRanges)
            if (TryCreateDiscreteParameterValue(range, out var value))
                expected[range.Name] = value;
        return expected;
    }

    /// <summary>Every instrument of the strategy's data profile must stand in the request with its symbol.</summary>
    private static void BindForwardInstruments(
        StrategyOptimizationSpec strategy,
        IReadOnlyList<BacktestInstrumentRequest> instruments,
        string? primaryInstrumentId,
        string caption)
    {
        foreach (var reference in strategy.DataProfile.Instruments)
        {
            var instrument = instruments.FirstOrDefault(value => string.Equals(value.Id, reference.Id, StringComparison.Ordinal))
                ?? throw new InvalidDataException($"{caption} has no instrument '{reference.Id}'.");
            if (!string.Equals(instrument.Symbol, reference.Symbol, StringComparison.Ordinal))
                throw new InvalidDataException($"{caption} instrument '{reference.Id}' symbol does not match.");
        }
        if (!string.Equals(primaryInstrumentId, strategy.DataProfile.PrimaryInstrumentId, StringComparison.Ordinal))
            throw new InvalidDataException($"{caption} primary instrument does not match.");
    }

    /// <summary>Expected values must each be found with the same invariant text among the actual ones.</summary>
    private static class ParameterComparer
    {
        public static bool AreEquivalent(IReadOnlyDictionary<string, object?> expected, IReadOnlyDictionary<string, object?> actual) =>
            expected.All(pair => actual.TryGetValue(pair.Key, out var value) &&
                string.Equals(
                    Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture),
                    Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal));
    }

    /// <summary>The runtime names a run manifest records.</summary>
    private static class OptimizerEngineSelection
    {
        public static class Runtime
        {
            public const string Managed = "Managed";
        }
    }
}
