namespace WELVORO.Api.Services;

/// <summary>The trade figures' shared rules, as the portfolio trade pages call them.</summary>
public static class TradeStatisticsService
{
    /// <summary>A strategy type as the trade pages list it: trimmed, blank as null.</summary>
    public static string? NormalizeStrategyType(string? strategyType) =>
        string.IsNullOrWhiteSpace(strategyType) ? null : strategyType.Trim();
}
