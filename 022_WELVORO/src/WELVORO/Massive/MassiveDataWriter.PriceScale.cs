/*
 * Holds the writer's private value types: a price scale that merges scales and turns decimal
 * prices into scaled integers, and two integer bar records.
 */
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    private record struct PriceScale(uint Divisor, bool Wide)
    {
        public long ToScaledInt64(decimal price)
        {
            // A divisor of exactly 10000 means 4 decimal digits; any other divisor, including
            // 1000000, falls through to 6.
            var divExp = Divisor == 10000u ? 4 : 6;
            return AmmbPriceEncoding.EncodeExactInt64(price, divExp, MassiveAnchors.PriceFloat64FromDecimal);
        }

        public PriceScale Combine(PriceScale other)
        {
            // Merging keeps the finer scale and stays wide if either side is, so a merged scale
            // can hold both inputs' prices.
            return new PriceScale { Divisor = Math.Max(Divisor, other.Divisor), Wide = Wide || other.Wide };
        }
    }

    private readonly record struct BarBucket(
        int DateYMD,
        int MsFromMidnight,
        int Open,
        int High,
        int Low,
        int Close,
        int Volume);

    private readonly record struct EncodedBar(
        int DateYMD,
        int MsFromMidnight,
        int Open,
        int High,
        int Low,
        int Close,
        long Volume,
        int TradeCount,
        int VolumeWeightedAveragePrice);
}
