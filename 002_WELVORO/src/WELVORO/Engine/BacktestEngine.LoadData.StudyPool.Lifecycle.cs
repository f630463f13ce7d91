/*
 * Copies, compares and unpacks a cache key made of ten values: symbol, start and end dates, source
 * resolution, dispatch mode, spread model and spread, minimum price variation, price-increment
 * signature and rounding flag. Two keys are equal only when all ten agree.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine
{
    private sealed partial class SeriesCacheKey : IEquatable<SeriesCacheKey>
    {
        /// <summary>
        /// Copies every backing field one by one; A() uses it to produce a separate key with the
        /// same values.
        /// </summary>
        private SeriesCacheKey(SeriesCacheKey original)
        {
            aea = original.aea;
            aeb = original.aeb;
            a = original.a;
            aec = original.aec;
            aed = original.aed;
            aee = original.aee;
            aef = original.aef;
            aeg = original.aeg;
            aeh = original.aeh;
            aei = original.aei;
        }

        public bool Equals(SeriesCacheKey? other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Each field uses its default comparer. Decimals match by value, so 1.0m equals 1.00m.
            // DateTimes match by ticks regardless of Kind. The signature string is compared
            // ordinally and is case-sensitive.
            return other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<WELVORO.Core.Models.Symbol>.Default.Equals(aea, other.aea)
                && EqualityComparer<DateTime>.Default.Equals(aeb, other.aeb)
                && EqualityComparer<DateTime>.Default.Equals(a, other.a)
                && EqualityComparer<WELVORO.Core.Models.Timeframe>.Default.Equals(aec, other.aec)
                && EqualityComparer<WELVORO.Core.Models.AlgorithmDispatchMode>.Default.Equals(aed, other.aed)
                && EqualityComparer<ExecutionSpreadModel>.Default.Equals(aee, other.aee)
                && EqualityComparer<decimal>.Default.Equals(aef, other.aef)
                && EqualityComparer<decimal>.Default.Equals(aeg, other.aeg)
                && EqualityComparer<string>.Default.Equals(aeh, other.aeh)
                && EqualityComparer<bool>.Default.Equals(aei, other.aei);
        }

        public SeriesCacheKey A() => new SeriesCacheKey(this);

        /// <summary>
        /// Hands out all ten parts through the public properties rather than through the backing
        /// fields.
        /// </summary>
        public void A(
            out WELVORO.Core.Models.Symbol symbol,
            out DateTime startDate,
            out DateTime endDate,
            out WELVORO.Core.Models.Timeframe sourceResolution,
            out WELVORO.Core.Models.AlgorithmDispatchMode algorithmDispatchMode,
            out ExecutionSpreadModel spreadModel,
            out decimal spread,
            out decimal minimumPriceVariation,
            out string priceIncrementRuleSignature,
            out bool roundPricesToTick)
        {
            symbol = Symbol;
            startDate = StartDate;
            endDate = EndDate;
            sourceResolution = SourceResolution;
            algorithmDispatchMode = AlgorithmDispatchMode;
            spreadModel = SpreadModel;
            spread = Spread;
            minimumPriceVariation = MinimumPriceVariation;
            priceIncrementRuleSignature = PriceIncrementRuleSignature;
            roundPricesToTick = RoundPricesToTick;
        }
    }
}
