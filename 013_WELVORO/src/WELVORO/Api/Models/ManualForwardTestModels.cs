using WELVORO.Api.Services;

namespace WELVORO.Api.Models;

/// <summary>Manual forward-test report: the session's signals and trades, their statistics per strategy, and a summary text.</summary>
public sealed record ManualForwardReportResponse(
    string SessionId,
    long Sequence,
    string Title,
    string Status,
    long TotalSignals,
    int SignalsIncluded,
    int SignalCapacity,
    bool SignalHistoryComplete,
    DateTime? FirstSignalUtc,
    DateTime? LastSignalUtc,
    ManualForwardTradeStatistics Overall,
    IReadOnlyList<ManualForwardAttributedTrade> Trades,
    IReadOnlyList<ManualForwardStrategyStatistics> StrategyStatistics,
    ManualForwardAccountSnapshot Account,
    string SummaryText);

/// <summary>Trade counters over closed trades; the nullable figures are null when no closed trade, or no loss, makes them.</summary>
public sealed record ManualForwardTradeStatistics(
    int TotalTrades,
    int WinningTrades,
    decimal NetPnl,
    decimal AdjustedNetPnl,
    decimal? BestTradePnl,
    decimal? WorstTradePnl,
    long? AverageDurationSeconds,
    decimal? ProfitFactor,
    decimal? WinRatePct);

/// <summary>A simulated trade plus the nearest forward-test signal before it and the kinds of its entry and exit orders.</summary>
public sealed record ManualForwardAttributedTrade(
    TradeDto Trade,
    ManualForwardSignalDto? NearestSignal,
    string? EntryOrderType,
    string? ExitOrderType)
{
    public decimal Pnl => Trade.Pnl;

    /// <summary>The price move in the trade's favour; null while it is open.</summary>
    public decimal? Points => Trade.ExitPrice is decimal exit
        ? (ManualForwardReportBuilder.IsBuy(Trade) ? exit - Trade.EntryPrice : Trade.EntryPrice - exit)
        : null;

    public long? DurationSeconds => Trade.DurationSeconds;

    /// <summary>How the trade closed: by its stop (STP), a limit (LMT) or at market (MKT).</summary>
    public string? ExitReason => ExitOrderType;
}

/// <summary>Per-strategy trades and signals.</summary>
public sealed record ManualForwardStrategyStatistics(
    string StrategyId,
    string Name,
    string Description,
    int TradeCount,
    int WinningTrades,
    decimal NetPnl,
    long SignalCount);
