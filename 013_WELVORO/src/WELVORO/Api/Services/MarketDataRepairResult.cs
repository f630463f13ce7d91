namespace WELVORO.Api.Services;

/// <summary>What a repair attempt reports: Succeeded (then verified), Retrying, Failed or Abandoned, with its reason.</summary>
public sealed record MarketDataRepairResult(MarketDataRepairStatus Status, string? Reason = null);
