namespace WELVORO.Core.Security;

/// <summary>
/// Built-in credential slots: default, paper and live for Alpaca; live, testnet ("paper", the name
/// BinanceApiConfiguration gives that family) and demo for
/// Binance. Custom slots start with "demo-" or "paper-".
/// </summary>
public static class BrokerCredentialProfiles
{
    public const string AlpacaDefault = "default";
    public const string AlpacaLive = "live";
    public const string Paper = "paper";
    public const string Live = "live";
    public const string Testnet = "paper";
    public const string Demo = "demo";
    public const string PaperSlotPrefix = "paper-";
}
