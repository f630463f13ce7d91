/*
 * Rounds prices to nine decimals, midpoints away from zero.
 */
namespace WELVORO.Core.MarketData;

public static class MarketDepthPrice
{
    public static decimal Normalize(decimal price) =>
        decimal.Round(price, 9, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Casts to decimal, then rounds identically.
    /// </summary>
    public static decimal Normalize(double price) =>
        Normalize((decimal)price);
}
