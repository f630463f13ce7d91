namespace WELVORO.Massive;

/// <summary>
/// The provider and transport that a stock flat-file market archive receipt names; a new
/// MassiveMarketArchiveReceipt starts with these values.
/// </summary>
internal static class MassiveStockFlatFilesCatalog
{
    internal const string Provider = "polygon";
    internal const string S3Transport = "flatfiles";
}
