namespace WELVORO.Api.Models;

/// <summary>The trades of one instrument of a stored backtest in a UTC range, at most Limit of them; Truncated when more were there.</summary>
public sealed record BacktestTradeMarkerPageResponse
{
    public string InstrumentId { get; init; } = string.Empty;
    public DateTime FromUtc { get; init; }
    public DateTime ToUtc { get; init; }
    public int Limit { get; init; }
    public bool Truncated { get; init; }
    public List<TradeDto> Trades { get; init; } = [];
}
