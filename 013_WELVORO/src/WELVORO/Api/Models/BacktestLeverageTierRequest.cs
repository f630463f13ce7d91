namespace WELVORO.Api.Models;

/// <summary>One tier of a margin schedule's leverage.</summary>
public sealed record BacktestLeverageTierRequest;
