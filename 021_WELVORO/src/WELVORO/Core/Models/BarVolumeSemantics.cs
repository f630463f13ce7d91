
namespace WELVORO.Core.Models;

/// <summary>
/// Resolves the volume meaning for a symbol.
/// Equities and futures carry traded quantity.
/// Crypto venues such as Binance carry traded base-asset volume as quantity.
/// Forex and CFD feeds carry tick counts.
/// </summary>
public static class BarVolumeSemantics
{
    /// <summary>
    /// Returns the volume semantics for the instrument.
    /// </summary>
    public static BarVolumeKind ResolveKind(Symbol symbol)
    {
        // Only equity and future on InteractiveBrokers count as traded quantity; other asset
        // classes there, and any unlisted market, resolve to Unknown. CTrader always means tick
        // count.
        return symbol.Market switch
        {
            Market.Binance or Market.Coinbase or Market.Alpaca or Market.Massive or Market.Rithmic or Market.AlpacaCrypto or Market.InteractiveBrokersCrypto or Market.Cqg =>
                BarVolumeKind.TradedQuantity,
            Market.InteractiveBrokers => symbol.AssetClass switch
            {
                AssetClass.Equity or AssetClass.Future => BarVolumeKind.TradedQuantity,
                _ => BarVolumeKind.Unknown
            },
            Market.CTrader => BarVolumeKind.TickCount,
            _ => BarVolumeKind.Unknown
        };
    }
}
