/*
 * Packs a trade's update flags and its aggressor side into one int. Bits 0–2 use the same 1/2/4
 * values as MassiveTradeUpdateRules.ToFlags, and bits 3–4 hold an aggressor code: 0 unknown, 1
 * buy, 2 sell. Encode combines both parts, DecodeAggressor pulls the code back out, and IsValid
 * rejects stray bits.
 */
#nullable enable

using System;
using WELVORO.Core.MarketData;
using App.Text;

namespace WELVORO.Data.Loading
{
    /// <summary>
    /// Native cache rows may carry normalized aggressor side. These bits stay
    /// outside Massive's three update flags, so old sidecars and old .NET
    /// trade.tick caches remain readable with aggressor simply unavailable.
    /// </summary>
    public static class RichTradeTickFlags
    {
        public const int UpdatesHighLow = 1 << 0;
        public const int UpdatesOpenClose = 1 << 1;
        public const int UpdatesVolume = 1 << 2;

        public const int AggressorShift = 3;
        /// <summary>
        /// The mask is 0x18 (24), so buy is 8 and sell is 16.
        /// </summary>
        public const int AggressorMask = 0x3 << AggressorShift;
        public const int AggressorBuy = 1 << AggressorShift;
        public const int AggressorSell = 2 << AggressorShift;

        public static int Encode(MassiveTradeUpdateRuleSet rules, TradeAggressor aggressor) =>
            MassiveTradeUpdateRules.ToFlags(rules) | EncodeAggressor(aggressor);

        /// <summary>
        /// Enum values other than these three throw ArgumentOutOfRangeException.
        /// </summary>
        public static int EncodeAggressor(TradeAggressor aggressor) => aggressor switch
        {
            TradeAggressor.Unknown => 0,
            TradeAggressor.Buy => AggressorBuy,
            TradeAggressor.Sell => AggressorSell,
            _ => throw new ArgumentOutOfRangeException(
                nameof(aggressor), aggressor, StringTable.LoadText789())
        };

        /// <summary>
        /// For example, flags 13 (8 | 4 | 1) gives (13 &amp; 24) &gt;&gt; 3 = 1, which is Buy.
        /// </summary>
        public static TradeAggressor DecodeAggressor(int flags) =>
            DecodeAggressorCode((flags & AggressorMask) >> AggressorShift);

        /// <summary>
        /// Code 3, the only other value two bits can hold, throws InvalidDataException.
        /// </summary>
        public static TradeAggressor DecodeAggressorCode(int aggressorCode) =>
            aggressorCode switch
            {
                0 => TradeAggressor.Unknown,
                1 => TradeAggressor.Buy,
                2 => TradeAggressor.Sell,
                _ => throw new System.IO.InvalidDataException(
                    StringTable.LoadText790() + aggressorCode + StringTable.LoadText791())
            };

        /// <summary>
        /// Rejects any bit outside the five known bits, such as 32, and rejects aggressor code 3,
        /// as in 0x1F.
        /// </summary>
        public static bool IsValid(int flags) =>
            (flags & ~(UpdatesHighLow | UpdatesOpenClose | UpdatesVolume | AggressorMask)) == 0 &&
            ((flags & AggressorMask) != AggressorMask);
    }
}
