/*
 * Lists the price feed types: candlestick, Renko and Heikin-Ashi charting.
 */
namespace WELVORO.Engine;

public enum PriceFeedType
{
    Candlestick,
    Renko,
    HeikinAshi
}
