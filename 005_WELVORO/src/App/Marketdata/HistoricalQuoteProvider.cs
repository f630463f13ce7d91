/*
 * Serves quotes, bars, quote streams and tick timestamps for simulated symbols from an in-memory
 * tick cache per symbol, filled on demand from an IDataLoader. Each public query first calls
 * EnsureLoaded, which rounds the requested window out to whole minutes and skips loading when a
 * recorded covered range already contains it. Otherwise it reads the loader to the end
 * synchronously, converts ticks to quotes and merges them into the cache. The cache and the
 * covered-range lists share one lock; loading runs outside it, and only the merge and the coverage
 * update run inside. Lookups then binary-search the sorted timestamps through FindIndex.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using App.Memory;
using Localization;
using Microsoft.Extensions.Logging;

namespace App.Marketdata;

/// <summary>
/// Lazy quote provider for exact-symbol tick history.
///
/// Range cache invariant:
/// - cached ranges store [from, to), not just the last loading endpoint;
/// - requests already fully inside a cached covered range skip file loading;
/// - other requests load the requested range rounded out to whole minutes.
/// </summary>
internal sealed class HistoricalQuoteProvider : IQuoteProvider
{
    private readonly IDataLoader _dataLoader;
    private readonly ILogger? _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Symbol names match case-insensitively, and each symbol keeps at most one quote per timestamp
    /// because the SortedList is keyed by time.
    /// </summary>
    private readonly Dictionary<string, SortedList<DateTime, Quote2>> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ranges for each symbol are kept sorted by start and disjoint by MarkCovered, which lets
    /// IsCovered stop at the first range starting after the request.
    /// </summary>
    private readonly Dictionary<string, List<(DateTime FromUtc, DateTime ToUtc)>> _coveredRanges =
        new(StringComparer.OrdinalIgnoreCase);

    public HistoricalQuoteProvider(string dataFolder, string? marketFolderOverride = null, ILogger? logger = null)
        : this(new FileDataLoader(dataFolder, marketFolderOverride: marketFolderOverride), logger)
    {
    }

    public HistoricalQuoteProvider(IDataLoader dataLoader, ILogger? logger = null)
    {
        _dataLoader = dataLoader ?? throw new ArgumentNullException(nameof(dataLoader));
        _logger = logger;
    }

    /// <summary>
    /// Returns the latest cached quote at or before the timestamp. Only the minute containing it is
    /// loaded, so a tick from an earlier minute is found only if an earlier call already cached it.
    /// </summary>
    public Quote2? GetQuote(SimulatedSymbol symbol, DateTime timestampUtc)
    {
        var at = DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc);
        EnsureLoaded(symbol, at, at.AddMilliseconds(1), CancellationToken.None);

        lock (_sync)
        {
            if (!_cache.TryGetValue(symbol.SymbolName, out var ticks) || ticks.Count == 0)
                return null;

            // FindFloorIndex returns the first key strictly after at, so subtracting one gives the
            // last key at or before at; for keys 10:00 and 10:02 and at = 10:02 it returns 2, so
            // the quote at 10:02 is used.
            var index = FindFloorIndex(ticks.Keys, at) - 1;
            if (index < 0)
                return null;

            return ticks.Values[index];
        }
    }

    public Bar2? GetTermQuote(SimulatedSymbol symbol, DateTime timestampUtc, TimeSpan lookback)
    {
        var fromUtc = DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc);
        // The window runs forward from timestampUtc. A negative lookback gives an empty window, so
        // the result is null.
        var toUtc = fromUtc + lookback;
        EnsureLoaded(symbol, fromUtc, toUtc, CancellationToken.None);

        var ticks = GetTicksInRange(symbol, fromUtc, toUtc);
        if (ticks.Count == 0)
            return null;

        // The bar is built from mid prices: first, highest, lowest and last mid of the window,
        // plus the tick count.
        var prices = ticks.Select(tick => tick.Mid).ToList();
        return new Bar2(
            fromUtc,
            prices.First(),
            prices.Max(),
            prices.Min(),
            prices.Last(),
            ticks.Count);
    }

    /// <summary>
    /// Everything is loaded up front; the stream then yields a copied array, so later cache changes
    /// do not affect a running enumeration.
    /// </summary>
    public async IAsyncEnumerable<Quote2> StreamQuotes(SimulatedSymbol symbol, DateTime fromUtc, DateTime toUtc, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);
        EnsureLoaded(symbol, from, to, cancellationToken);

        foreach (var quote in GetTicksInRange(symbol, from, to))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return quote;
            // Yields control between items so a consumer loop does not run entirely synchronously.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Returns the sorted, de-duplicated union of cached tick timestamps of all symbols strictly
    /// after fromUtc and strictly before toUtc.
    /// </summary>
    public IReadOnlyList<DateTime> GetExpiryDates(IReadOnlyCollection<SimulatedSymbol> symbols, DateTime fromUtc, DateTime toUtc)
    {
        var normalizedFrom = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        var normalizedTo = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);
        var timestamps = new SortedSet<DateTime>();

        foreach (var item in symbols)
        {
            EnsureLoaded(item, normalizedFrom, normalizedTo, CancellationToken.None);

            lock (_sync)
            {
                if (!_cache.TryGetValue(item.SymbolName, out var ticks))
                    continue;

                var endIndex = FindCeilingIndex(ticks.Keys, normalizedTo);
                var startIndex = FindFloorIndex(ticks.Keys, normalizedFrom);

                // Keys between the first one after normalizedFrom and the first one at or after
                // normalizedTo, so a tick exactly at fromUtc is excluded.
                for (var index = startIndex; index < endIndex; index++)
                    timestamps.Add(ticks.Keys[index]);
            }
        }

        return timestamps.ToList();
    }

    /// <summary>
    /// Finds the earliest tick strictly after fromUtc across the symbols, searching at most seven
    /// days ahead.
    /// </summary>
    public DateTime? GetNextExpiry(IReadOnlyCollection<SimulatedSymbol> symbols, DateTime fromUtc)
    {
        if (symbols.Count == 0)
            return null;

        var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        // A hit here comes straight from the cache, without loading any uncached gap before it.
        var cached = FindNextCachedTimestamp(symbols, from);
        if (cached.HasValue)
            return cached;

        var toUtc = from.AddDays(7);
        var from1m = TruncateToMinute(from);
        var to1m = TruncateToMinute(toUtc).AddMinutes(1);

        // When every symbol already has the whole probe window loaded, nothing further can appear.
        var allCovered = true;
        foreach (var symbol in symbols)
        {
            if (!IsCovered(symbol.SymbolName, from1m, to1m))
                allCovered = false;
        }

        // Returns null without loading when every symbol already covers the whole seven-day
        // window.
        if (allCovered)
            return null;

        var windowStart = from;
        var step = TimeSpan.FromMinutes(1);
        // Windows grow as 1, 5, 15 and then 60 minutes, so from 10:00:30 they cover up to
        // 10:01:30, 10:06:30, 10:21:30 and 11:21:30, then advance an hour at a time; the last is
        // clipped to toUtc.
        while (windowStart < toUtc)
        {
            var windowEnd = windowStart + step;
            if (windowEnd > toUtc)
                windowEnd = toUtc;

            foreach (var symbol in symbols)
                EnsureLoaded(symbol, windowStart, windowEnd, CancellationToken.None);

            cached = FindNextCachedTimestamp(symbols, from);
            if (cached.HasValue)
                return cached;

            step = GrowProbeStep(step);
            windowStart = windowEnd;
        }

        return null;
    }

    /// <summary>
    /// Takes the smallest first-key-after-fromUtc over all symbols; symbols without a cache or
    /// without later ticks are skipped.
    /// </summary>
    private DateTime? FindNextCachedTimestamp(IReadOnlyCollection<SimulatedSymbol> symbols, DateTime fromUtc)
    {
        DateTime? next = null;

        lock (_sync)
        {
            foreach (var symbol in symbols)
            {
                if (!_cache.TryGetValue(symbol.SymbolName, out var ticks))
                    continue;

                var index = FindFloorIndex(ticks.Keys, fromUtc);
                if (index == ticks.Count)
                    continue;

                var candidate = ticks.Keys[index];
                if (!next.HasValue || candidate < next.Value)
                    next = candidate;
            }
        }

        return next;
    }

    /// <summary>
    /// Any step under 5 minutes becomes 5, under 15 becomes 15, and anything larger becomes one
    /// hour.
    /// </summary>
    private static TimeSpan GrowProbeStep(TimeSpan step)
    {
        if (step < TimeSpan.FromMinutes(5))
            return TimeSpan.FromMinutes(5);

        if (step < TimeSpan.FromMinutes(15))
            return TimeSpan.FromMinutes(15);

        return TimeSpan.FromHours(1);
    }

    public void RefreshQuotes(SimulatedSymbol symbol, DateTime fromUtc, DateTime toUtc) =>
        EnsureLoaded(symbol, fromUtc, toUtc, CancellationToken.None);

    /// <summary>
    /// Loading runs outside the lock, so concurrent calls may load the same window; both results
    /// are merged under the lock and the later write for a timestamp wins.
    /// </summary>
    private void EnsureLoaded(SimulatedSymbol symbol, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);
        // An empty or inverted window is widened to one millisecond so it still maps to one whole
        // minute.
        if (to <= from)
            to = from.AddMilliseconds(1);

        var from1m = TruncateToMinute(from);
        // The end always gains a minute after truncation, so 10:00:30 to 10:05:00 loads and covers
        // 10:00 to 10:06.
        var to1m = TruncateToMinute(to).AddMinutes(1);
        if (IsCovered(symbol.SymbolName, from1m, to1m))
            return;

        var marketSymbol = Symbol.Parse(symbol.SymbolName);
        var loaded = new List<Quote2>();

        IAsyncEnumerable<Tick> sourceTicks;
        // A FileDataLoader is asked through its exact-symbol method; any other loader uses the
        // interface method.
        if (_dataLoader is FileDataLoader exactFileLoader)
        {
            sourceTicks = exactFileLoader.LoadTicksExactAsync(
                marketSymbol,
                from1m,
                to1m,
                cancellationToken);
        }
        else
        {
            sourceTicks = _dataLoader.LoadTicksAsync(
                marketSymbol,
                from1m,
                to1m,
                cancellationToken);
        }

        var enumerator = sourceTicks.GetAsyncEnumerator(cancellationToken);
        try
        {
            // The async enumerator is drained by blocking on each step, which keeps EnsureLoaded
            // synchronous for all callers.
            while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                loaded.Add(ToQuote(symbol, enumerator.Current));
        }
        finally
        {
            // Disposal runs even when loading throws or is cancelled.
            enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        // OrderBy is stable, so ticks sharing a timestamp keep loader order and the last one wins
        // in both the merge and the indexer path.
        var ordered = loaded.OrderBy(quote => quote.TimestampUtc).ToArray();

        lock (_sync)
        {
            var cache = GetCache(symbol);
            // New ticks inside the cached span trigger a rebuild; otherwise ticks that are already
            // cached or at or after the cache end are written by key.
            if (HasTicksMissingBeforeCacheEnd(cache, ordered))
            {
                _cache[symbol.SymbolName] = MergeTicks(cache, ordered);
            }
            else
            {
                foreach (var quote in ordered)
                    cache[quote.TimestampUtc] = quote;
            }

            if (!_coveredRanges.TryGetValue(symbol.SymbolName, out var ranges))
            {
                ranges = new List<(DateTime FromUtc, DateTime ToUtc)>();
                _coveredRanges[symbol.SymbolName] = ranges;
            }

            // The window is recorded even when nothing was loaded, so an empty window is not
            // loaded again.
            MarkCovered(ranges, from1m, to1m);
        }

        if (loaded.Count == 0)
            _logger?.LogDebug(StringTable.StringAt320(), symbol.SymbolName, from1m, to1m);
    }

    /// <summary>
    /// Drops seconds and sub-second parts, for example 10:05:42.7 becomes 10:05:00.
    /// </summary>
    private static DateTime TruncateToMinute(DateTime timestampUtc)
    {
        var utc = DateTime.SpecifyKind(timestampUtc.ToUniversalTime(), DateTimeKind.Utc);
        return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Returns a copy of the quotes with timestamps in [fromUtc, toUtc), or an empty list when the
    /// symbol has no cache or the window holds no keys.
    /// </summary>
    private IReadOnlyList<Quote2> GetTicksInRange(SimulatedSymbol symbol, DateTime fromUtc, DateTime toUtc)
    {
        lock (_sync)
        {
            if (!_cache.TryGetValue(symbol.SymbolName, out var ticks))
                return [];

            var startIndex = FindCeilingIndex(ticks.Keys, fromUtc);
            var endIndex = FindCeilingIndex(ticks.Keys, toUtc);

            if (endIndex <= startIndex)
                return [];

            var result = new Quote2[endIndex - startIndex];
            for (var index = startIndex; index < endIndex; index++)
                result[index - startIndex] = ticks.Values[index];

            return result;
        }
    }

    /// <summary>
    /// Creates and stores an empty list on first use; callers hold the lock.
    /// </summary>
    private SortedList<DateTime, Quote2> GetCache(SimulatedSymbol symbol)
    {
        if (!_cache.TryGetValue(symbol.SymbolName, out var ticks))
        {
            ticks = new SortedList<DateTime, Quote2>();
            _cache[symbol.SymbolName] = ticks;
        }

        return ticks;
    }

    /// <summary>
    /// True when the loaded ticks fall inside the cached span and at least one of them is not
    /// yet cached, so a full merge is cheaper than inserting into the middle of the list.
    /// </summary>
    private static bool HasTicksMissingBeforeCacheEnd(
        SortedList<DateTime, Quote2> cache,
        IReadOnlyList<Quote2> loadedTicks)
    {
        // An empty cache or empty load needs no merge, since indexer writes handle it.
        if (cache.Count == 0 || loadedTicks.Count == 0)
            return false;

        var cacheLastUtc = cache.Keys[cache.Count - 1];
        // Starts at the first cached key at or after the first loaded tick; a loaded tick before
        // the cache start then fails the equality test and forces a merge.
        var cacheIndex = FindCeilingIndex(cache.Keys, loadedTicks[0].TimestampUtc);

        foreach (var loaded in loadedTicks)
        {
            var loadedTimestamp = loaded.TimestampUtc;
            // Once a loaded tick reaches the last cached key, the remaining ticks are written by
            // key, appending at the end.
            if (loadedTimestamp >= cacheLastUtc)
                return false;

            // Cannot run past the list, because loadedTimestamp is below the last cached key.
            while (cache.Keys[cacheIndex] < loadedTimestamp)
                cacheIndex++;

            // For cache 10:00, 10:05, 10:10 and loaded 10:05, 10:07, the tick at 10:07 stops at
            // 10:10 and reports a missing tick.
            if (cache.Keys[cacheIndex] != loadedTimestamp)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Merges two sorted sequences into a new list; on equal timestamps the loaded quote replaces
    /// the cached one.
    /// </summary>
    private static SortedList<DateTime, Quote2> MergeTicks(
        SortedList<DateTime, Quote2> cache,
        IReadOnlyList<Quote2> loadedTicks)
    {
        var merged = new SortedList<DateTime, Quote2>(cache.Count + loadedTicks.Count);
        var cacheIndex = 0;
        var loadedIndex = 0;

        while (cacheIndex < cache.Count || loadedIndex < loadedTicks.Count)
        {
            // A cached entry is copied only when strictly earlier than the next loaded tick, so
            // keys stay strictly increasing and Add never meets a duplicate.
            if (cacheIndex < cache.Count
                && (loadedIndex >= loadedTicks.Count || cache.Keys[cacheIndex] < loadedTicks[loadedIndex].TimestampUtc))
            {
                merged.Add(cache.Keys[cacheIndex], cache.Values[cacheIndex]);
                cacheIndex++;
                continue;
            }

            var incoming = loadedTicks[loadedIndex++];
            // Collapses a run of loaded ticks with one timestamp to the last of them.
            while (loadedIndex < loadedTicks.Count && loadedTicks[loadedIndex].TimestampUtc == incoming.TimestampUtc)
                incoming = loadedTicks[loadedIndex++];

            // Drops the cached entry that the loaded quote replaces.
            if (cacheIndex < cache.Count && cache.Keys[cacheIndex] == incoming.TimestampUtc)
                cacheIndex++;

            merged.Add(incoming.TimestampUtc, incoming);
        }

        return merged;
    }

    /// <summary>
    /// Inserts [fromUtc, toUtc) and absorbs every overlapping or touching range into one.
    /// </summary>
    private static void MarkCovered(
        List<(DateTime FromUtc, DateTime ToUtc)> ranges,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var startIndex = 0;

        // Skips ranges ending before the new start; a range ending exactly at fromUtc is merged,
        // not skipped.
        while (startIndex < ranges.Count && ranges[startIndex].ToUtc < fromUtc)
            startIndex++;

        var endIndex = startIndex;

        // With ranges 10:00-10:05 and 10:10-10:15, marking 10:05-10:10 absorbs both and leaves a
        // single range 10:00-10:15.
        while (endIndex < ranges.Count && ranges[endIndex].FromUtc <= toUtc)
        {
            if (ranges[endIndex].FromUtc < fromUtc)
                fromUtc = ranges[endIndex].FromUtc;

            if (ranges[endIndex].ToUtc > toUtc)
                toUtc = ranges[endIndex].ToUtc;

            endIndex++;
        }

        ranges.RemoveRange(startIndex, endIndex - startIndex);
        ranges.Insert(startIndex, (fromUtc, toUtc));
    }

    /// <summary>
    /// True only when a single recorded range contains the whole request; because ranges are
    /// disjoint and sorted, the first range starting after fromUtc ends the search.
    /// </summary>
    private bool IsCovered(string symbolName, DateTime fromUtc, DateTime toUtc)
    {
        lock (_sync)
        {
            if (!_coveredRanges.TryGetValue(symbolName, out var ranges))
                return false;

            foreach (var range in ranges)
            {
                if (range.FromUtc > fromUtc)
                    return false;

                if (range.ToUtc >= toUtc)
                    return true;
            }

            return false;
        }
    }

    private static int FindCeilingIndex(IList<DateTime> timestamps, DateTime timestampUtc)
    {
        return FindIndex(timestamps, timestampUtc, inclusiveExactMatch: false);
    }

    private static int FindFloorIndex(IList<DateTime> timestamps, DateTime timestampUtc)
    {
        return FindIndex(timestamps, timestampUtc, inclusiveExactMatch: true);
    }

    /// <summary>
    /// Binary search returning the first index whose key is at or after timestampUtc, or strictly
    /// after it when inclusiveExactMatch is set; it returns Count when no such key exists.
    /// </summary>
    private static int FindIndex(IList<DateTime> timestamps, DateTime timestampUtc, bool inclusiveExactMatch)
    {
        var lower = 0;
        var upper = timestamps.Count;

        while (lower < upper)
        {
            var middle = lower + ((upper - lower) / 2);
            var current = timestamps[middle];

            if (current < timestampUtc || (inclusiveExactMatch && current == timestampUtc))
                lower = middle + 1;
            else
                upper = middle;
        }

        return lower;
    }

    /// <summary>
    /// Missing bid or ask falls back to the trade price, and the mid is their average: bid 1.1000
    /// and ask 1.1002 give 1.1001.
    /// </summary>
    private static Quote2 ToQuote(SimulatedSymbol symbol, Tick tick)
    {
        var bid = tick.BidPrice ?? tick.Price;
        var ask = tick.AskPrice ?? tick.Price;
        var mid = (bid + ask) / 2m;

        return new Quote2(
            DateTime.SpecifyKind(tick.Timestamp.ToUniversalTime(), DateTimeKind.Utc),
            mid,
            bid,
            ask,
            symbol.ToScaledInteger(bid),
            symbol.ToScaledInteger(ask));
    }

}
