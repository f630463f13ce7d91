namespace WELVORO.Api.Models;

/// <summary>The market data a backtest run depended on, as its run manifest records it.</summary>
public sealed record BacktestMarketDataDependencyFingerprint;
