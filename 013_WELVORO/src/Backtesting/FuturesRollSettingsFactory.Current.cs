namespace Backtesting;

internal static partial class FuturesRollSettingsFactory
{
    /// <summary>The plan built from the held configuration's futures-roll section.</summary>
    internal static FuturesAutoRollPlan Current => FromConfiguration(_configuration?.FuturesRoll);
}
