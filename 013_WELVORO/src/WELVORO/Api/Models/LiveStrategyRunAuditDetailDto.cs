namespace WELVORO.Api.Models;

/// <summary>
/// A strategy run with its trade events and cumulative result.
/// </summary>
public sealed class LiveStrategyRunAuditDetailDto
{
    public LiveStrategyRunAuditDto StrategyRun { get; init; } = new();
    public IReadOnlyList<LiveTradeAuditEventDto> TradeEvents { get; init; } = [];
    public IReadOnlyList<decimal> CumulativePnl { get; init; } = [];
}
