/*
 * Maps a trade's condition codes and correction value to three update flags (high/low, open/close,
 * volume), held in an immutable record struct. Resolve starts with all three set and clears each
 * flag whose exclusion set contains any listed condition, while any nonzero correction yields
 * None. ResolveIntraday and WithIntradayPriceEligibility pass a switch that skips condition 12
 * when an uncorrected print falls in standard extended hours, so such prints can still move
 * intraday prices. ToFlags and FromFlags convert to and from a 1/2/4 bit mask.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading
{
    /// <summary>
    /// Immutable price/volume eligibility for one Massive/Polygon trade after
    /// condition and correction mappings have been applied.
    /// </summary>
    public readonly record struct MassiveTradeUpdateRuleSet(
        bool UpdatesHighLow,
        bool UpdatesOpenClose,
        bool UpdatesVolume)
    {
        /// <summary>
        /// Cached instances so All and None hand back the same preset values without building new
        /// ones.
        /// </summary>
        private static readonly MassiveTradeUpdateRuleSet s_all =
            new MassiveTradeUpdateRuleSet(true, true, true);
        private static readonly MassiveTradeUpdateRuleSet s_none =
            new MassiveTradeUpdateRuleSet(false, false, false);

        public static MassiveTradeUpdateRuleSet All => s_all;
        public static MassiveTradeUpdateRuleSet None => s_none;
    }

    /// <summary>
    /// Resolves Massive/Polygon trade conditions into Massive's three update
    /// flags.
    /// </summary>
    public static class MassiveTradeUpdateRules
    {
        private const int UpdatesHighLowFlag = 1;
        private const int UpdatesOpenCloseFlag = 2;
        private const int UpdatesVolumeFlag = 4;
        private const int ExtendedHoursCondition = 12;

        /// <summary>
        /// Condition 12 is in this set and in the open/close set but not in the volume set, so an
        /// extended-hours print keeps volume yet loses both price flags unless the intraday path
        /// skips it.
        /// </summary>
        private static readonly HashSet<int> HighLowExcludedConditions = new()
        {
            2, 7, 12, 13, 15, 16, 20, 21, 22, 29, 37, 52, 53,
            57, 58, 59, 60, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71
        };
        /// <summary>
        /// Holds every high/low exclusion plus 5, 10, 32 and 33, so those four clear only
        /// open/close.
        /// </summary>
        private static readonly HashSet<int> OpenCloseExcludedConditions = new()
        {
            2, 5, 7, 10, 12, 13, 15, 16, 20, 21, 22, 29, 32, 33, 37,
            52, 53, 57, 58, 59, 60, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71
        };
        /// <summary>
        /// Condition 38 appears only here, so a print carrying it can still set prices but adds no
        /// volume.
        /// </summary>
        private static readonly HashSet<int> VolumeExcludedConditions = new()
        {
            15, 16, 22, 38, 57, 58, 59, 60, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71
        };

        /// <summary>
        /// This overload never ignores condition 12.
        /// </summary>
        public static MassiveTradeUpdateRuleSet Resolve(
            IReadOnlyList<int>? conditions,
            int? correction) =>
            Resolve(conditions, correction, false);

        /// <summary>
        /// Resolves intraday price eligibility. This must stay separate from
        /// normal Resolve. When an uncorrected print carries the extended-hours
        /// condition and its timestamp lies in the standard extended session,
        /// that condition is ignored.
        /// </summary>
        public static MassiveTradeUpdateRuleSet ResolveIntraday(
            IReadOnlyList<int>? conditions,
            int? correction,
            DateTime timestampUtc) =>
            Resolve(
                conditions,
                correction,
                IsExtendedHoursConditionInSession(conditions, correction, timestampUtc));

        /// <summary>
        /// Adds the intraday high/low and open/close eligibility of an
        /// extended-hours trade to the flags it already carries.
        /// </summary>
        public static Tick WithIntradayPriceEligibility(Tick tick)
        {
            // Quotes and other non-trade ticks pass through unchanged.
            if (tick.TickType != TickType.Trade) return tick;
            // Nothing can be added when both price flags are already set.
            if (tick.UpdatesHighLow && tick.UpdatesOpenClose) return tick;
            if (!IsExtendedHoursConditionInSession(
                    tick.TradeConditions,
                    tick.TradeCorrection,
                    tick.Timestamp))
                return tick;

            // Re-resolves with condition 12 ignored while the other conditions still exclude. For
            // example, conditions {12, 37} still clear both price flags because of 37.
            MassiveTradeUpdateRuleSet rules = Resolve(
                tick.TradeConditions,
                tick.TradeCorrection,
                true);

            // Only price flags the re-resolution grants and the tick lacks are passed on. Volume
            // and the existing flags are left as they are.
            return tick.WithAdditionalIntradayPriceUpdates(
                rules.UpdatesHighLow && !tick.UpdatesHighLow,
                rules.UpdatesOpenClose && !tick.UpdatesOpenClose);
        }

        /// <summary>
        /// A null correction counts as 0.
        /// </summary>
        private static bool IsExtendedHoursConditionInSession(
            IReadOnlyList<int>? conditions,
            int? correction,
            DateTime timestampUtc) =>
            (correction ?? 0) == 0 &&
            conditions != null &&
            conditions.Contains(ExtendedHoursCondition) &&
            WELVORO.Core.MarketData.UsEquityCalendarRules.IsInStandardExtendedHours(timestampUtc);

        private static MassiveTradeUpdateRuleSet Resolve(
            IReadOnlyList<int>? conditions,
            int? correction,
            bool isInExtendedHours)
        {
            // Any nonzero correction clears all three flags, whatever the conditions.
            if ((correction ?? 0) != 0) return MassiveTradeUpdateRuleSet.None;

            bool updatesHighLow = true;
            bool updatesOpenClose = true;
            bool updatesVolume = true;

            // Null or empty conditions leave all three flags set.
            if (conditions != null)
                foreach (int condition in conditions)
                {
                    // For example, {12, 5} with this switch on skips 12, and 5 clears only
                    // open/close, giving (true, false, true).
                    if (isInExtendedHours && condition == ExtendedHoursCondition)
                        continue;

                    if (HighLowExcludedConditions.Contains(condition))
                        updatesHighLow = false;

                    if (OpenCloseExcludedConditions.Contains(condition))
                        updatesOpenClose = false;

                    if (VolumeExcludedConditions.Contains(condition))
                        updatesVolume = false;
                }

            return new MassiveTradeUpdateRuleSet(updatesHighLow, updatesOpenClose, updatesVolume);
        }

        /// <summary>Encodes the Massive/Polygon flag semantics.</summary>
        public static int ToFlags(MassiveTradeUpdateRuleSet rules)
        {
            // For example, (true, false, true) gives 1 | 4 = 5, and FromFlags(5) returns the same
            // set. FromFlags ignores bits above 4.
            int flags = 0;
            if (rules.UpdatesHighLow) flags |= UpdatesHighLowFlag;
            if (rules.UpdatesOpenClose) flags |= UpdatesOpenCloseFlag;
            if (rules.UpdatesVolume) flags |= UpdatesVolumeFlag;
            return flags;
        }

        public static MassiveTradeUpdateRuleSet FromFlags(int flags) =>
            new MassiveTradeUpdateRuleSet(
                (flags & UpdatesHighLowFlag) != 0,
                (flags & UpdatesOpenCloseFlag) != 0,
                (flags & UpdatesVolumeFlag) != 0);

        /// <summary>
        /// Tick/daily cache rows may intentionally have all three update flags
        /// cleared. Non-trade ticks always replay as price ticks.
        /// </summary>
        public static bool ShouldReplayAsPriceTick(Tick tick) =>
            tick.TickType != TickType.Trade || tick.UpdatesPrice ||
            tick.HasAdditionalIntradayPriceUpdates;
    }
}
