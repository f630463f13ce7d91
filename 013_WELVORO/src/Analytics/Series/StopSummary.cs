/*
 * Turns a finished backtest result into a failure message by checking, in a fixed order, for an
 * early stop, an account stop-out, non-positive final equity and then any order with
 * System_Aborted status, where the first match wins.
 */
namespace Analytics.Series;

internal static class StopSummary
{
    public static bool TryDescribeStop(WELVORO.Engine.BacktestResult result, out string failureMessage)
    {
        // Stays empty whenever the method returns false.
        failureMessage = string.Empty;
        if (result.StoppedEarly)
        {
            var stopReason = string.IsNullOrWhiteSpace(result.StopReason)
                ? "stopped early"
                : result.StopReason.Trim();
            failureMessage = $"Backtest terminated early: {stopReason}";
            return true;
        }
        if (result.StoppedOut)
        {
            failureMessage = "Backtest hit account stop-out before the configured range completed.";
            return true;
        }
        if (result.FinalEquity <= 0m)
        {
            failureMessage = $"Backtest completed with non-positive final equity ({result.FinalEquity:0.00}).";
            return true;
        }
        // The status enum is matched by its name, ignoring case.
        if (result.Orders.Any(order => string.Equals(order.Status.ToString(), "System_Aborted", StringComparison.OrdinalIgnoreCase)))
        {
            failureMessage = "Backtest aborted after repeated simulated provider failures.";
            return true;
        }

        return false;
    }
}
