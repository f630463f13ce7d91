namespace WELVORO.Engine.CorporateActions;

/// <summary>
/// How withholding is applied to dividend cash.
/// </summary>
public enum CorporateActionWithholdingPolicy
{
    /// <summary>
    /// Zero, so withholding left unset reads as Unspecified rather than as either concrete choice.
    /// </summary>
    Unspecified = 0,
    GrossNoWithholding = 1,
    BrokerWithholding = 2
}
