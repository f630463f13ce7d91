namespace WELVORO.Api.Models;

/// <summary>A backtest job's state as a worker reports it; no caller reads a member of it.</summary>
public sealed record BacktestStatusResponse;
