using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// One backtest of a batch, as BatchBacktestService reads and writes it: its request, the
/// backtest it ran as and that backtest's state and figures once it has finished.
/// </summary>
public sealed class BacktestJobRecord
{
    public string BatchItemId { get; init; } = string.Empty;
    public int ItemIndex { get; init; }
    public string LocalBacktestId { get; set; } = string.Empty;
    public required BacktestRequest Request { get; init; }
    public BacktestJobStatus Status { get; set; } = BacktestJobStatus.Queued;
    public double ProgressPercent { get; set; }
    public long ProcessedBars { get; set; }
    public long TotalBars { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Error { get; set; }
    public decimal? StartingEquity { get; set; }
    public decimal? FinalEquity { get; set; }
    public decimal? TotalReturnPct { get; set; }
    public decimal? MaxDrawdownPct { get; set; }
    public decimal? TimeWeightedTradeProfit { get; set; }
    public decimal? ProfitFactor { get; set; }
    public decimal? WinRate { get; set; }
    public int? TotalTrades { get; set; }
}
