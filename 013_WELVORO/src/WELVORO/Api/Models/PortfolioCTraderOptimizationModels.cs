using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Models;

/// <summary>
/// A cTrader portfolio optimization as saved in its job folder: status, timing, strategy
/// progress, the portfolio candidate it came from, and WELVORO's and cTrader's return and drawdown.
/// </summary>
public sealed record PortfolioCTraderOptimizationStatusResponse
{
    public string Id { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public int CompletedStrategies { get; init; }
    public int TotalStrategies { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public decimal? WelvoroReturnPct { get; init; }
    public decimal? CTraderReturnPct { get; init; }
    public decimal? WelvoroDrawdownPct { get; init; }
    public decimal? CTraderDrawdownPct { get; init; }
    public string? Error { get; init; }
    public double ProgressPercent { get; init; }
    public List<PortfolioCTraderSleeveState>? Sleeves { get; set; }
}

/// <summary>One saved cTrader portfolio optimization in the history list.</summary>
public sealed record PortfolioCTraderOptimizationHistoryEntry
{
    public string Id { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public int CompletedStrategies { get; init; }
    public int TotalStrategies { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public decimal? WelvoroReturnPct { get; init; }
    public decimal? CTraderReturnPct { get; init; }
    public decimal? WelvoroDrawdownPct { get; init; }
    public decimal? CTraderDrawdownPct { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// A cTrader portfolio optimization's combined result: the source candidate's WELVORO figures, the
/// same weights over the sleeves' cTrader backtests, and each sleeve's two sides.
/// </summary>
public sealed record PortfolioCTraderOptimizationResult
{
    public string JobId { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public PortfolioMetricsSummary WelvoroMetrics { get; init; } = new();
    public PortfolioMetricsSummary CTraderMetrics { get; init; } = new();
    public List<PortfolioCTraderStrategyResult> StrategyResults { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>One sleeve of the result: its weight, the cTrader report it was read from and both sides' figures.</summary>
public sealed record PortfolioCTraderStrategyResult
{
    public string StrategyId { get; init; } = string.Empty;
    public string StrategyType { get; init; } = string.Empty;
    public double Weight { get; init; }
    public string ReportPath { get; init; } = string.Empty;
    public bool Reused { get; init; }
    public StrategyMetricsSummary? WelvoroMetrics { get; init; }
    public StrategyMetricsSummary? CTraderMetrics { get; init; }
}

/// <summary>A sleeve's state while a job runs and after: done or not, and both sides' return and drawdown.</summary>
public sealed record PortfolioCTraderSleeveState
{
    public string StrategyId { get; init; } = string.Empty;
    public string StrategyType { get; init; } = string.Empty;
    public double Weight { get; init; }
    public PortfolioJobStatus Status { get; init; }
    public bool Reused { get; init; }
    public decimal? WelvoroReturnPct { get; init; }
    public decimal? CTraderReturnPct { get; init; }
    public decimal? WelvoroDrawdownPct { get; init; }
    public decimal? CTraderDrawdownPct { get; init; }
}

/// <summary>
/// A start of a cTrader portfolio optimization: the completed portfolio run and its candidate whose
/// sleeves are backtested in cTrader, where the compiled algos (one StrategyType.algo a strategy)
/// and the backtest producer (a local program or an HTTP sidecar) are, and the account they run on.
/// </summary>
public sealed record PortfolioCTraderOptimizationRequest
{
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public string DataMode { get; init; } = string.Empty;
    public string CTraderAlgosRoot { get; init; } = string.Empty;
    public string CTraderBacktestProducer { get; init; } = string.Empty;
    public int TimeoutSeconds { get; init; } = 3600;
    public bool ReuseExistingBacktests { get; init; }
    public string? ExistingBacktestsRoot { get; init; }
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string BrokerId { get; init; } = string.Empty;
    public string BrokerAccountId { get; init; } = string.Empty;
    public string AccountCurrency { get; init; } = string.Empty;
    public decimal? SpreadPips { get; init; }
    public decimal CommissionRate { get; init; }
}

/// <summary>The request as a job recorded it, with the backtest producer it resolved to.</summary>
public sealed record PortfolioCTraderOptimizationRecordedRequest
{
    public PortfolioCTraderOptimizationRequest Request { get; init; } = new();
    public CTraderBacktestProducerIdentity Producer { get; init; } = new();
}

/// <summary>The answer to a start: the new job and the source it reads.</summary>
public sealed record PortfolioCTraderOptimizationStartResponse
{
    public string Id { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public int TotalStrategies { get; init; }
}
