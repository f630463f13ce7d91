/*
 * Holds a backtest's full result as plain properties, with no logic. Most lists start out empty,
 * while Warnings and the artifact members may be null. Several JsonElement members carry payload
 * as stored, without a typed model. Bars, ChartDrawings and ChartIndicators have setters, so they
 * can be replaced or cleared after the object is built; every other member is init-only.
 */
using System.Text.Json;
using WELVORO.Data.Loading;
using WELVORO.Engine;

namespace WELVORO.Api.Models;

/// <summary>
/// A backtest's result as the API serves and stores it: the run's request fields, its figures,
/// trades, orders and equity curve, and the audits the engine produced.
/// </summary>
public sealed class BacktestResultResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string Algorithm { get; init; } = string.Empty;
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = [];
    public List<BacktestMarginScheduleRequest>? MarginSchedules { get; init; }
    /// <summary>
    /// Defaults to "Native", unlike BacktestHistoryEntry, whose default is an empty string.
    /// </summary>
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public List<BacktestExecutionAccountResult> ExecutionAccountResults { get; init; } = [];
    public Dictionary<string, object>? Parameters { get; init; }
    public string? Folder { get; init; }
    public BacktestRunManifest? RunManifest { get; init; }
    public HistoricalQuoteExecutionAudit? HistoricalQuoteExecutionAudit { get; init; }
    public List<TickQuoteQualityAudit> TickQuoteQuality { get; init; } = [];
    public List<RecordedQuoteScenarioAudit> RecordedQuoteScenarioAudits { get; init; } = [];
    public List<PercentageSwapValuationAudit> PercentageSwapValuationAudits { get; init; } = [];
    public TerminalPositionAudit? TerminalPositionAudit { get; init; }
    public List<HistoricalQuoteWindowAudit> HistoricalQuoteWindows { get; init; } = [];
    public List<MarketDepthReplayStatistics> MarketDepthReplay { get; init; } = [];
    public List<ContinuousFuturesRollRecord> ContinuousFuturesRolls { get; init; } = [];
    /// <summary>
    /// Unlike the audit lists, Warnings starts out null rather than empty.
    /// </summary>
    public List<string>? Warnings { get; init; }
    public DateTime BacktestStartDate { get; init; }
    public DateTime BacktestEndDate { get; init; }
    public decimal StartingEquity { get; init; }
    public decimal FinalEquity { get; init; }
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public BacktestCapitalUsageMetrics? CapitalUsageMetrics { get; init; }
    public decimal MaxPositiveEquityDelta { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal TotalSwaps { get; init; }
    public decimal LongSwaps { get; init; }
    public decimal ShortSwaps { get; init; }
    public int TotalTrades { get; init; }
    public int WinningTrades { get; init; }
    public int LosingTrades { get; init; }
    public decimal WinRate { get; init; }
    public decimal AverageWin { get; init; }
    public decimal AverageLoss { get; init; }
    /// <summary>
    /// Always holds a decimal here, while BacktestHistoryEntry keeps ProfitFactor nullable.
    /// </summary>
    public decimal ProfitFactor { get; init; }
    public bool StoppedEarly { get; init; }
    public string? StopReason { get; init; }
    public DateTime? StoppedAt { get; init; }
    /// <summary>
    /// Orders, Trades and EquityCurve start out empty, so a result built without them serializes
    /// empty lists, not nulls.
    /// </summary>
    public List<BacktestOrderDto> Orders { get; init; } = [];
    public List<TradeDto> Trades { get; init; } = [];
    public List<EquityPointDto> EquityCurve { get; init; } = [];
    public List<CommissionSettlementDto> CommissionSettlements { get; init; } = [];
    public List<CorporateActionLedgerEntryDto> CorporateActions { get; init; } = [];
    public string? RunningOn { get; init; }
    public string? RemoteJobId { get; init; }

    // Members the result artifact keeps or drops by name; their content is carried as stored.
    public List<BarDto>? Bars { get; set; }
    /// <summary>
    /// A JsonElement keeps the stored JSON as it is, so its shape is checked nowhere in this type.
    /// </summary>
    public JsonElement? CompactTrades { get; init; }
    public JsonElement? Statistics { get; init; }
    /// <summary>
    /// Like Bars, this member and the next have setters, so they can be replaced or cleared after
    /// the object is built.
    /// </summary>
    public JsonElement? ChartDrawings { get; set; }
    public JsonElement? ChartIndicators { get; set; }
    /// <summary>
    /// Nullable so that a result without a compact payload can leave the version unset instead of
    /// reporting zero.
    /// </summary>
    public int? CompactPayloadVersion { get; init; }
    public JsonElement? DailyStatistics { get; init; }
    public JsonElement? ShardingPlan { get; init; }
    /// <summary>
    /// These counters are nullable, so an absent figure (null) stays distinct from a real zero.
    /// </summary>
    public int? PartialFillTotal { get; init; }
    public int? PartialFillRecommended { get; init; }
    public int? PartialFillNotUsed { get; init; }
    public int? PartialFillInsufficientLiquidity { get; init; }
    public int? PartialFillsExecuted { get; init; }
    public int? LimitOrdersTotal { get; init; }
    public int? LimitOrdersFilled { get; init; }
    public int? LimitOrdersExpired { get; init; }
    public int? LimitOrdersCancelled { get; init; }
    public int? LimitOrdersWouldBeat { get; init; }
    /// <summary>
    /// The cost totals are nullable for the same reason: null means not reported, and 0 means a
    /// reported zero.
    /// </summary>
    public decimal? SpreadCostTotal { get; init; }
    public decimal? SlippageCostTotal { get; init; }
    public decimal? MarketImpactTotal { get; init; }
    public decimal? TradabilityCostTotal { get; init; }
    public decimal? FundingCostsTotal { get; init; }
    public decimal? AffiliateCashRebatesTotal { get; init; }
    public decimal? ProductManagementTerminatorFees { get; init; }
    /// <summary>
    /// Diagnostics and InstrumentRoutingDiagnostics are raw JSON, kept as stored.
    /// </summary>
    public JsonElement? Diagnostics { get; init; }
    public JsonElement? InstrumentRoutingDiagnostics { get; init; }
}
