namespace WELVORO.Core.LiveBroker;

/// <summary>Where Alpaca market-data state is kept inside the data folder.</summary>
public static class AlpacaMarketData
{
    /// <summary>Folder of the operator's feed selection.</summary>
    public const string SelectionDirectory = "alpaca";
}
