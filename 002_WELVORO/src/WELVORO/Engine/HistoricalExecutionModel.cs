namespace WELVORO.Engine;

/// <summary>
/// Names of the historical execution modes and of the missing-quote policy that only the
/// trade-bar quote mode accepts.
/// </summary>
public static class HistoricalExecutionModel
{
    public const string FillOnRuntimeQuote = "FillOnRuntimeQuote";
    public const string TradeBarsWithQuoteExecution = "TradeBarsWithQuoteExecution";
    public const string SkipOrderOnMissingQuote = "SkipOrderOnMissingQuote";
}
