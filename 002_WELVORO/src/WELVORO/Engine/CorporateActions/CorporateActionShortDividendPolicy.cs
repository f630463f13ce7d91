namespace WELVORO.Engine.CorporateActions;

/// <summary>
/// How a short position is charged for a dividend going ex.
/// </summary>
public enum CorporateActionShortDividendPolicy
{
    /// <summary>
    /// Zero, so a policy left unset reads as Unspecified rather than as a concrete treatment.
    /// </summary>
    Unspecified = 0,
    GrossDividendDebit = 1,
    BrokerPaymentInLieu = 2
}
