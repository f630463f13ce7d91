using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// As a record, equality compares each property, but the list properties compare by reference, so
/// two results with equal list contents are unequal unless they share the same instances. A `with`
/// copy also shares the original's lists.
/// </summary>
public sealed record BacktestResult
{
    /// <summary>
    /// Nullable audits have no default and stay null when the producer does not set them.
    /// </summary>
    public BacktestCapitalUsageMetrics? CapitalUsageMetrics { get; init; }
    public HistoricalQuoteExecutionAudit? HistoricalQuoteExecutionAudit { get; init; }
    /// <summary>
    /// Optional collections default to an empty array rather than null, so consumers can enumerate
    /// them without a null check when they are left unset.
    /// </summary>
    public IReadOnlyList<HistoricalQuoteWindowAudit> HistoricalQuoteWindows { get; init; } = Array.Empty<HistoricalQuoteWindowAudit>();
    /// <summary>
    /// Every required member must appear in the object initializer or the compiler rejects it, so
    /// the period, equities and headline statistics are always set explicitly.
    /// </summary>
    public required DateTime StartDate { get; init; }
    public required DateTime EndDate { get; init; }
    public required decimal StartingEquity { get; init; }
    public required decimal FinalEquity { get; init; }
    public required decimal TotalReturnPct { get; init; }
    public required decimal MaxDrawdownPct { get; init; }
    /// <summary>
    /// These two values are not required and default to zero when left unset, so a zero here cannot
    /// be told apart from a value that was never supplied.
    /// </summary>
    public decimal MaxPositiveEquityDelta { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public required int TotalTrades { get; init; }
    public required int WinningTrades { get; init; }
    public required int LosingTrades { get; init; }
    public required decimal WinRate { get; init; }
    public required decimal AverageWin { get; init; }
    public required decimal AverageLoss { get; init; }
    public required decimal ProfitFactor { get; init; }
    /// <summary>
    /// Trades, orders and the equity curve are required and have no empty-array default, unlike the
    /// optional collections below.
    /// </summary>
    public required IReadOnlyList<Trade> Trades { get; init; }
    public required IReadOnlyList<Order> Orders { get; init; }
    public required IReadOnlyList<EquityPoint> EquityCurve { get; init; }
    public IReadOnlyList<BacktestExecutionAccountResult> ExecutionAccounts { get; init; } = Array.Empty<BacktestExecutionAccountResult>();
    public IReadOnlyList<CommissionSettlement> CommissionSettlements { get; init; } = Array.Empty<CommissionSettlement>();
    public IReadOnlyList<CorporateActionLedgerEntry> CorporateActions { get; init; } = Array.Empty<CorporateActionLedgerEntry>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<TickQuoteQualityAudit> TickQuoteQuality { get; init; } = Array.Empty<TickQuoteQualityAudit>();
    public IReadOnlyList<RecordedQuoteScenarioAudit> RecordedQuoteScenarioAudits { get; init; } = Array.Empty<RecordedQuoteScenarioAudit>();
    public IReadOnlyList<PercentageSwapValuationAudit> PercentageSwapValuationAudits { get; init; } = Array.Empty<PercentageSwapValuationAudit>();
    public TerminalPositionAudit? TerminalPositionAudit { get; init; }

    /// <summary>Market-depth replay statistics. Empty when depth replay was not exercised.</summary>
    public IReadOnlyList<MarketDepthReplayStatistics> MarketDepthReplay { get; init; } = Array.Empty<MarketDepthReplayStatistics>();

    /// <summary>Continuous-futures roll events consumed during the run. Empty for non-CFD backtests.</summary>
    public IReadOnlyList<ContinuousFuturesRollRecord> ContinuousFuturesRolls { get; init; } = Array.Empty<ContinuousFuturesRollRecord>();

    /// <summary>Per-request diagnostics produced when continuous-futures auto-roll ran. Null when auto-roll did not run.</summary>
    public ContinuousFuturesAutoRollResolution? ContinuousFuturesAutoRoll { get; init; }

    /// <summary>Non-fatal warnings surfaced while resolving continuous-futures roll events. Empty when no resolution warnings exist.</summary>
    public IReadOnlyList<string> ContinuousFuturesWarnings { get; init; } = Array.Empty<string>();

    /// <summary>Total absolute swap cost charged across the run. The per-direction breakdown is tracked via <see cref="LongSwaps"/> and <see cref="ShortSwaps"/>. Zero when no overnight holds accrued any swap.</summary>
    public decimal TotalSwaps { get; init; }

    /// <summary>Absolute swap cost charged on long positions.</summary>
    public decimal LongSwaps { get; init; }

    /// <summary>Absolute swap cost charged on short positions. See <see cref="LongSwaps"/>.</summary>
    public decimal ShortSwaps { get; init; }

    /// <summary>Which algorithm-dispatch surface the engine resolved for this run.</summary>
    public required AlgorithmDispatchMode AlgorithmDispatchMode { get; init; }

    /// <summary>Observed engine accounting mode. <see cref="PositionAccountingMode.Hedging"/> indicates the run exercised the parallel-fill path; <see cref="PositionAccountingMode.Netting"/> indicates the single-position aggregation path. <see cref="PositionAccountingMode.Unknown"/> signals that no accounting mode was observed.</summary>
    public PositionAccountingMode AccountingMode { get; init; }

    /// <summary>Set when the backtest ended because the strategy requested a stop rather than completing successfully. False on full-completion runs.</summary>
    public bool StoppedEarly { get; init; }

    /// <summary>Reason text captured when the strategy reported a stop; null when the run completed normally or no reason text was attached.</summary>
    public string? StopReason { get; init; }

    /// <summary>Simulation time at which the strategy reported a stop. Populated alongside <see cref="StoppedEarly"/>. Null when the run completed normally.</summary>
    public DateTime? StoppedAt { get; init; }

    /// <summary>Set when at least one of the run's positions closed through a Stop or Trailing-Stop exit event. False on stop-free runs.</summary>
    public bool StoppedOut { get; init; }
}
