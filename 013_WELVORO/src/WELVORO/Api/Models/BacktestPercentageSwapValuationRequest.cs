namespace WELVORO.Api.Models;

/// <summary>How an execution account values percentage swaps; its settings are read where the engine applies them.</summary>
public sealed record BacktestPercentageSwapValuationRequest;
