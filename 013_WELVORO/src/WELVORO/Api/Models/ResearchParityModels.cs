namespace WELVORO.Api.Models;

// The research parity answers that ResearchParityService builds and ResearchParityEndpoints
// hands back.

/// <summary>One side of a comparison: a stored backtest's figures, or buy-and-hold over its primary instrument's bars.</summary>
public sealed record ResearchComparisonSide(
    string Id,
    decimal StartingEquity,
    decimal FinalEquity,
    decimal TotalReturnPct,
    decimal? MaxDrawdownPct,
    int TotalTrades);

/// <summary>An optimization against a candidate, in one reporting currency; a gap is relative to the candidate's value.</summary>
public sealed record ResearchComparisonResponse(
    string ReportingCurrency,
    ResearchComparisonSide Optimization,
    ResearchComparisonSide Candidate,
    double? ReturnGapPct,
    double? FinalEquityGapPct);

/// <summary>A versioned report of one stored backtest: its figures and its trade statistics.</summary>
public sealed record ResearchReportResponse(
    int SchemaVersion,
    string BacktestId,
    string Algorithm,
    string ReportingCurrency,
    DateTime BacktestStartDate,
    DateTime BacktestEndDate,
    ResearchComparisonSide Summary,
    BacktestTradeStatsResponse TradeStats);

/// <summary>A walk-forward's windows, normalized for the research view, and where the analysis came from.</summary>
public sealed record WalkForwardAnalysisResponse(
    string JobId,
    string Source,
    List<WalkForwardAnalysisWindow> Windows);

/// <summary>The summary of a set of batch entries; Entries are ordered by return, best first.</summary>
public sealed record ResearchBatchAnalysisResponse(
    int TotalEntries,
    int CompletedEntries,
    int FailedEntries,
    decimal? AverageReturnPct,
    List<BatchBacktestItemStatus> Entries);

/// <summary>A result's trades and the largest quantity the market is taken to fill for one trade.</summary>
public sealed record ResearchLiquidityCopyRequest(List<TradeDto>? Trades, decimal MaxTradeQuantity);

public sealed record ResearchLiquidityCopyResponse(int TotalTrades, int CappedTrades, decimal OriginalPnl, decimal CappedPnl);
