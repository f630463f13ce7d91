namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Provider identifiers as broker symbol keys and the cTrader venue support compare them, after
/// <see cref="TradingVenueIds.TryNormalize"/>; the shared ones are the trading venue ids.
/// </summary>
public static class ProviderIds
{
    public const string CTrader = TradingVenueIds.CTrader;
    public const string CTraderOpenApi = TradingVenueIds.CTrader;
    public const string CTraderReplica = TradingVenueIds.CTraderReplica;
    public const string InteractiveBrokers = TradingVenueIds.InteractiveBrokers;
    public const string InteractiveBrokersReplica = "interactivebrokers-replica";
    public const string Massive = TradingVenueIds.Massive;
    public const string Tradovate = "tradovate";
    public const string TradovateReplica = "tradovate-replica";
    public const string Paper = "paper";
}
