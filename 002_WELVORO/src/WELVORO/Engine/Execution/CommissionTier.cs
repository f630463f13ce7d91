namespace WELVORO.Engine.Execution;

/// <summary>One breakpoint in a commission schedule: trade value up to <see cref="UpToBasis"/> uses <see cref="Rate"/>.</summary>
public sealed record CommissionTier(decimal UpToBasis, decimal Rate);
