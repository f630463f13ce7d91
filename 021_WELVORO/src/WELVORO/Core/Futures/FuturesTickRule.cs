namespace WELVORO.Core.Futures
{
    /// <summary>
    /// Variable-tick-size rule: contracts whose tick grid changes with price level.
    /// </summary>
    public sealed record FuturesTickRule(decimal FromPrice, decimal TickSize);
}
