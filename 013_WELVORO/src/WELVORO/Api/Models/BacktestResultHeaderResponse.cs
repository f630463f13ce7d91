namespace WELVORO.Api.Models;

/// <summary>A stored backtest result without its trades and orders, with their counts and the ledger contract it was written under.</summary>
public sealed class BacktestResultHeaderResponse
{
    public BacktestResultResponse Header { get; init; } = new();
    public string LedgerContract { get; init; } = string.Empty;
    public int TradeCount { get; init; }
    public int OrderCount { get; init; }
}
