namespace WELVORO.Api.Simulation;

/// <summary>The order scopes of a stored backtest's order pages.</summary>
public static class BacktestResultSerializer
{
    public const string AllScope = "all";
    public const string FilledScope = "filled";

    /// <summary>
    /// A blank scope is all orders; otherwise all or filled, in any case. Another scope throws
    /// ArgumentException.
    /// </summary>
    public static string NormalizeScope(string? scope)
    {
        var normalized = string.IsNullOrWhiteSpace(scope) ? AllScope : scope.Trim().ToLowerInvariant();
        return normalized is AllScope or FilledScope
            ? normalized
            : throw new ArgumentException("The order scope " + scope + " is not all or filled.", nameof(scope));
    }
}
