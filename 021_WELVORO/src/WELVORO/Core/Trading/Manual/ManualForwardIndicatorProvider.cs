namespace WELVORO.Core.Trading.Manual;

/// <summary>Names the indicator series a manual-forward chart shows when no strategy of a session is chosen.</summary>
public static class ManualForwardIndicatorProvider
{
    /// <summary>The strategy id an indicators response carries when its request names none: the hand-traded chart.</summary>
    public const string StrategyId = "manual";
}
