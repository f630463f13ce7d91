namespace WELVORO.Algorithms;

/// <summary>
/// Optional per-run taxonomy + unsubscribe hint for a live alert algorithm.
/// LiveStart requests it on the algorithm thread after OnInitialize.
/// </summary>
public interface ILiveAlertSource
{
    /// <summary>
    /// JSON fragment matching pm-soldanix-matrix-engine AlertDescription:
    /// {"alert_type","strategy_identifier","description","unsubscribe_path"}.
    /// Return null to let the host use built-in defaults.
    /// </summary>
    string? AlertDescription { get; }
}
