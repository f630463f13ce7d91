/*
 * Running totals for one large trade: size, buy and sell split, price range, print count and
 * price-volume sum.
 */
using System;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowLargeTrade
{
    public required DateTime Time { get; init; }
    public decimal Size { get; set; }
    public decimal BuyVolume { get; set; }
    public decimal SellVolume { get; set; }
    public decimal MinPrice { get; set; }
    public decimal MaxPrice { get; set; }
    public decimal SumPriceVolume { get; set; }
    public long Prints { get; set; }
    /// <summary>
    /// Volume-weighted average: SumPriceVolume 500 over Size 100 gives 5; a Size of zero or below
    /// falls back to MinPrice instead of dividing.
    /// </summary>
    public decimal Price => Size <= 0m ? MinPrice : SumPriceVolume / Size;
}
