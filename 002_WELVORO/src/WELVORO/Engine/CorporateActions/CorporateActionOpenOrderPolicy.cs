namespace WELVORO.Engine.CorporateActions;

/// <summary>
/// How open orders are adjusted when a corporate action takes effect.
/// </summary>
public enum CorporateActionOpenOrderPolicy
{
    /// <summary>
    /// Zero, so an unset open-order policy reads as Unspecified rather than as the named rule.
    /// </summary>
    Unspecified = 0,
    FinraRule5330UsEquity = 1
}
