using WELVORO.Core.LiveBroker;

namespace WELVORO.Core.Security;

/// <summary>Providers whose API key pairs the credential vault stores.</summary>
public static class BrokerCredentialProviders
{
    public const string Alpaca = TradingVenueIds.Alpaca;
    public const string AlpacaCrypto = TradingVenueIds.AlpacaCrypto;
    public const string Binance = TradingVenueIds.Binance;
}
