/*
 * Holds per-contract futures roll overrides, each giving a roll trading date and/or an offset for
 * a symbol and contract month, and answers lookups and fingerprints against them. Load builds an
 * instance from the override store for one data folder and provider and keeps it in a process-wide
 * cache. A cached instance is reused only while its generation still matches the static counter
 * and it is younger than CacheLifetime. Invalidate bumps that counter so the next Load rereads the
 * store.
 */
#nullable enable

using System.Collections.Concurrent;
using WELVORO.Core.Services;

namespace WELVORO.Core.Futures;

public sealed class FuturesRollOverrides
{
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keyed by the full folder path, a '|' and the lowercased provider id, compared
    /// case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (FuturesRollOverrides Overrides, long Generation, DateTime FetchedAt)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static FuturesRollOverrides Empty { get; } = new(Array.Empty<FuturesContractRollOverride>());

    /// <summary>
    /// Read with Interlocked.Read in Load and incremented by Invalidate, so any entry stamped with
    /// an older value is ignored.
    /// </summary>
    private static long Generation;

    private readonly IReadOnlyList<FuturesContractRollOverride> _overrides;

    public FuturesRollOverrides(IEnumerable<FuturesContractRollOverride> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Drops null entries and entries with neither a roll date nor an offset, so every kept
        // entry carries at least one of them.
        _overrides = entries
            .Where(static item => item is not null
                && (item.RollTradingDate.HasValue || item.Offset.HasValue))
            .ToList();
    }

    public IReadOnlyList<FuturesContractRollOverride> Entries => _overrides;

    public bool IsEmpty => _overrides.Count == 0;

    public FuturesContractRollOverride? Find(string symbol, int contractMonth)
    {
        if (string.IsNullOrWhiteSpace(symbol) || _overrides.Count == 0)
        {
            return null;
        }

        foreach (var candidate in _overrides)
        {
            // The symbol is trimmed and matched case-insensitively, and the first entry in list
            // order that also matches the month wins.
            if (!string.Equals(candidate.Symbol, symbol.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Without an explicit month, the roll date's year and month give Y*100+M, so month 3
            // of year Y becomes Y*100+3; with neither value the result is null and never matches.
            var candidateMonth = candidate.ContractMonth
                ?? candidate.RollTradingDate?.Year * 100 + candidate.RollTradingDate?.Month;
            if (candidateMonth != contractMonth)
            {
                continue;
            }

            return candidate;
        }

        return null;
    }

    public DateOnly? FindRollTradingDate(string symbol, int contractMonth)
    {
        return Find(symbol, contractMonth)?.RollTradingDate;
    }

    public decimal? FindOffset(string symbol, int contractMonth)
    {
        return Find(symbol, contractMonth)?.Offset;
    }

    public string? Fingerprint(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        var normalizedRoot = root.Trim().ToUpperInvariant();
        // Keeps entries whose symbol parses, relative to today's UTC date, to the requested root;
        // sorting ordinally makes the joined text independent of entry order.
        var entries = _overrides
            .Where(item => FuturesSymbology.TryParse(item.Symbol, DateOnly.FromDateTime(DateTime.UtcNow), out var parts)
                && string.Equals(parts.Value.Root, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            .Select(static item => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{item.Symbol.ToUpperInvariant()}|{item.ContractMonth}|{item.RollTradingDate:O}|{item.Offset}"))
            .Order(StringComparer.Ordinal)
            .ToList();

        return entries.Count == 0 ? null : string.Join("\n", entries);
    }

    /// <summary>
    /// Builds <see cref="FuturesRollOverrides"/> from the stored overrides plus the user's custom-instrument list.
    /// </summary>
    public static FuturesRollOverrides Load(string dataFolder, string providerId)
    {
        if (string.IsNullOrWhiteSpace(dataFolder) || string.IsNullOrWhiteSpace(providerId))
        {
            return Empty;
        }

        // Different spellings of the same folder share one cache slot because the path is made
        // absolute.
        var cacheKey = Path.GetFullPath(dataFolder) + '|' + providerId.Trim().ToLowerInvariant();
        var generation = Interlocked.Read(ref Generation);
        var fetchedAt = DateTime.UtcNow;
        if (Cache.TryGetValue(cacheKey, out var cached))
        {
            var cachedEntry = cached;
            // Both checks must pass: the generation must equal the current one and the entry must
            // be under CacheLifetime old.
            if (cachedEntry.Generation == generation && fetchedAt - cachedEntry.FetchedAt < CacheLifetime)
            {
                return cachedEntry.Overrides;
            }
        }

        FuturesRollOverrides loaded;
        try
        {
            var store = new InstrumentOverrideStore(dataFolder);
            // Only records for this provider's market that set a roll date or offset are kept,
            // with symbols trimmed and uppercased.
            loaded = new FuturesRollOverrides(store.LoadOverrides()
                .Concat(store.LoadCustomInstruments())
                .Where(record => (record.RollTradingDate.HasValue || record.RollOffset.HasValue)
                    && string.Equals(record.Market, providerId.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(static record => new FuturesContractRollOverride(
                    record.Symbol.Trim().ToUpperInvariant(),
                    record.RollContractMonth,
                    record.RollTradingDate,
                    record.RollOffset)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // IO, access and argument failures yield Empty, which is cached like a real result
            // until it expires or is invalidated.
            loaded = Empty;
        }

        // The stamped generation was read before loading, so an Invalidate during the load makes
        // this entry stale on the next call.
        Cache[cacheKey] = (loaded, generation, fetchedAt);
        return loaded;
    }

    /// <summary>
    /// Invalidates the process cache after an override write. Other WELVORO processes expire their copy
    /// within <see cref="CacheLifetime"/>.
    /// </summary>
    public static void Invalidate() => Interlocked.Increment(ref Generation);
}
