namespace WELVORO.Api.Models;

/// <summary>One trade of a portfolio candidate's strategies, as the candidate's trade page lists it.</summary>
public sealed class PortfolioCandidateTradeDto
{
    public long Index { get; init; }
    public string? StrategyInstance { get; init; }
    public string? StrategyInstanceId { get; init; }
    public string? StrategyType { get; init; }
    public string? Side { get; init; }
    public DateTime EntryTime { get; init; }
    public DateTime? ExitTime { get; init; }
    public long? DurationMilliseconds { get; init; }
    public decimal? NetReturn { get; init; }
    public decimal? NetPnL { get; init; }
    public decimal? AccountEquityAfter { get; init; }
    public decimal Volume { get; init; }
    public decimal EntryPrice { get; init; }
    public decimal? ExitPrice { get; init; }
    public string? Duration { get; init; }
    public string? EntryReason { get; init; }
    public string? ExitReason { get; init; }
}

/// <summary>A page of a portfolio candidate's trades for one instrument.</summary>
public sealed class PortfolioCandidateTradePageResponse
{
    public string JobId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public string InstrumentKey { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
    public List<PortfolioCandidateTradeDto> Trades { get; init; } = [];
}

/// <summary>A page of a portfolio candidate's source orders for one instrument, in one scope.</summary>
public sealed class PortfolioCandidateBacktestPageResponse
{
    public string JobId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public string InstrumentKey { get; init; } = string.Empty;
    public string Scope { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
    public List<BacktestOrderDto> Orders { get; init; } = [];
}

/// <summary>A page of a portfolio candidate's source orders for one instrument.</summary>
public sealed class PortfolioCandidateOrderPageResponse
{
    public string JobId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public string InstrumentKey { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
    public List<BacktestOrderDto> Orders { get; init; } = [];
}

/// <summary>
/// One strategy's weights across a job's first stored candidates, each beside that candidate's
/// fitness: how the score moves with the strategy's weight.
/// </summary>
public sealed class StrategySensitivityPointResponse
{
    public string StrategyId { get; init; } = string.Empty;
    public List<double> Weights { get; init; } = [];
    public List<double> FitnessScores { get; init; } = [];
}
