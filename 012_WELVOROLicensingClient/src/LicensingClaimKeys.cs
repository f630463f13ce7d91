namespace WELVORO.Licensing.Client;

/// <summary>
/// Names of the entitlement claims and limits that a licence payload carries and a native licence
/// proof copies.
/// </summary>
public static class LicensingClaimKeys
{
    public const string NativeEngineAccess = "native_engine";
    public const string BacktestAccess = "backtest";
    public const string OptimizationAccess = "optimization";
    public const string PortfolioBacktestAccess = "portfolio_backtest";
    public const string PortfolioOptimizationAccess = "portfolio_optimization";
    public const string OfflineExecutionAccess = "offline_execution";
    public const string LiveTradingAccess = "live_trading";
    public const string MaxConcurrentSessions = "max_concurrent_sessions";
    public const string MaxOptimizationPopulation = "max_optimization_population";

    public static class RuntimeLimits
    {
        public const string MaxPortfolioOptimizationPopulation = "max_portfolio_optimization_population";
    }
}
