/*
 * Forwards cTrader symbol queries to CTraderAssetClassRules and builds Symbol values tagged with
 * the CTrader market.
 */
namespace App.Trading;

using WELVORO.Core.Models;

/// <summary>Maps a cTrader raw symbol string to its <see cref="AssetClass"/>.</summary>
internal static class CTraderSymbolRules
{
    public static AssetClass DetermineAssetClass(string symbol) => CTraderAssetClassRules.Determine(symbol);

    /// <summary>
    /// The stored name is trimmed and upper-cased, but the asset class is determined from the
    /// untrimmed input.
    /// </summary>
    public static Symbol CreateSymbol(string symbol) => new(symbol.Trim().ToUpperInvariant(), DetermineAssetClass(symbol), Market.CTrader);

    public static bool IsCrypto(string symbol) => CTraderAssetClassRules.IsCrypto(symbol);
    internal static string GetRootName(string symbol) => CTraderAssetClassRules.RootName(symbol);
}
