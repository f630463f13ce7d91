using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Endpoints;

/// <summary>The provider ids the data routes of each broker's protocols store under.</summary>
public static class BrokerProtocols
{
    public static class Alpaca
    {
        public const string Stock = TradingVenueIds.Alpaca;
        public const string Crypto = TradingVenueIds.AlpacaCrypto;
    }
}
