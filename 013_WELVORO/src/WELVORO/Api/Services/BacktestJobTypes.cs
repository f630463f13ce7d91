namespace WELVORO.Api.Services;

/// <summary>The job types the remote job tracker records; a backtest's is compared in any letter case.</summary>
public static class BacktestJobTypes
{
    public const string Backtest = "backtest";
}

/// <summary>The defaults of a backtest simulating a cTrader account: its instruments' data feed.</summary>
public static class CTraderSimulationDefaults
{
    public const string BrokerCode = LiveBrokerIds.CTrader;
}
