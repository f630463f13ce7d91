/*
 * Carries the data for a portfolio backtest. PortfolioSourceTrade wraps one Trade with its
 * instrument, account, broker and reporting-currency details, and StrategyBacktestSlice groups
 * such trades with one strategy's equity curve and summary figures. PreparedPortfolioBacktestData
 * bundles the slices with per-strategy and time-indexed arrays that only code in this assembly can
 * build or read. PortfolioBacktestSliceResult holds the combined metrics, equity and exposure
 * series and the list of constraint violations.
 */
using WELVORO.Optimization.Portfolio;
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

public sealed record PortfolioSourceTrade
{
    public required Trade Trade { get; init; }
    public required string InstrumentId { get; init; }
    public required string InstrumentSymbol { get; init; }
    public required string ExecutionAccountId { get; init; }
    public required string BrokerId { get; init; }
    public required string BrokerAccountId { get; init; }
    public required string ReportingCurrency { get; init; }
    /// <summary>
    /// Both profit figures are optional: when left unset they stay null, which differs from a
    /// reported zero.
    /// </summary>
    public decimal? GrossProfitReportingCurrency { get; init; }
    public decimal? NetProfitReportingCurrency { get; init; }

    /// <summary>
    /// These read through to Trade on every access and have no backing fields, so record equality
    /// and with-copies depend on Trade itself, not on these values.
    /// </summary>
    public long Id => Trade.Id;
    public Symbol Symbol => Trade.Symbol;
    public TradeDirection Direction => Trade.Direction;
    public DateTime EntryTime => Trade.EntryTime;
    public decimal EntryPrice => Trade.EntryPrice;
    public DateTime? ExitTime => Trade.ExitTime;
    public decimal? ExitPrice => Trade.ExitPrice;
    public decimal Quantity => Trade.Quantity;
    public bool IsOpen => Trade.IsOpen;
}

public sealed class StrategyBacktestSlice
{
    public required string StrategyId { get; init; }
    public required decimal StartingEquity { get; init; }
    public required IReadOnlyList<PortfolioEquityPoint> EquityCurve { get; init; }
    public required IReadOnlyList<PortfolioSourceTrade> Trades { get; init; }
    /// <summary>
    /// Unlike the fields above, these figures are not required and default to 0, so an unset metric
    /// reads the same as a real zero.
    /// </summary>
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal WinRate { get; init; }
    public decimal ProfitFactor { get; init; }
    public int TotalTrades { get; init; }
}

public sealed class PortfolioBacktestSliceResult
{
    public required PortfolioMetricsSummary Metrics { get; init; }
    public required PortfolioEquitySeries PortfolioEquity { get; init; }
    public PortfolioExposureSeries? PortfolioExposure { get; init; }
    public required Dictionary<string, StrategyMetricsSummary> PerStrategyMetrics { get; init; }
    public required List<RiskViolation> ConstraintViolations { get; init; }
}

public sealed class PreparedPortfolioBacktestData
{
    /// <summary>
    /// The arrays and lists are stored by reference, not copied, so later changes made by the
    /// caller show through this object.
    /// </summary>
    internal PreparedPortfolioBacktestData(
        IReadOnlyList<StrategyBacktestSlice> slices,
        string[] strategyIds,
        DateTime[] timestamps,
        long[] timestampTicks,
        double[] cumulativeReturns,
        IReadOnlyDictionary<string, IReadOnlyList<PortfolioEquityPoint>> dailyClosesByStrategy)
    {
        Slices = slices;
        StrategyIds = strategyIds;
        Timestamps = timestamps;
        TimestampTicks = timestampTicks;
        CumulativeReturns = cumulativeReturns;
        DailyClosesByStrategy = dailyClosesByStrategy;
    }

    public IReadOnlyList<StrategyBacktestSlice> Slices { get; }
    /// <summary>
    /// Code outside the assembly can see only Slices; these internal arrays are writable by
    /// anything that holds them.
    /// </summary>
    internal string[] StrategyIds { get; }
    internal DateTime[] Timestamps { get; }
    internal long[] TimestampTicks { get; }
    internal double[] CumulativeReturns { get; }
    internal IReadOnlyDictionary<string, IReadOnlyList<PortfolioEquityPoint>> DailyClosesByStrategy { get; }
}
