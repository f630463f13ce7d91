/*
 * One minute of aggregated trading: OHLC ticks, total and per-side volume, and trade count.
 */
namespace App.Memory;

internal struct MinuteBar
{
    public int OpenTick;
    public int HighTick;
    public int LowTick;
    public int CloseTick;
    public long Volume;
    public long BuyVolume;
    public long SellVolume;
    public int TradeCount;

    public readonly bool HasTrades => TradeCount > 0;
}
