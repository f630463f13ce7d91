
namespace WELVORO.Api.Models;

/// <summary>Manual forward-test response with active run config and comparable simulation metrics.</summary>
public sealed record ManualForwardReportResponse(
    string RunId,
    long FromMs,
    string BrokerType,
    string Symbol,
    long ToMs,
    int BotsRun,
    int SignalsLogged,
    bool SignalsIncluded,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    ManualForwardTradeStatistics Overall,
    IReadOnlyList<ManualForwardAttributedTrade> AttributedTrades,
    IReadOnlyList<ManualForwardStrategyStatistics> StrategyStatistics,
    ManualForwardResultsResponse RawResults,
    string Status = "Completed",
    IReadOnlyList<ManualForwardSignalEntry>? Signals = null,
    IReadOnlyList<ManualForwardSignalDecisionDto>? SignalDecisions = null,
    IReadOnlyList<ManualForwardHistoryParticipant>? Participants = null);

/// <summary>Comparable trade counters and percentages derived from the same simulation result as the backtest.</summary>
public sealed record ManualForwardTradeStatistics(
    int TotalTrades,
    int WinningTrades,
    decimal TotalPnl,
    decimal WinRate,
    decimal? ProfitFactor,
    decimal? MaxDrawdown,
    long? AverageDurationSeconds,
    decimal? TotalPoints,
    decimal? AveragePoints);

/// <summary>A simulated trade plus the nearest forward-test signal that triggered it.</summary>
public sealed record ManualForwardAttributedTrade(
    TradeDto Trade,
    decimal Pnl,
    decimal? Points,
    long? DurationSeconds,
    string ExitReason,
    ManualForwardSignalDto? NearestSignal);

/// <summary>Per-bot statistics attributed to simulated trades with matching symbol and bot identity.</summary>
public sealed record ManualForwardStrategyStatistics(
    string BotName,
    string BotId,
    string Symbol,
    long SignalCount,
    int SignalDecisionCount,
    ManualForwardTradeStatistics TradeStatistics);
