namespace WELVORO.Api.Models;

/// <summary>A holding's history supplied in place of the stored one.</summary>
public sealed record FactorRiskHoldingHistoryOverride;
