using WELVORO.Core.LiveBroker;

namespace WELVORO.Core;

/// <summary>
/// Broker identifiers that execution account profiles are checked against.
/// </summary>
public static class ExecutionAccountProfileValidator
{
    public const string MEXCBrokerId = "mexc";
    public const string AlpacaBrokerId = TradingVenueIds.Alpaca;
}
