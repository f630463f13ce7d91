namespace WELVORO.Api.Services;

/// <summary>
/// Computes which provider bar sets a planned or adhoc optimization's selected strategies/indicators declare.
/// </summary>
public static class OptimizationDeclarationDataSyncPlan
{
    /// <summary>
    /// Record equality compares every field, so plans differing only in range, policy or flags give
    /// distinct keys.
    /// </summary>
    private sealed record PlanKey(
        string? Provider,
        string Timeframe,
        string Category,
        string? AssetClass,
        string Symbol,
        string? StartUtc,
        string? EndUtc,
        WELVORO.Api.Models.BacktestCorporateActionPolicyRequest CorporateActionPolicy,
        bool UseAdjustedCloseForBrokerAction,
        int? MassiveStockSplitReadinessThreshold,
        bool AmbiguousFastForward);
}
