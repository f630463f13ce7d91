/*
 * Keeps a small per-loader cache of loaded historical bar lists, and turns a symbol's source bars
 * into bars for every timeframe configured for that symbol. Cached payloads live in a dictionary
 * plus a linked list ordered from least to most recently used, all guarded by one lock and bounded
 * by an entry count and a total bar count. Loads for the same request share one in-flight task,
 * which stores its result through the eviction path before returning it. Consolidation trims bars
 * at the data end and picks a managed or native path per timeframe. It then merges the results
 * with the source bars into one time-sorted list.
 */
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace WELVORO.Engine;

/// <summary>
/// Orchestrates the backtest: loads data via <see cref="IDataLoader"/>, consolidates bars,
/// merges slices in time order, drives the C# algorithm safely, and exposes the engine-facing view for the algorithm.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Caps the bars summed over all payloads in one cache, alongside a cap of 8 resident entries;
    /// a single payload larger than this is still stored once everything else has been evicted.
    /// </summary>
    private const long HistoricalCacheBarBudget = 2_000_000L;
    private const int HistoricalCacheResidentBudget = 8;

    private bool TryGetCachedHistoricalPayload(HistoricalDataRequest request, out List<Bar>? payload, IDataLoader? sourceLoader = null)
    {
        // State is looked up by the given loader, falling back to we, so payloads from different
        // loaders never share entries.
        var cache = ym.GetValue(sourceLoader ?? we, static _ => new HistoricalCacheState());
        lock (cache.SyncRoot)
        {
            if (!cache.Entries.TryGetValue(request, out var retained))
            {
                payload = null;
                return false;
            }

            // A hit moves the entry to the tail so it is evicted last; the caller gets the cached
            // list itself, not a copy.
            TouchHistoricalEntry(cache, request);
            payload = retained;
            return true;
        }
    }

    /// <summary>
    /// Concurrent callers for the same request share one load task while it is in flight. Its
    /// completion clears it, so a failed load is not remembered and the next call retries.
    /// </summary>
    private Task<List<Bar>> GetOrCreateHistoricalPayloadAsync(
        HistoricalDataRequest request,
        Func<CancellationToken, Task<List<Bar>>> loadAsync,
        CancellationToken cancellationToken,
        IDataLoader? sourceLoader = null)
    {
        var cache = ym.GetValue(sourceLoader ?? we, static _ => new HistoricalCacheState());
        var task = cache.InFlight.GetOrAdd(request, async _ =>
        {
            var loaded = await loadAsync(cancellationToken).ConfigureAwait(false);
            // ToList makes a new list, so the cache keeps its own list rather than the one the
            // loader returned.
            List<Bar> retained = loaded.ToList();
            lock (cache.SyncRoot)
            {
                StoreHistoricalPayload(cache, request, retained);
            }

            return retained;
        });
        // The pair overload removes the entry only while it still maps to this exact task, so a
        // newer task stored under the same request is left alone.
        _ = task.ContinueWith(t => cache.InFlight.TryRemove(KeyValuePair.Create(request, t)), TaskScheduler.Default);
        return task;
    }

    private static void StoreHistoricalPayload(HistoricalCacheState cache, HistoricalDataRequest request, List<Bar> retained)
    {
        // Replacing an existing entry keeps its slot, runs no eviction and only adjusts the bar
        // total by the size difference.
        if (cache.Entries.TryGetValue(request, out var previous))
        {
            cache.RetainedBarCount -= previous.Count;
            cache.Entries[request] = retained;
            cache.RetainedBarCount = checked(cache.RetainedBarCount + retained.Count);
            TouchHistoricalEntry(cache, request);
            return;
        }

        // Evict least recently used payloads until the incoming one fits both budgets.
        for (var node = cache.Lru.First;
             node is not null && (cache.Entries.Count >= HistoricalCacheResidentBudget
                                   || cache.RetainedBarCount + retained.Count > HistoricalCacheBarBudget);
             node = cache.Lru.First)
        {
            // The head is the least recently used entry. With 8 entries resident, one eviction
            // leaves 7 before the add; with 1,500,000 bars cached and 800,000 incoming, entries
            // are evicted from the head until the sum is at most 2,000,000. The loop ends if the
            // list empties.
            var stale = node.Value;
            cache.Lru.RemoveFirst();
            cache.Nodes.Remove(stale);
            if (cache.Entries.Remove(stale, out var evicted))
            {
                cache.RetainedBarCount -= evicted.Count;
            }
        }

        // The key was shown absent above under the same lock the caller holds, so Add cannot hit a
        // duplicate.
        cache.Entries.Add(request, retained);
        cache.Nodes.Add(request, cache.Lru.AddLast(request));
        cache.RetainedBarCount = checked(cache.RetainedBarCount + retained.Count);
    }

    private static void TouchHistoricalEntry(HistoricalCacheState cache, HistoricalDataRequest request)
    {
        if (!cache.Nodes.TryGetValue(request, out var node))
        {
            return;
        }

        // Moving the existing node to the tail keeps the Nodes map pointing at a live node without
        // re-inserting it.
        cache.Lru.Remove(node);
        _ = cache.Lru.AddLast(node);
    }

    private List<Bar> ConsolidateRequestedBars(List<Bar> source, SymbolConfig config, DateTime dataEndDate)
    {
        var symbol = config.Symbol;
        var alignment = ResolveBarPeriodAlignment(symbol);

        if (GetConfiguredDataEnd(config) != null)
        {
            // This trims the caller's list in place, so the copy below and every consolidation see
            // only bars before the exclusive end.
            var removedLoadedBoundary = source.RemoveAll(bar => bar.Time >= dataEndDate);
            wg?.LogInformation(
                "Removed {Removed} loaded {Symbol} bars at or after the exclusive completed-data end boundary.",
                symbol, removedLoadedBoundary);
        }

        var managedAlignmentMode = alignment.Mode is BarPeriodAlignmentMode.SessionOffset or BarPeriodAlignmentMode.DataFeed;
        // Modes other than the two managed ones are cast to the native enum and must have a
        // matching defined value there, otherwise the call fails before any work is done.
        if (!managedAlignmentMode && !Enum.IsDefined((NativeBarPeriodAlignmentMode)alignment.Mode))
        {
            throw new NotSupportedException($"Unsupported bar-period alignment mode '{alignment.Mode}'.");
        }

        var expanded = new List<Bar>(source);
        // Only timeframes paired with this symbol in wk are produced; duplicates are removed so
        // each is consolidated once.
        var configuredTimeframes = wk
            .Where(pair => pair.Symbol == symbol)
            .Select(static pair => pair.Timeframe)
            .Distinct()
            .ToList();

        Timeframe? sourceTimeframe = null;
        if (configuredTimeframes.Count > 0 && source.Count > 0)
        {
            sourceTimeframe = source[0].Timeframe;
            // The first bar's timeframe stands for the whole source, so mixed timeframes are
            // rejected.
            if (source.Any(bar => bar.Timeframe != sourceTimeframe))
            {
                throw new InvalidDataException(
                    $"Source bars for '{symbol}' mix timeframes, but consolidation requires a single source timeframe.");
            }
        }

        NativeAmmbBarRecord[]? nativeBars = null;
        var volumeScale = source.Count == 0 ? 1L : source[0].VolumeScale;
        var volumeKind = source.Count == 0 ? default : source[0].VolumeKind;
        // Native records cannot carry differing volume kinds or a non-unit volume scale, and Forex
        // and Crypto markets also take the managed consolidator.
        var requiresManagedConsolidation = source.Any(bar => bar.VolumeKind != volumeKind)
            || symbol.Market is Market.Forex or Market.Crypto
            || volumeScale != 1L
            || source.Any(bar => bar.VolumeScale != volumeScale);

        foreach (var eventTimeframe in configuredTimeframes)
        {
            // Bars at the source timeframe are already in the expanded list, so they are not built
            // again.
            if (sourceTimeframe == eventTimeframe)
            {
                continue;
            }

            if (sourceTimeframe > eventTimeframe)
            {
                throw new InvalidDataException(
                    $"Source bars for '{symbol}' are '{sourceTimeframe}', which is coarser than the requested '{eventTimeframe}'.");
            }

            // The DataFeed alignment mode is always consolidated by the managed path as well.
            if (requiresManagedConsolidation || alignment.Mode == BarPeriodAlignmentMode.DataFeed)
            {
                var consolidatedBars = new List<Bar>();
                var consolidator = new BarConsolidator(eventTimeframe, alignment);
                consolidator.BarConsolidated += consolidatedBars.Add;

                foreach (var bar in source)
                {
                    consolidator.Update(bar);
                }
                consolidator.FlushIfCompleted(dataEndDate);

                expanded.AddRange(consolidatedBars);
                wg?.LogDebug("Loaded PRODUCT_CONSOLIDATED_DEBT_1: normalized C# FX filter logic: {Count} bars for {Request}.", consolidatedBars.Count, eventTimeframe);
                continue;
            }

            // Encoding happens once, on first need, and is reused for every later native
            // timeframe.
            nativeBars ??= EncodeNativeBars(source);
            var consolidatedRecords = alignment.Mode == BarPeriodAlignmentMode.SessionOffset
                ? ConsolidateSessionAlignedBars(nativeBars, source, eventTimeframe, alignment, dataEndDate, symbol)
                : NativeEngine.ConsolidateAmmbBars(
                    nativeBars, eventTimeframe.Unit, eventTimeframe.Value, alignment.Mode, alignment.SessionStartOffset, dataEndDate);
            var nativeConsolidated = consolidatedRecords
                .Select(record => DecodeNativeBar(record, symbol, eventTimeframe, volumeScale, volumeKind))
                .ToList();

            expanded.AddRange(nativeConsolidated);
            wg?.LogDebug("Loaded PRODUCT_CONSOLIDATED_DEBT_1: normalized C# FX filter logic: {Count} bars for {Request}.", nativeConsolidated.Count, eventTimeframe);
        }

        // Consolidated bars can also fall at or after the end boundary, so the merged list is
        // trimmed again.
        expanded.RemoveAll(bar => bar.Time >= dataEndDate);

        // List.Sort is not stable, so bars sharing a time across timeframes may come out in any
        // order.
        expanded.Sort((a, b) => a.Time.CompareTo(b.Time));
        return expanded;
    }
}
