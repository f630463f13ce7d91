namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Asset-class folder names under the data folder, as DataPathResolver writes them.
/// </summary>
public static class AssetClasses
{
    public const string Equities = "Cash";
    public const string Crypto = "Crypto";
    public const string Futures = "Futures";
}
