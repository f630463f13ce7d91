/*
 * Chooses which futures contract to trade today and builds a historical roll schedule across a
 * chain of contracts. Recommend filters out expired candidates, orders the rest by expiry and
 * picks one by provider label, open interest, volume or days before expiry, falling back from one
 * mode to another and collecting a warning for each fallback. BuildSchedule walks the contracts in
 * contract-month order and, for each consecutive pair, picks a roll date from a volume or
 * open-interest crossover, from configured roll dates, or from the day after the current
 * contract's last bar. Roll dates become UTC instants through CmeGlobexSession.
 * AggregateDailyVolume turns bars into the per-trading-date rows the schedule consumes.
 */
using System.Globalization;
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;

public static class FuturesRollCalculator
{
    /// <summary>
    /// Start time of the first schedule entry, so the earliest contract is in effect from the
    /// lowest representable UTC instant.
    /// </summary>
    private static readonly DateTime UnknownExpiryUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    /// <summary>
    /// The contract first in expiry order is the front month, and RollDue is true whenever the
    /// recommended contract is a different instance.
    /// </summary>
    public static FuturesRollRecommendation Recommend(
        string providerId,
        string root,
        string exchange,
        IEnumerable<FuturesContractSpec> candidates,
        FuturesRollPolicy policy,
        DateOnly exchangeToday,
        FuturesContractSpec? providerFrontMonth = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(exchange);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(policy);
        // At least one candidate must be kept by Take; with zero the ordered list would always be
        // empty and the call would throw below.
        ArgumentOutOfRangeException.ThrowIfLessThan(policy.CandidateCount, 1, nameof(policy));

        // Dated contracts come before undated ones, earliest expiry first, then by contract month
        // and symbol. For example, expiries of Jun 14, none and Mar 15 order as Mar, Jun, undated,
        // and with CandidateCount 2 only Mar and Jun survive.
        var ordered = candidates
                .Where(candidate => candidate is not null && !candidate.IsExpired(exchangeToday))
                .OrderBy(candidate => candidate.ExpirationDate is null ? 1 : 0)
                .ThenBy(candidate => candidate.ExpirationDate ?? DateOnly.MaxValue)
                .ThenBy(candidate => candidate.ContractMonth ?? int.MaxValue)
                .ThenBy(candidate => candidate.Symbol, StringComparer.OrdinalIgnoreCase)
                .Take(policy.CandidateCount)
                .ToList();
        // Reached when every candidate is null or expired as of exchangeToday.
        if (ordered.Count == 0)
            throw new ArgumentException($"No active front-month futures candidates remain for {root} on {exchangeToday:yyyy-MM-dd}.", nameof(candidates));

        var warnings = new List<string>();
        var front = ordered[0];
        FuturesContractSpec recommended;
        FuturesRollMode mode;

        switch (policy.Mode)
        {
            case FuturesRollMode.ProviderFrontMonth:
            {
                // The provider's label is matched case-insensitively, and only against the
                // truncated candidate list, so a label outside the first CandidateCount contracts
                // falls back as well.
                var matched = providerFrontMonth is null
                    ? null
                    : ordered.FirstOrDefault(candidate => string.Equals(candidate.Symbol, providerFrontMonth.Symbol, StringComparison.OrdinalIgnoreCase));
                if (matched is not null)
                {
                    recommended = matched;
                    mode = FuturesRollMode.ProviderFrontMonth;
                }
                else
                {
                    // The fallback goes through Select, which may itself fall further to volume or
                    // expiry; mode records what was actually used.
                    warnings.Add(providerFrontMonth is null
                        ? root + " providerFrontMonth is unavailable because the provider did not supply a label; falling back to openInterest."
                        : root + " providerFrontMonth " + providerFrontMonth.Symbol + " is not among the active candidates; falling back to openInterest.");
                    (recommended, mode) = Select(ordered, FuturesRollMode.OpenInterest, policy, exchangeToday, root, warnings);
                }
                break;
            }
            case FuturesRollMode.DaysBeforeExpiry:
                // Picks the first contract in expiry order that still has more than
                // DaysBeforeExpiry days left.
                recommended = SelectByExpiry(ordered, policy, exchangeToday, root, warnings);
                mode = FuturesRollMode.DaysBeforeExpiry;
                break;
            case FuturesRollMode.Volume:
                (recommended, mode) = Select(ordered, FuturesRollMode.Volume, policy, exchangeToday, root, warnings);
                break;
            // OpenInterest and any other enum value take this branch, trying open interest first.
            default:
                (recommended, mode) = Select(ordered, FuturesRollMode.OpenInterest, policy, exchangeToday, root, warnings);
                break;
        }

        // Undated contracts have no day count and produce no expiry warning.
        var recommendedDays = recommended.DaysToExpiry(exchangeToday);
        if (recommendedDays is not null && recommendedDays.Value <= policy.ExpiryWarningDays)
            warnings.Add(Describe(recommended.Symbol, recommendedDays.Value));

        // The front contract gets its own warning only when it was not recommended, so one
        // contract is never warned about twice. With ExpiryWarningDays 5, a front month 3 days out
        // and a recommendation 90 days out, a single warning names the front month and the
        // recommendation.
        if (!ReferenceEquals(recommended, front))
        {
            var frontDays = front.DaysToExpiry(exchangeToday);
            if (frontDays is not null && frontDays.Value <= policy.ExpiryWarningDays)
                warnings.Add(Describe(front.Symbol, frontDays.Value) + "; recommended " + recommended.Symbol + ".");
        }

        // Candidates is the filtered, ordered and truncated list, not the caller's input.
        return new FuturesRollRecommendation
        {
            ProviderId = providerId,
            Root = root,
            Exchange = exchange,
            Recommended = recommended,
            Candidates = ordered,
            ModeUsed = mode,
            RollDue = !ReferenceEquals(recommended, front),
            Warnings = warnings
        };
    }

    public static FuturesRollSchedule BuildSchedule(
        IReadOnlyList<FuturesContractHistory> contracts,
        FuturesRollPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        ArgumentNullException.ThrowIfNull(policy);
        // SelectByDays subtracts DaysBeforeExpiry from expiration dates, so a negative value would
        // push roll dates past expiry.
        ArgumentOutOfRangeException.ThrowIfNegative(policy.DaysBeforeExpiry, nameof(policy));

        var warnings = new List<string>();
        // The backtest has no provider label to follow, so it substitutes open interest and
        // records a warning.
        var requestedMode = policy.Mode == FuturesRollMode.ProviderFrontMonth
            ? FuturesRollMode.OpenInterest
            : policy.Mode;
        if (policy.Mode == FuturesRollMode.ProviderFrontMonth)
        {
            warnings.Add("providerFrontMonth is provider/session-sensitive; historical backtests use openInterest instead.");
        }

        var usable = new List<FuturesRollContractSeries>();
        // This order defines the chain: each contract can only roll into a contract that comes
        // after it here.
        foreach (var contract in contracts
                .Where(contract => contract is not null)
                .OrderBy(contract => contract.ContractMonth)
                .ThenBy(contract => contract.Symbol, StringComparer.OrdinalIgnoreCase))
        {
            // Contracts without rows are dropped because a series needs at least one date for
            // LastDate.
            if (contract.Daily is null || contract.Daily.Count == 0)
            {
                warnings.Add(contract.Symbol + " has no daily history and was left out of the roll schedule.");
                continue;
            }

            usable.Add(FuturesRollContractSeries.From(contract));
        }

        if (usable.Count == 0)
        {
            warnings.Add("No futures contracts with daily history are available for the roll schedule.");
            return new FuturesRollSchedule(Array.Empty<FuturesRollScheduleEntry>(), warnings, requestedMode);
        }

        var entries = new List<FuturesRollScheduleEntry>();
        var modeCounts = new Dictionary<FuturesRollMode, int>();
        var entryIndex = 0;
        // Each later entry starts at the previous entry's roll instant, so the entries form a
        // contiguous timeline.
        var effectiveUtc = UnknownExpiryUtc;
        // Keeps roll dates strictly increasing: crossover scans skip earlier dates and date
        // lookups require a date after this one.
        DateOnly? previousRollDate = null;

        while (true)
        {
            var current = usable[entryIndex];
            FuturesRollPlan? plan = null;
            var nextIndex = entryIndex + 1;
            // Tries later contracts in order until one yields a roll. For example, with A, B and
            // C, if A to B gives no plan but A to C does, B is skipped with a warning and the
            // schedule goes A, then C.
            while (nextIndex < usable.Count)
            {
                plan = SelectRoll(current, usable[nextIndex], previousRollDate, requestedMode, policy, warnings);
                if (plan is not null)
                    break;

                warnings.Add(usable[nextIndex].Symbol + " was skipped because no roll from " + current.Symbol + " could be selected.");
                nextIndex++;
            }

            // When no later contract is reachable, the current contract becomes the final,
            // open-ended entry and the loop ends.
            if (plan is null)
            {
                entries.Add(new FuturesRollScheduleEntry(current.Symbol, effectiveUtc, null));
                return new FuturesRollSchedule(entries, warnings, SummarizeMode(requestedMode, modeCounts));
            }

            // The same instant ends the current entry and becomes the start of the next one.
            var rollUtc = CmeGlobexSession.GetSessionStartUtc(plan.Value.RollDate);
            entries.Add(new FuturesRollScheduleEntry(current.Symbol, effectiveUtc, rollUtc));
            // Tallies plans per mode so SummarizeMode can report the mode used most.
            modeCounts[plan.Value.Mode] = modeCounts.GetValueOrDefault(plan.Value.Mode) + 1;
            effectiveUtc = rollUtc;
            previousRollDate = plan.Value.RollDate;
            // entryIndex grows by at least one each pass, so nextIndex eventually reaches the end,
            // plan stays null and the method returns.
            entryIndex = nextIndex;
        }
    }

    /// <summary>
    /// Buckets bar volume by CME Globex trading date; the sorted dictionary yields dates in
    /// ascending order, and open interest is left null.
    /// </summary>
    public static IReadOnlyList<FuturesDailyVolume> AggregateDailyVolume(IEnumerable<Bar> bars)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var byDate = new SortedDictionary<DateOnly, long>();
        foreach (var bar in bars)
        {
            if (bar is null)
                continue;
            var date = CmeGlobexSession.GetTradingDate(bar.Timestamp);
            // A checked sum throws OverflowException rather than wrapping when a day's volume
            // exceeds the range of long.
            byDate[date] = checked(byDate.GetValueOrDefault(date) + bar.Volume);
        }

        return byDate.Select(kvp => new FuturesDailyVolume(kvp.Key, kvp.Value, null)).ToList();
    }

    /// <summary>
    /// Tries the requested metric first and then the other of volume and open interest; any request
    /// other than Volume starts with open interest.
    /// </summary>
    private static (FuturesContractSpec Contract, FuturesRollMode Mode) Select(
        IReadOnlyList<FuturesContractSpec> candidates,
        FuturesRollMode requestedMode,
        FuturesRollPolicy policy,
        DateOnly date,
        string root,
        List<string> warnings)
    {
        var modes = requestedMode == FuturesRollMode.Volume
            ? new[] { FuturesRollMode.Volume, FuturesRollMode.OpenInterest }
            : new[] { FuturesRollMode.OpenInterest, FuturesRollMode.Volume };

        foreach (var mode in modes)
        {
            var chosen = SelectByMode(candidates, mode);
            if (chosen is not null)
            {
                if (mode != requestedMode)
                    warnings.Add($"{root} selection by {Describe(requestedMode)} found no candidate volume/OI; fell back to {Describe(mode)}.");
                return (chosen, mode);
            }
        }

        // Reached only when no candidate has volume or open interest.
        warnings.Add($"{root} selection by volume and open interest both missing; fell back to daysBeforeExpiry={policy.DaysBeforeExpiry}.");
        return (SelectByExpiry(candidates, policy, date, root, warnings), FuturesRollMode.DaysBeforeExpiry);
    }

    /// <summary>
    /// Returns the candidate with the largest value, or null when no candidate has that metric.
    /// OrderByDescending is stable, so on a tie the candidate earlier in expiry order wins.
    /// </summary>
    private static FuturesContractSpec? SelectByMode(
        IReadOnlyList<FuturesContractSpec> candidates,
        FuturesRollMode mode)
        => candidates
            .Where(candidate => mode == FuturesRollMode.OpenInterest
                ? candidate.OpenInterest is not null
                : candidate.Volume is not null)
            .OrderByDescending(candidate => mode == FuturesRollMode.OpenInterest
                ? candidate.OpenInterest!.Value
                : candidate.Volume!.Value)
            .FirstOrDefault();

    /// <summary>
    /// Returns the first candidate with more than DaysBeforeExpiry days left. With DaysBeforeExpiry
    /// 5, a March contract 3 days out and a June contract 90 days out, June is chosen. Undated
    /// candidates never qualify in the loop.
    /// </summary>
    private static FuturesContractSpec SelectByExpiry(
        IReadOnlyList<FuturesContractSpec> candidates,
        FuturesRollPolicy policy,
        DateOnly date,
        string root,
        List<string> warnings)
    {
        foreach (var candidate in candidates)
        {
            var days = candidate.DaysToExpiry(date);
            if (days is not null && days.Value > policy.DaysBeforeExpiry)
                return candidate;
        }

        // Falls back to the last candidate, which is the farthest dated one, or an undated one
        // since undated contracts sort last.
        var byExpiry = candidates[^1];
        warnings.Add($"{root} has no candidate more than daysBeforeExpiry={policy.DaysBeforeExpiry} from expiry; fell back to {byExpiry.Symbol}.");
        return byExpiry;
    }

    private static string Describe(string value, int daysToExpiry)
        => string.Create(CultureInfo.InvariantCulture, $"{value} expiry is approaching ({daysToExpiry} calendar days)");

    /// <summary>
    /// Any value not listed, ProviderFrontMonth included, is described by the ProviderFrontMonth
    /// name.
    /// </summary>
    private static string Describe(FuturesRollMode mode)
        => mode switch
        {
            FuturesRollMode.OpenInterest => FuturesRollMode.OpenInterest.ToString(),
            FuturesRollMode.Volume => FuturesRollMode.Volume.ToString(),
            FuturesRollMode.DaysBeforeExpiry => FuturesRollMode.DaysBeforeExpiry.ToString(),
            _ => nameof(FuturesRollMode.ProviderFrontMonth)
        };

    /// <summary>
    /// One contract's daily rows indexed by trading date, together with the dates in ascending
    /// order for the scans. Open interest counts as available if any single row carries it.
    /// </summary>
    private sealed class FuturesRollContractSeries
    {
        private readonly DateOnly[] _dates;
        private readonly bool _hasOpenInterest;

        private FuturesRollContractSeries(
            string symbol,
            DateOnly? expirationDate,
            DateOnly? rollTradingDate,
            DateOnly? rollTradingDateOverride,
            Dictionary<DateOnly, FuturesDailyVolume> rows,
            DateOnly[] dates)
        {
            Symbol = symbol;
            ExpirationDate = expirationDate;
            RollTradingDate = rollTradingDate;
            RollTradingDateOverride = rollTradingDateOverride;
            Rows = rows;
            _dates = dates;
            _hasOpenInterest = rows.Values.Any(static row => row.OpenInterest is not null);
        }

        public string Symbol { get; }
        public DateOnly? ExpirationDate { get; }
        public DateOnly? RollTradingDate { get; }
        public DateOnly? RollTradingDateOverride { get; }
        public Dictionary<DateOnly, FuturesDailyVolume> Rows { get; }
        public DateOnly[] Dates => _dates;
        public bool HasOpenInterest => _hasOpenInterest;
        public DateOnly LastDate => _dates[^1];

        public static FuturesRollContractSeries From(FuturesContractHistory contract)
        {
            var rows = new Dictionary<DateOnly, FuturesDailyVolume>();
            foreach (var row in contract.Daily)
            {
                if (row is null)
                    continue;
                // Null rows are skipped, and a second row for the same trading date is rejected
                // instead of overwriting the first.
                if (!rows.TryAdd(row.TradingDate, row))
                    throw new ArgumentException($"{contract.Symbol} has a duplicate daily row for {row.TradingDate:yyyy-MM-dd}.", nameof(contract));
            }

            var dates = rows.Keys.Order().ToArray();
            return new FuturesRollContractSeries(
                contract.Symbol,
                contract.ExpirationDate,
                contract.RollTradingDate,
                contract.RollTradingDateOverride,
                rows,
                dates);
        }

        /// <summary>
        /// Linear scan over the sorted dates for the first date strictly later than date; returns
        /// null if there is none.
        /// </summary>
        public DateOnly? NextActiveDateAfter(DateOnly date)
        {
            for (var i = 0; i < _dates.Length; i++)
            {
                var current = _dates[i];
                if (current > date)
                    return current;
            }
            return null;
        }

        /// <summary>
        /// Returns the first date that is at or after date and, when after is given, strictly later
        /// than after. With dates 3, 4 and 7, date 4 and after 4, the result is 7.
        /// </summary>
        public DateOnly? FirstDateAtOrAfter(DateOnly date, DateOnly? after)
        {
            for (var i = 0; i < _dates.Length; i++)
            {
                var current = _dates[i];
                if (current < date)
                    continue;
                if (after is not null && current <= after.Value)
                    continue;
                return current;
            }
            return null;
        }
    }

    /// <summary>
    /// The trading date on which the next contract takes over, and the mode that decided it.
    /// </summary>
    private readonly record struct FuturesRollPlan(DateOnly RollDate, FuturesRollMode Mode);

    /// <summary>
    /// Precedence: an override always uses the day-based date. Modes other than OpenInterest and
    /// Volume use configured dates, or the day after the last bar when the contract has none.
    /// OpenInterest and Volume scan for a crossover, then fall back to dates, then to the last bar.
    /// Null means the next contract has no usable date.
    /// </summary>
    private static FuturesRollPlan? SelectRoll(
        FuturesRollContractSeries current,
        FuturesRollContractSeries next,
        DateOnly? previousRollDate,
        FuturesRollMode requestedMode,
        FuturesRollPolicy policy,
        List<string> warnings)
    {
        var label = current.Symbol + " -> " + next.Symbol;
        if (current.RollTradingDateOverride is not null)
            return SelectByDays(current, next, previousRollDate, policy);

        if (requestedMode != FuturesRollMode.OpenInterest && requestedMode != FuturesRollMode.Volume)
        {
            if (current.ExpirationDate is not null || current.RollTradingDate is not null)
                return SelectByDays(current, next, previousRollDate, policy);

            var afterLastBar = SelectAfterLastBar(current, next, previousRollDate);
            if (afterLastBar is null)
                return null;
            warnings.Add($"{label} could not select roll by DaysBeforeExpiry: {current.Symbol} is missing expiration/roll dates; rolling after its last bar {current.LastDate:yyyy-MM-dd}.");
            return afterLastBar;
        }

        // Open interest is used only when both contracts have some of it; otherwise volume
        // decides.
        var useOpenInterest = requestedMode == FuturesRollMode.OpenInterest && current.HasOpenInterest && next.HasOpenInterest;
        if (requestedMode == FuturesRollMode.OpenInterest && !useOpenInterest)
            warnings.Add(label + " could not select by OpenInterest: missing OI data; falling back to Volume.");
        var mode = useOpenInterest ? FuturesRollMode.OpenInterest : FuturesRollMode.Volume;

        // The scan stops at the earlier of the current contract's last bar and its expiration.
        var lastScanDate = current.LastDate;
        if (current.ExpirationDate is not null && current.ExpirationDate.Value < lastScanDate)
            lastScanDate = current.ExpirationDate.Value;

        // The roll falls on the next contract's trading day after the first crossover, so the
        // crossover day still belongs to the current contract. For example, if on Mar 10 open
        // interest is 100 for the current contract and 120 for the next, and the next contract
        // trades again on Mar 11, the roll date is Mar 11.
        foreach (var date in current.Dates)
        {
            if (previousRollDate is not null && date < previousRollDate.Value)
                continue;
            if (date > lastScanDate)
                break;
            // Only dates on which both contracts have rows are compared.
            if (!next.Rows.TryGetValue(date, out var nextRow))
                continue;

            var currentRow = current.Rows[date];
            bool crossed;
            if (useOpenInterest)
            {
                // A day missing open interest on either side is skipped, not treated as zero.
                if (currentRow.OpenInterest is null || nextRow.OpenInterest is null)
                    continue;
                crossed = nextRow.OpenInterest.Value > currentRow.OpenInterest.Value;
            }
            else
            {
                crossed = nextRow.Volume > currentRow.Volume;
            }

            if (!crossed)
                continue;

            var rollDate = next.NextActiveDateAfter(date);
            if (rollDate is not null)
                return new FuturesRollPlan(rollDate.Value, mode);
        }

        // The day-based fallback requires a date because SelectByDays falls back to ExpirationDate
        // when no roll date is set.
        if (current.ExpirationDate is not null || current.RollTradingDate is not null)
        {
            var fallback = SelectByDays(current, next, previousRollDate, policy);
            if (fallback is not null)
            {
                warnings.Add($"{label} selection by {Describe(mode)} found no crossover; fell back to daysBeforeExpiry={policy.DaysBeforeExpiry} for {current.Symbol}.");
                return fallback;
            }
        }

        var afterLast = SelectAfterLastBar(current, next, previousRollDate);
        if (afterLast is not null)
            warnings.Add($"{label} selection by {Describe(mode)} found no crossover for {current.Symbol}; rolling after its last bar {current.LastDate:yyyy-MM-dd}.");
        return afterLast;
    }

    private static FuturesRollPlan? SelectByDays(
        FuturesRollContractSeries current,
        FuturesRollContractSeries next,
        DateOnly? previousRollDate,
        FuturesRollPolicy policy)
    {
        // Precedence is override, then RollTradingDate, then expiration minus DaysBeforeExpiry
        // calendar days; for example, expiry Mar 20 with 8 days gives Mar 12. Every caller ensures
        // ExpirationDate is present when both roll dates are null.
        var rollDate = current.RollTradingDateOverride
            ?? current.RollTradingDate
            ?? current.ExpirationDate!.Value.AddDays(-policy.DaysBeforeExpiry);

        // Moves the roll to the next contract's first trading date at or after it, and after any
        // earlier roll.
        var reachable = next.FirstDateAtOrAfter(rollDate, previousRollDate);
        // When the next contract has no bar yet on or after the roll date, the date is still
        // accepted if it is day-based or overridden, RollsDueAtUtc is set, the date follows the
        // previous roll, the next contract has some data, and the roll's session start is not
        // later than RollsDueAtUtc.
        if (reachable is null &&
            (policy.Mode == FuturesRollMode.DaysBeforeExpiry || current.RollTradingDateOverride is not null) &&
            policy.RollsDueAtUtc is not null &&
            (previousRollDate is null || rollDate > previousRollDate.Value) &&
            next.Dates.Length > 0 &&
            CmeGlobexSession.GetSessionStartUtc(rollDate) <= policy.RollsDueAtUtc.Value)
        {
            reachable = rollDate;
        }

        return reachable is null
            ? null
            : new FuturesRollPlan(reachable.Value, FuturesRollMode.DaysBeforeExpiry);
    }

    /// <summary>
    /// Rolls on the next contract's first trading date after the current contract's last bar,
    /// labelled as a day-based roll.
    /// </summary>
    private static FuturesRollPlan? SelectAfterLastBar(
        FuturesRollContractSeries current,
        FuturesRollContractSeries next,
        DateOnly? previousRollDate)
    {
        var rollDate = next.FirstDateAtOrAfter(current.LastDate.AddDays(1), previousRollDate);
        return rollDate is null
            ? null
            : new FuturesRollPlan(rollDate.Value, FuturesRollMode.DaysBeforeExpiry);
    }

    /// <summary>
    /// Reports the mode used most often. Only a strictly greater count replaces the leader, so ties
    /// go to the configured mode, then OpenInterest, Volume and DaysBeforeExpiry in that order;
    /// with counts OpenInterest 2 and Volume 2 and Volume configured, Volume is reported.
    /// </summary>
    private static FuturesRollMode SummarizeMode(
        FuturesRollMode configured,
        Dictionary<FuturesRollMode, int> counts)
    {
        if (counts.Count == 0)
            return configured;
        var selected = configured;
        var bestCount = -1;
        foreach (var mode in new[] { configured, FuturesRollMode.OpenInterest, FuturesRollMode.Volume, FuturesRollMode.DaysBeforeExpiry }.Distinct())
        {
            var count = counts.GetValueOrDefault(mode);
            if (count > bestCount)
            {
                selected = mode;
                bestCount = count;
            }
        }

        return selected;
    }
}
