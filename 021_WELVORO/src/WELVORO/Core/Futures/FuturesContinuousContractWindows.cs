namespace WELVORO.Core.Futures;

/// <summary>
/// Computes strict cumulative contract windows for a simulation range.
/// </summary>
public static class FuturesContinuousContractWindows
{
    public const int DaysBeforeRoll = 1;
    public const int DaysAfterLastSafe = 1;
    public const int DaysBeforeActiveWindow = 4;
    public static readonly TimeSpan PendingWithoutLastSafeDay = TimeSpan.FromDays(14);

    /// <summary>
    /// A roll belongs to a backtest when its execution instant falls in
    /// <c>(startDate - warmup, endDate]</c>: the lower bound is exclusive, the upper inclusive.
    /// </summary>
    public static bool IsRollInRun(DateTime rollTimeUtc, DateTime startDate, int warmupDays, DateTime endDate)
    {
        // Zero or negative warmup leaves the lower bound at startDate.
        var lower = warmupDays <= 0 ? startDate : startDate.AddDays(-warmupDays);
        return rollTimeUtc > lower && rollTimeUtc <= endDate;
    }

    /// <summary>
    /// Exchange-session last safe instant for a from_contract.
    /// Month-only symbols are interpreted with the supplied as-of UTC calendar year.
    /// </summary>
    public static (DateOnly? Date, DateTime? SessionUtc) LastSafe(string root, string fromContract,
        DateTime rollTimeUtc, TimeOnly executionTime)
    {
        if (string.IsNullOrWhiteSpace(root))
            return (null, null);
        var product = FuturesProductCatalog.Find(root);
        if (product is null)
            return (null, null);
        // The roll date supplies the year for month-only symbols.
        if (!FuturesSymbology.TryParse(fromContract, DateOnly.FromDateTime(AsUtc(rollTimeUtc)), out var parts))
            return (null, null);
        if (!string.Equals(parts.Value.Root, product.Root, StringComparison.OrdinalIgnoreCase))
            return (null, null);
        return Candidate(product, parts.Value.Year, parts.Value.Month, executionTime);
    }

    private static (DateOnly? Date, DateTime? SessionUtc) Candidate(FuturesProduct product, int year,
        int month, TimeOnly executionTime)
    {
        var date = FuturesRollRules.GetLastSafeDay(product, year, month);
        if (date is null)
            return (null, null);
        return (date, FuturesRollRules.GetSessionTimeUtc(date.Value, executionTime));
    }

    /// <summary>
    /// Fixed pre-roll window without rollover: roll UTC day -1 through last safe UTC day +1.
    /// </summary>
    public static (DateTime StartUtc, DateTime EndUtc) RollWindow(DateTime rollTimeUtc,
        DateTime? lastSafeTimeUtc, DateTime endUtc)
    {
        DateTime defaultEnd;
        // A last safe instant at or before the roll is ignored, and the end falls back to fourteen
        // days after the roll.
        if (lastSafeTimeUtc is { } safe && AsUtc(safe) > AsUtc(rollTimeUtc))
            defaultEnd = AsUtc(safe);
        else
            defaultEnd = AsUtc(rollTimeUtc) + PendingWithoutLastSafeDay;
        var proposedEnd = AsUtc(endUtc);
        if (defaultEnd > proposedEnd)
            defaultEnd = proposedEnd;

        // Start is one day before the roll. End is the clamped end plus one day, so the window can
        // reach one day past endUtc. Example: roll 10 Mar 14:00, last safe 15 Mar 14:00, endUtc 12
        // Mar 00:00 gives 9 Mar 14:00 to 13 Mar 00:00.
        return (AsUtc(rollTimeUtc).AddDays(-DaysBeforeRoll), defaultEnd.AddDays(DaysAfterLastSafe));
    }

    /// <summary>
    /// Every roll is resolved every run; only warmup/backtest membership separates them.
    /// </summary>
    public static IReadOnlyList<FuturesRollContractWindow> ForRolls(string root,
        IReadOnlyList<FuturesRollEvent> rolls, DateTime startDate, int warmupDays, DateTime endDate,
        TimeOnly? executionTime = null)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        var execution = executionTime ?? FuturesAutoRollSettings.DefaultExecutionTime;
        var windows = new List<FuturesRollContractWindow>();
        for (var i = 0; i < rolls.Count; i++)
        {
            var roll = rolls[i];
            var utc = AsUtc(roll.RollTimeUtc);
            if (!IsRollInRun(utc, startDate, warmupDays, endDate))
                continue;
            var (safeDate, safeUtc) = LastSafe(root, roll.FromSymbol, utc, execution);
            var (start, end) = RollWindow(utc, safeUtc, endDate);
            // i is the index in the list passed in, which ContractsReadByRun has already sorted by
            // roll time.
            windows.Add(new FuturesRollContractWindow(i, roll.FromSymbol, roll.ToSymbol, utc,
                start, end, safeDate, safeUtc));
        }
        return windows;
    }

    /// <summary>
    /// Exact set of contract files the provider read for the given warmup window: from each
    /// roll that <see cref="IsRollInRun"/> resolves, <c>from_symbol</c> and <c>to_symbol</c>.
    /// Ordered by roll time and deduplicated ordinal-ignore-case; never the full historical chain.
    /// </summary>
    public static IReadOnlyList<string> ContractsReadByRun(string root, IReadOnlyList<FuturesRollEvent> rolls,
        DateTime startDate, int warmupDays, DateTime endDate)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        var contracts = new List<string>();
        // Sorting first makes the output follow roll time. The first spelling seen of a symbol is
        // the one kept.
        foreach (var window in ForRolls(root, System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(rolls, static roll => roll.RollTimeUtc)),
                     startDate, warmupDays, endDate))
        {
            foreach (var symbol in new[] { window.FromContract, window.ToContract })
            {
                if (!string.IsNullOrWhiteSpace(symbol)
                    && !System.Linq.Enumerable.Contains(contracts, symbol, StringComparer.OrdinalIgnoreCase))
                    contracts.Add(symbol);
            }
        }
        return contracts;
    }

    /// <summary>
    /// Per-contract data windows for a run ending at the earlier of the requested end and now:
    /// each active contract is opened <see cref="DaysBeforeActiveWindow"/> days before its
    /// lifecycle start (or the data start) and widened by the roll window of every roll inside
    /// the run, for both the rolled-from and the rolled-to contract.
    /// </summary>
    public static IReadOnlyList<FuturesContractWindow> ForRun(FuturesProduct product,
        DateTime dataStartUtc, DateTime endUtc, DateTime utcNow,
        Func<string, FuturesContractDates>? metadata = null,
        int? daysOverride = null,
        FuturesRollOverrides? overrides = null,
        TimeOnly? executionTime = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        var cStart = AsUtc(dataStartUtc);
        var cEnd = AsUtc(endUtc);
        var cNow = AsUtc(utcNow);
        var runEnd = cEnd > cNow ? cNow : cEnd;
        var result = new List<FuturesContractWindow>();
        // When the earlier of end and now is not after the data start, the result is empty.
        if (runEnd <= cStart)
            return result;
        var execution = executionTime ?? FuturesAutoRollSettings.DefaultExecutionTime;
        var active = FuturesRollRules.ContractsActiveBetween(
            product, cStart, runEnd, metadata, daysOverride, overrides);
        var intervals = new (DateTime Start, DateTime End)[active.Count];

        void Expand(int index, DateTime start, DateTime end)
        {
            var current = intervals[index];
            intervals[index] = (
                start < current.Start ? start : current.Start,
                end > current.End ? end : current.End);
        }

        for (var i = 0; i < active.Count; i++)
        {
            var (_, lifecycleStart, lifecycleEnd) = active[i];
            // Opens at the later of lifecycle start and data start, then backs off four days, so a
            // window may begin before dataStartUtc.
            var open = lifecycleStart is { } ls && ls > cStart ? ls : cStart;
            intervals[i] = (open.AddDays(-DaysBeforeActiveWindow),
                lifecycleEnd < runEnd ? lifecycleEnd : runEnd);
        }

        for (var i = 0; i < active.Count; i++)
        {
            var (entry, _, rollTime) = active[i];
            // Rolls are tested against cEnd, not runEnd, so a roll after now but before the
            // requested end still widens windows; the clip below cuts them back to runEnd.
            if (!IsRollInRun(rollTime, cStart, 0, cEnd))
                continue;
            // ContractMonth is split as yyyymm, so 202503 gives year 2025, month 3.
            var safe = Candidate(product, entry.ContractMonth / 100, entry.ContractMonth % 100, execution).SessionUtc;
            var (start, end) = RollWindow(rollTime, safe, cEnd);
            Expand(i, start, end);
            // The next entry in active is taken as the rolled-to contract, so active must be in
            // roll order for the widening to reach the right contract.
            if (i + 1 < active.Count)
                Expand(i + 1, start, end);
        }

        for (var i = 0; i < active.Count; i++)
        {
            var start = intervals[i].Start;
            var end = intervals[i].End;
            if (end > runEnd) end = runEnd;
            // Contracts whose window is empty after clipping are dropped.
            if (end <= start) continue;
            result.Add(new FuturesContractWindow(active[i].Item1, start, end));
        }
        return result;
    }

    /// <summary>Defensive: provider call sites must pass true UTC instants.</summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
