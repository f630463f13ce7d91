namespace WELVORO.Simulation.Corporate;

/// <summary>
/// The names a backtest request gives its corporate-action policy, and their defaults.
/// </summary>
public static class BacktestCorporateActionPolicy
{
    public const string CurrentVersion = "1";
    public const string IbkrPaperBroker = "ibkr-paper";
}

public static class CorporateActionFractionalSharePolicy
{
    public const string LinearAdjustment = "LinearAdjustment";
}

public static class CorporateActionShortDividendPolicy
{
    public const string AutomaticContinuation = "AutomaticContinuation";
}

public static class CorporateActionOpenOrderPolicy
{
    public const string Ignore = "Ignore";
}

public static class DividendWithholdingPolicy
{
    public const string GrossIncome = "GrossIncome";
}
