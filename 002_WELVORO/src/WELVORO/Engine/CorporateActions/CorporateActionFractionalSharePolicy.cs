namespace WELVORO.Engine.CorporateActions;

/// <summary>
/// How fractional shares produced by a corporate action are handled.
/// </summary>
public enum CorporateActionFractionalSharePolicy
{
    /// <summary>
    /// Zero, so an unset fractional-share policy reads as Unspecified, not as a concrete treatment.
    /// </summary>
    Unspecified = 0,
    RetainFractionalShares = 1,
    CashInLieu = 2
}
