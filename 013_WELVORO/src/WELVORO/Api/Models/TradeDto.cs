namespace WELVORO.Api.Models;

/// <summary>
/// One trade of a backtest result: an entry and, once closed, its exit, with its profit in the
/// execution account's currency and in the portfolio's reporting currency.
/// </summary>
public sealed class TradeDto
{
    public long Id { get; init; }
    public string? InstrumentId { get; init; }
    public string? ExecutionAccountId { get; init; }
    public string? AccountCurrency { get; init; }
    public string? ReportingCurrency { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public DateTime EntryTime { get; init; }
    public decimal EntryPrice { get; init; }
    public DateTime? ExitTime { get; init; }
    public decimal? ExitPrice { get; init; }
    public decimal Quantity { get; init; }
    public decimal? GrossProfitAccountCurrency { get; init; }
    public decimal CommissionAccountCurrency { get; init; }
    public decimal SwapAccountCurrency { get; init; }
    public decimal? NetProfitAccountCurrency { get; init; }
    public decimal? GrossProfitReportingCurrency { get; init; }
    public decimal CommissionReportingCurrency { get; init; }
    public decimal SwapReportingCurrency { get; init; }
    public decimal? NetProfitReportingCurrency { get; init; }
    public bool IsOpen { get; init; }
    public string? FuturesContract { get; init; }
    public decimal? ChartEntryPrice { get; init; }
    public decimal? ChartExitPrice { get; init; }
    public bool IsRollLeg { get; init; }
    public long? RollGroupId { get; init; }
    public string? StrategyId { get; init; }
    public decimal Pnl { get; init; }
    public decimal AdjustedPnl { get; init; }
    public long? DurationSeconds { get; init; }
    public string? EntryOrderId { get; init; }
    public string? ExitOrderId { get; init; }
    public List<ExternalOrderId> ExternalIds { get; init; } = [];

    /// <summary>The trade's time as the ledger readers key it: its entry time.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime TimestampUtc => EntryTime;

    /// <summary>The trade's id as the ledger readers order by it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long TradeId => Id;
}

/// <summary>An id a venue gave one of the trade's orders.</summary>
public sealed record ExternalOrderId(ExternalOrderIdType Type, string Value);

public enum ExternalOrderIdType
{
    PendingOrderId
}
