/*
 * Stitches per-contract bar series into one continuous series that follows a contiguous roll
 * schedule, optionally back-adjusting older contracts so their prices line up at each roll. Build
 * checks the inputs and caches each contract's sorted bars in a BuildState struct. It passes that
 * struct by ref to ResolvePricingSeries, which picks and memoizes the series used to price rolls.
 * For each adjacent pair of entries, BuildEvent prices the roll: a frozen offset comes first, then
 * FuturesRollOffsets.TryPrice, then TryComputePricePair on a carrier series, and an override can
 * replace the incoming price. Offsets are then accumulated from the last entry backwards, and each
 * entry's in-window bars are restated through the AdjustBar overloads and sorted by time.
 */
using System.Globalization;
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;

/// <summary>
/// Holds no static state; everything one build needs lives in a BuildState local to each Build
/// call.
/// </summary>
public static class ContinuousContractBuilder
{
    /// <summary>
    /// Builds a continuous contract by stitching front contracts referenced by
    /// <paramref name="schedule"/>. The bar at exactly the roll instant belongs to the incoming contract.
    /// </summary>
    /// <param name="outputSymbol">Symbol stamped on every output bar.</param>
    /// <param name="barsByContract">
    /// Bars keyed by contract symbol. Every entry in <paramref name="schedule"/>
    /// must have a matching key.
    /// </param>
    /// <param name="schedule">Roll schedule defining active contract per instant.</param>
    /// <param name="adjustment">How historical bars are restated.</param>
    /// <param name="pricing">Optional daily/intraday series, frozen offsets and overrides used to price each roll.</param>
    public static ContinuousContractResult Build(
        Symbol outputSymbol,
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> barsByContract,
        FuturesRollSchedule schedule,
        ContinuousContractAdjustment adjustment,
        ContinuousRollPricingInputs? pricing = null)
    {
        // With Pricing null, ResolvePricingSeries falls back to the cached contract bars for
        // whichever kind (daily or intraday) they match.
        var state = new BuildState { Pricing = pricing };
        ArgumentNullException.ThrowIfNull(outputSymbol);
        ArgumentNullException.ThrowIfNull(barsByContract);
        ArgumentNullException.ThrowIfNull(schedule);
        // Scans every supplied contract, including ones the schedule never names, so mixed
        // timeframes throw even for unused keys; null means no non-null bar was found.
        var timeframe = DetectSupportedTimeframe(barsByContract);

        var entries = schedule.Entries;
        var issues = new List<string>();
        // An empty schedule yields an empty result with one issue rather than an exception, but
        // only after the timeframe check has passed.
        if (entries.Count == 0)
        {
            issues.Add("Schedule has zero entries; nothing to build.");
            return new ContinuousContractResult(
                Array.Empty<Bar>(),
                Array.Empty<FuturesRollEvent>(),
                issues);
        }

        // Each entry's end must equal the next entry's start, so windows neither overlap nor leave
        // gaps; the later ActiveUntilUtc!.Value reads on non-last entries rely on this.
        for (var i = 0; i + 1 < entries.Count; i++)
        {
            if (entries[i].ActiveUntilUtc != entries[i + 1].ActiveFromUtc)
            {
                throw new ArgumentException(
                    $"Schedule entry '{entries[i].Symbol}' ends at {entries[i].ActiveUntilUtc:O} " +
                    $"but '{entries[i + 1].Symbol}' starts at {entries[i + 1].ActiveFromUtc:O}; entries must be contiguous.",
                    nameof(schedule));
            }
        }

        // Decides which pricing kind the main bars stand in for when no pricing inputs are given;
        // a null detected timeframe counts as not daily.
        state.SeriesAreDaily = timeframe == Timeframe.Daily;
        state.CachedBars = new List<Bar>[entries.Count];
        state.PricingSeries = new Dictionary<(bool Daily, string Symbol), List<Bar>?>();
        // Cached bars are indexed by schedule position, so a symbol listed twice gets two cached
        // copies; nulls are dropped and bars are sorted ascending, which FindLastBefore's early
        // break relies on.
        for (var i = 0; i < entries.Count; i++)
        {
            var series = FindSeries(barsByContract, entries[i].Symbol) ?? throw new ArgumentException(
                $"No bar series supplied for contract '{entries[i].Symbol}' listed in the schedule.",
                nameof(barsByContract));
            state.CachedBars[i] = series
                .Where(static b => b is not null)
                .OrderBy(static b => b.Timestamp)
                .ToList();
        }

        // One event per adjacent pair of entries; Count is at least 1 here, so the capacity is
        // never negative.
        var events = new List<FuturesRollEvent>(entries.Count - 1);
        for (var i = 0; i + 1 < entries.Count; i++)
        {
            var from = entries[i];
            var to = entries[i + 1];
            // Pricing series are looked up separately for the outgoing and incoming contract in
            // both kinds; with no pricing inputs and daily main bars, the daily pair is the cached
            // bars and the intraday pair is null.
            var intradayFront = ResolvePricingSeries(false, from.Symbol, i, ref state);
            var intradayNext = ResolvePricingSeries(false, to.Symbol, i + 1, ref state);
            var dailyFront = ResolvePricingSeries(true, from.Symbol, i, ref state);
            var dailyNext = ResolvePricingSeries(true, to.Symbol, i + 1, ref state);

            List<Bar> carrierFront;
            List<Bar> carrierNext;
            // A pair is taken only when both sides have bars, so intraday and daily series are
            // never mixed; the cached contract bars are the last resort.
            if (intradayFront is { Count: > 0 } && intradayNext is { Count: > 0 })
            {
                carrierFront = intradayFront;
                carrierNext = intradayNext;
            }
            else if (dailyFront is { Count: > 0 } && dailyNext is { Count: > 0 })
            {
                carrierFront = dailyFront;
                carrierNext = dailyNext;
            }
            else
            {
                carrierFront = state.CachedBars[i];
                carrierNext = state.CachedBars[i + 1];
            }

            // The frozen offset is keyed by both symbols and the roll instant, while the override
            // is keyed only by the outgoing symbol.
            var frozen = pricing?.FrozenOffset?.Invoke(from.Symbol, to.Symbol, from.ActiveUntilUtc!.Value);
            var overrideOffset = pricing?.OffsetOverride?.Invoke(from.Symbol);
            events.Add(BuildEvent(
                from,
                to,
                dailyFront,
                dailyNext,
                intradayFront,
                intradayNext,
                carrierFront,
                carrierNext,
                frozen,
                overrideOffset,
                adjustment,
                issues));
        }

        // Walks backwards so each entry accumulates every later roll. For three entries with rolls
        // 100→102 and 200→199, rollPrices become [1, -1, 0] and the ratio factors become [1.0149,
        // 0.995, 1].
        var rollPrices = new decimal[entries.Count];
        var cumulativeOffsets = new decimal[entries.Count];
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            if (i == entries.Count - 1)
            {
                rollPrices[i] = 0m;
                // The newest contract is the reference, so it gets no shift and a factor of 1.
                cumulativeOffsets[i] = 1m;
                continue;
            }

            var rollEvent = events[i];
            rollPrices[i] = rollPrices[i + 1] + (rollEvent.ToPrice - rollEvent.FromPrice);
            // In ratio mode BuildEvent has already rejected non-positive roll prices, so FromPrice
            // is nonzero here; other modes keep every factor at 1.
            cumulativeOffsets[i] = adjustment == ContinuousContractAdjustment.BackAdjustedRatio
                ? cumulativeOffsets[i + 1] * (rollEvent.ToPrice / rollEvent.FromPrice)
                : 1m;
        }

        var output = new List<Bar>();
        for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            var entry = entries[entryIndex];
            // Windows are [ActiveFromUtc, ActiveUntilUtc), so a bar exactly at the roll goes to
            // the incoming contract, and a null end leaves the window open.
            var endExclusive = entry.ActiveUntilUtc;
            var emittedForEntry = 0;

            // The loop keeps going past the window end instead of breaking, so every cached bar is
            // tested.
            for (var barIndex = 0; barIndex < state.CachedBars[entryIndex].Count; barIndex++)
            {
                var bar = state.CachedBars[entryIndex][barIndex];
                if (bar.Timestamp < entry.ActiveFromUtc)
                {
                    continue;
                }

                if (endExclusive is not null && bar.Timestamp >= endExclusive.Value)
                {
                    continue;
                }

                // A bar is restated only when its shift is nonzero or its factor differs from 1,
                // so the last entry is only re-stamped with the output symbol; difference mode
                // throws if any price would drop to zero or below.
                var emittedBar = adjustment switch
                {
                    ContinuousContractAdjustment.BackAdjustedDifference when rollPrices[entryIndex] != 0m =>
                        AdjustBar(bar, outputSymbol, rollPrices[entryIndex], entry.Symbol),
                    ContinuousContractAdjustment.BackAdjustedRatio when cumulativeOffsets[entryIndex] != 1m =>
                        AdjustBar(bar, outputSymbol, cumulativeOffsets[entryIndex]),
                    _ => bar.WithSymbol(outputSymbol)
                };
                output.Add(emittedBar);
                emittedForEntry++;
            }

            // An empty window is recorded as an issue, not an error, and stitching goes on with
            // the remaining entries.
            if (emittedForEntry == 0)
            {
                issues.Add($"Contract '{entry.Symbol}' produced no bars inside its active window.");
            }
        }

        // List.Sort is not stable, so bars sharing a timestamp within one contract may come out in
        // any order.
        output.Sort(static (left, right) => left.Timestamp.CompareTo(right.Timestamp));

        return new ContinuousContractResult(output, events, issues);
    }

    /// <summary>
    /// The first non-null bar fixes the timeframe and the contract it came from; null lists and
    /// null bars are skipped, and any later mismatch throws with both contract keys named.
    /// </summary>
    private static Timeframe? DetectSupportedTimeframe(
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> barsByContract)
    {
        Timeframe? detected = null;
        string? firstContractKey = null;
        foreach (var (contractKey, contractBars) in barsByContract)
        {
            if (contractBars is null)
            {
                continue;
            }

            foreach (var bar in contractBars)
            {
                if (bar is null)
                {
                    continue;
                }

                // Both fields are set together on the first non-null bar and never change after
                // that.
                detected ??= bar.Timeframe;
                firstContractKey ??= contractKey;
                if (bar.Timeframe != detected.Value)
                {
                    throw new ArgumentException(
                        $"Continuous build expects all input bars to share one timeframe. " +
                        $"Found {detected.Value} on contract '{firstContractKey}' and {bar.Timeframe} on '{contractKey}'.",
                        nameof(barsByContract));
                }
            }
        }

        return detected;
    }

    /// <summary>
    /// Tries an exact key first, then an ordinal case-insensitive scan; if several keys match that
    /// way, the first in dictionary enumeration order wins, and null means no match at all.
    /// </summary>
    private static IReadOnlyList<Bar>? FindSeries(
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> barsByContract,
        string contractSymbol)
    {
        if (barsByContract.TryGetValue(contractSymbol, out var direct))
        {
            return direct;
        }

        // Case-insensitive fallback.
        foreach (var (key, value) in barsByContract)
        {
            if (string.Equals(key, contractSymbol, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Has three outcomes. With no pricing inputs it returns the cached bars when the requested
    /// kind matches the main timeframe, otherwise null. With pricing inputs but no series of this
    /// kind it returns null without falling back to the main bars. Otherwise it filters, sorts and
    /// memoizes the matching series.
    /// </summary>
    private static List<Bar>? ResolvePricingSeries(
        bool daily,
        string contractSymbol,
        int entryIndex,
        ref BuildState state)
    {
        var source = daily ? state.Pricing?.DailyBars : state.Pricing?.IntradayBars;
        if (source is null)
        {
            if (state.Pricing is not null)
            {
                return null;
            }

            // entryIndex is used only on this path, to reach the cached bars for the schedule
            // position.
            return daily == state.SeriesAreDaily ? state.CachedBars[entryIndex] : null;
        }

        // Misses are stored as null too, so a contract that sits in two adjacent rolls is searched
        // only once per kind.
        if (!state.PricingSeries.TryGetValue((daily, contractSymbol), out var series))
        {
            series = FindSeries(source, contractSymbol)?
                .Where(static b => b is not null)
                .OrderBy(static b => b.Timestamp)
                .ToList();
            state.PricingSeries[(daily, contractSymbol)] = series;
        }

        return series;
    }

    /// <summary>
    /// Prices the roll in a fixed order: a frozen offset, then FuturesRollOffsets.TryPrice on the
    /// optional daily and intraday series, then TryComputePricePair on the carrier pair. An
    /// override then replaces the incoming price whatever the source was.
    /// </summary>
    private static FuturesRollEvent BuildEvent(
        FuturesRollScheduleEntry from,
        FuturesRollScheduleEntry to,
        List<Bar>? dailyFront,
        List<Bar>? dailyNext,
        List<Bar>? intradayFront,
        List<Bar>? intradayNext,
        List<Bar> carrierFront,
        List<Bar> carrierNext,
        FuturesFrozenRollOffset? frozen,
        decimal? overrideOffset,
        ContinuousContractAdjustment adjustment,
        List<string> issues)
    {
        var activationUtc = from.ActiveUntilUtc!.Value;
        decimal fromPrice;
        decimal toPrice;
        string offsetSource;
        DateTime? frozenAt = null;

        // TryPrice is skipped when a frozen offset exists, and it gets the raw optional series,
        // not the carrier pair chosen by the caller.
        var prices = frozen is null
            ? FuturesRollOffsets.TryPrice(
                activationUtc,
                dailyFront,
                dailyNext,
                intradayFront,
                intradayNext)
            : null;

        if (frozen is not null)
        {
            fromPrice = frozen.FromPrice;
            toPrice = frozen.ToPrice;
            offsetSource = FuturesRollOffsets.DescribeFrozen(frozen);
            // Only frozen pricing records when the offset was fixed; the override below clears
            // this again.
            frozenAt = frozen.FrozenAtUtc;
        }
        else if (prices is not null)
        {
            fromPrice = prices.FromPrice;
            toPrice = prices.ToPrice;
            offsetSource = prices.Label;
            // The issue is suppressed under an override, because the override then sets the
            // incoming price anyway.
            if (prices.Source == FuturesRollOffsetSource.FirstCommonBarAfterRoll && overrideOffset is null)
            {
                issues.Add(string.Create(
                    CultureInfo.InvariantCulture,
                    $"'{from.Symbol}'->'{to.Symbol}' at {activationUtc:O} priced from the first common bar after the roll ({prices.Label})."));
            }
        }
        else
        {
            (fromPrice, toPrice, offsetSource) = TryComputePricePair(
                from,
                to,
                carrierFront,
                carrierNext,
                activationUtc,
                issues);
        }

        // Keeps the outgoing price and derives the incoming one from it: from 100 with override
        // -1.5 gives to 98.5.
        if (overrideOffset is not null)
        {
            toPrice = fromPrice + overrideOffset.Value;
            offsetSource = "override";
            frozenAt = null;
        }

        // With from 100 and to 102, difference mode stores 2 and ratio mode stores 1.02; other
        // modes store 0.
        decimal effectiveOffset;
        if (adjustment == ContinuousContractAdjustment.BackAdjustedDifference)
        {
            effectiveOffset = toPrice - fromPrice;
        }
        else if (adjustment == ContinuousContractAdjustment.BackAdjustedRatio)
        {
            // Both prices must be positive because Build later divides by FromPrice and multiplies
            // historical prices by the ratio.
            if (fromPrice <= 0m || toPrice <= 0m)
            {
                throw new InvalidOperationException(
                    $"Ratio adjustment needs positive roll prices for '{from.Symbol}'->'{to.Symbol}' at {activationUtc:O}: " +
                    $"{fromPrice}->{toPrice}.");
            }

            effectiveOffset = toPrice / fromPrice;
        }
        else
        {
            effectiveOffset = 0m;
        }

        return new FuturesRollEvent(
            activationUtc,
            from.Symbol,
            to.Symbol,
            fromPrice,
            toPrice,
            effectiveOffset)
        {
            OffsetSource = offsetSource,
            OffsetFrozenAtUtc = frozenAt
        };
    }

    /// <summary>
    /// Takes the outgoing close from the last front bar strictly before the roll and throws if none
    /// exists. It pairs that close with the incoming contract's last close before the roll if there
    /// is one, otherwise with the open of its first bar at or after the roll. Both paths also log
    /// an issue.
    /// </summary>
    private static (decimal FromPrice, decimal ToPrice, string Label) TryComputePricePair(
        FuturesRollScheduleEntry fromEntry,
        FuturesRollScheduleEntry toEntry,
        List<Bar> frontBars,
        List<Bar> nextBars,
        DateTime rollTimestampUtc,
        List<string> issues)
    {
        Bar? frontBar = FindLastBefore(frontBars, rollTimestampUtc);
        if (frontBar is null)
        {
            throw new InvalidOperationException(
                $"No carrier pricing for '{fromEntry.Symbol}'->'{toEntry.Symbol}' at {rollTimestampUtc:O}: " +
                $"'{fromEntry.Symbol}' has no bar before the roll.");
        }

        var frontClose = frontBar.Close;
        // Used only to label the issue message.
        var pricingTradingDate = FuturesRollOffsets.PricingTradingDate(rollTimestampUtc);

        Bar? nextBeforeRoll = FindLastBefore(nextBars, rollTimestampUtc);
        if (nextBeforeRoll is not null)
        {
            issues.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"'{fromEntry.Symbol}'->'{toEntry.Symbol}' at {rollTimestampUtc:O}: carrier pricing for trading date {pricingTradingDate:yyyy-MM-dd} " +
                $"used '{toEntry.Symbol}' close at {nextBeforeRoll.Timestamp:O} against '{fromEntry.Symbol}' close at {frontBar.Timestamp:O}."));

            return (frontClose, nextBeforeRoll.Close, string.Create(
                CultureInfo.InvariantCulture,
                $"carrier close/close ({fromEntry.Symbol} {frontBar.Timestamp:yyyy-MM-dd HH:mm}, {toEntry.Symbol} {nextBeforeRoll.Timestamp:yyyy-MM-dd HH:mm})"));
        }

        // Relies on ascending order to find the earliest bar; a bar exactly at the roll instant
        // qualifies.
        Bar? nextAfterRoll = nextBars.FirstOrDefault(bar => bar.Timestamp >= rollTimestampUtc);
        if (nextAfterRoll is null)
        {
            throw new InvalidOperationException(
                $"No carrier pricing for '{fromEntry.Symbol}'->'{toEntry.Symbol}' at {rollTimestampUtc:O}: " +
                $"'{toEntry.Symbol}' has no bar around the roll.");
        }

        issues.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"'{fromEntry.Symbol}'->'{toEntry.Symbol}' at {rollTimestampUtc:O}: '{toEntry.Symbol}' had no bar before the roll; " +
            $"used its first bar at {nextAfterRoll.Timestamp:O} opening at {nextAfterRoll.Open}."));

        return (frontClose, nextAfterRoll.Open, string.Create(
            CultureInfo.InvariantCulture,
            $"{fromEntry.Symbol} close {frontBar.Timestamp:yyyy-MM-dd HH:mm}, {toEntry.Symbol} open {nextAfterRoll.Timestamp:yyyy-MM-dd HH:mm}"));
    }

    /// <summary>
    /// Relies on ascending order: it stops at the first bar at or after the timestamp, and returns
    /// null for an empty list or when the first bar is already too late.
    /// </summary>
    private static Bar? FindLastBefore(List<Bar> bars, DateTime timestampUtc)
    {
        Bar? latest = null;
        foreach (var bar in bars)
        {
            if (bar.Timestamp < timestampUtc)
            {
                latest = bar;
                continue; // bars are sorted ascending; keep last candidate
            }

            break;
        }

        return latest;
    }

    /// <summary>
    /// Adds the shift to every price field and throws on any result at or below zero: a close of 5
    /// with a shift of -6 gives -1 and fails.
    /// </summary>
    private static Bar AdjustBar(Bar source, Symbol newSymbol, decimal delta, string contractSymbol)
    {
        return AdjustBar(
            source,
            newSymbol,
            value =>
            {
                var result = value + delta;
                if (result <= 0m)
                {
                    throw new InvalidOperationException(string.Create(
                        CultureInfo.InvariantCulture,
                        $"Back-adjusting contract '{contractSymbol}' bar at {source.Timestamp:O} turned {value} by offset {delta} into {result}. " +
                        $"Futures prices must stay positive."));
                }

                return result;
            });
    }

    /// <summary>
    /// Has no positivity check; the factor is a product of ratios of positive prices, so positive
    /// inputs stay positive.
    /// </summary>
    private static Bar AdjustBar(Bar source, Symbol newSymbol, decimal factor)
    {
        return AdjustBar(source, newSymbol, value => value * factor);
    }

    /// <summary>
    /// The timestamp, timeframe, volume, tick count and bid/ask volumes are copied unchanged. Open,
    /// high, low, close, VWAP when present, and every bid/ask price go through the same adjust
    /// function.
    /// </summary>
    private static Bar AdjustBar(Bar source, Symbol newSymbol, Func<decimal, decimal> adjust)
    {
        var sourceBidAsk = source.SourceBidAsk;
        BarBidAsk? adjustedBidAsk = null;
        if (sourceBidAsk is not null)
        {
            var value = sourceBidAsk.Value;
            adjustedBidAsk = new BarBidAsk(
                adjust(value.BidOpen), adjust(value.BidHigh), adjust(value.BidLow), adjust(value.BidClose), value.BidVolume,
                adjust(value.AskOpen), adjust(value.AskHigh), adjust(value.AskLow), adjust(value.AskClose), value.AskVolume);
        }

        return new Bar(
            newSymbol,
            source.Timestamp,
            adjust(source.Open),
            adjust(source.High),
            adjust(source.Low),
            adjust(source.Close),
            source.Volume,
            source.Timeframe,
            source.SourceTickCount,
            source.VolumeWeightedAveragePrice is null ? null : adjust(source.VolumeWeightedAveragePrice.Value),
            adjustedBidAsk);
    }

    /// <summary>
    /// Holds per-build working data; a struct passed by ref lets the helpers share its fields
    /// without copying them.
    /// </summary>
    private struct BuildState
    {
        public ContinuousRollPricingInputs? Pricing;
        public bool SeriesAreDaily;
        public List<Bar>[] CachedBars;
        /// <summary>
        /// Keyed by kind and symbol as given in the schedule, so case variants of one symbol get
        /// separate entries that can point to the same source list.
        /// </summary>
        public Dictionary<(bool Daily, string Symbol), List<Bar>?> PricingSeries;
    }
}
