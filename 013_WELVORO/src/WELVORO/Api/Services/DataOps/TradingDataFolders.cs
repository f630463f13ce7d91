namespace WELVORO.Api.Services.DataOps;

/// <summary>The asset-class folders of the Data Library, directly under the data folder.</summary>
public static class TradingDataFolders
{
    public const string Forex = "Forex";
    public const string Crypto = "Crypto";
    public const string Stocks = "Stocks";
    public const string Futures = "Futures";
    public const string Options = "Options";
}
