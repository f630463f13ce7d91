using WELVORO.Core.LiveBroker;

namespace App.Datafeeds;

/// <summary>The feed ids that a history source tells apart within its venue.</summary>
internal static class FeedIds
{
    public const string BinanceFutures = "binance-futures";
    public const string InteractiveBrokersCrypto = TradingVenueIds.InteractiveBrokersCrypto;
}
