namespace WELVORO.Api.Models;

/// <summary>The metric an optimization ranks its candidates by.</summary>
public enum OptimizationTarget
{
    SharpeRatio,
    TotalReturn,
    MaxDrawdown,
    ProfitFactor,
    WinRate,
    SortinoRatio,
    CalmarRatio,
    AnnualisedProfitToMaxDrawdownRatio,
    RecencyWeightedReturn,
    TopPositiveEquityDeltaContributionPct,
    MaxPositiveEquityDeltaPctOfStartingEquity,
    TimeWeightedTradeProfit
}

/// <summary>How an optimization walks the parameter space.</summary>
public enum OptimizationStrategy
{
    BruteForce,
    GridSearch,
    GeneticAlgorithm
}
