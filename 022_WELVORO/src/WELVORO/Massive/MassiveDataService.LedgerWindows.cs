/*
 * Clips archive security windows to a requested time range, and checks a JSON provider-unavailable
 * ledger against an archive cohort before turning it into load options. ClipWindows keeps the
 * windows that overlap the range, sorts them, trims each one to the range and merges overlapping
 * windows of the same symbol. ParseLedger checks the ledger's version and cohort hash, then checks
 * each interval against the cohort's windows and exchange-day boundaries. It rejects overlapping
 * intervals and returns the sorted intervals with a hash of the raw bytes. Day boundaries are
 * judged in the shared marketTimeZone.
 */
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Built fresh from archiveRoot on each access.
    /// </summary>
    public string QuoteArchiveDirectory =>
        System.IO.Path.Combine(archiveRoot, "MassiveData", "Archives", "QuoteArchives");

    /// <summary>
    /// Trims each window to the range. For example, a 09:00–12:00 window with a range of
    /// 10:00–11:00 becomes 10:00–11:00. Same-symbol windows [1,5) and [3,8) merge into [1,8).
    /// </summary>
    private static List<SymbolScope> ClipWindows(
        IReadOnlyList<MassiveArchiveSecurityWindow> windows,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var result = new List<SymbolScope>();
        // The strict comparisons drop windows that only touch the range edge. Sorting by symbol,
        // then start, places each symbol's windows next to each other in start order, so only the
        // last result entry needs comparing.
        foreach (var window in windows.Where(window => window.FromUtc < toUtc && window.ToUtc > fromUtc)
                     .OrderBy(static window => window.Symbol, StringComparer.Ordinal)
                     .ThenBy(static window => window.FromUtc))
        {
            var clippedFrom = window.FromUtc > fromUtc ? window.FromUtc : fromUtc;
            var clippedTo = window.ToUtc < toUtc ? window.ToUtc : toUtc;
            var clipped = new SymbolScope(window.Symbol, clippedFrom, clippedTo, window.SecurityIdentity);
            if (result.Count > 0)
            {
                var last = result[^1];
                // Because the test is strict, windows that merely touch (last end equals next
                // start) stay as separate entries.
                if (last.Symbol == clipped.Symbol && last.ToUtc > clipped.FromUtc)
                {
                    // Overlapping windows can only be merged when they share a security identity.
                    if (last.SecurityIdentity != clipped.SecurityIdentity)
                        throw new InvalidDataException(
                            "Massive cohort windows of one symbol overlap with different security identities.");
                    // A window lying wholly inside the previous one adds nothing and is skipped.
                    if (clipped.ToUtc > last.ToUtc)
                        result[^1] = new SymbolScope(last.Symbol, last.FromUtc, clipped.ToUtc, last.SecurityIdentity);
                    continue;
                }
            }
            result.Add(clipped);
        }
        return result;
    }

    internal static LoadOptions ParseLedger(byte[] bytes, string path, string expectedCohortSha256,
        MassiveArchiveCohort cohort)
    {
        MassiveProviderUnavailableLedger ledger;
        try
        {
            ledger = JsonSerializer.Deserialize<MassiveProviderUnavailableLedger>(bytes, jsonOptions)
                ?? throw new InvalidDataException("The provider-unavailable certificate is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"Failed to parse Massive provider-unavailable certificate {path}: {exception.Message}", exception);
        }
        // A ledger written for another cohort hash or schema version is rejected as a whole.
        if (ledger.Version != 1 || ledger.CohortSha256 != expectedCohortSha256)
        {
            throw new InvalidDataException(
                $"Massive provider-unavailable certificate {path} is not schema version 1 for cohort {expectedCohortSha256}.");
        }

        // Groups the cohort windows by symbol for the interval lookups below, using ordinal string
        // matching.
        var windowsBySymbol = cohort.Windows.GroupBy(static window => window.Symbol, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.ToArray(), StringComparer.Ordinal);
        foreach (var interval in ledger.Intervals ?? Array.Empty<MassiveProviderUnavailableInterval>())
        {
            // The dataset name must be exactly "trades" or "quotes", and the match is
            // case-sensitive.
            if (interval is null || string.IsNullOrWhiteSpace(interval.Symbol) ||
                !windowsBySymbol.TryGetValue(interval.Symbol, out var symbolWindows) ||
                interval.Dataset is not ("trades" or "quotes"))
            {
                throw new InvalidDataException(
                    $"Massive provider-unavailable certificate {path} contains an interval for an unknown symbol or dataset.");
            }
            if (!interval.ToUtc.HasValue)
            {
                throw new InvalidDataException(
                    $"Massive provider-unavailable certificate {path} interval {interval.Symbol} ({interval.Dataset}) from {interval.FromUtc:O} has no end.");
            }
            // Both ends must have UTC Kind and fall on midnight in the market time zone. Empty or
            // reversed ranges are rejected.
            if (interval.FromUtc.Kind != DateTimeKind.Utc || interval.ToUtc.Value.Kind != DateTimeKind.Utc ||
                interval.ToUtc <= interval.FromUtc ||
                !IsExchangeMidnight(interval.FromUtc) || !IsExchangeMidnight(interval.ToUtc.Value))
            {
                throw new InvalidDataException(
                    $"Massive provider-unavailable certificate {path} interval {interval.Symbol} ({interval.Dataset}) is not a UTC exchange-day range.");
            }
            if (string.IsNullOrWhiteSpace(interval.Reason) || string.IsNullOrWhiteSpace(interval.Evidence) ||
                interval.Evidence.Length > 4096 || interval.Reason.Length > 4096)
            {
                throw new InvalidDataException(
                    $"Massive provider-unavailable certificate {path} interval {interval.Symbol} lacks a reason or evidence of at most 4096 characters.");
            }
            // The interval must fit inside a single cohort window. A span crossing two adjacent
            // windows fails.
            if (!symbolWindows.Any(window => window.FromUtc <= interval.FromUtc && interval.ToUtc <= window.ToUtc))
            {
                throw new InvalidDataException(
                    $"Massive provider-unavailable certificate {path} interval {interval.Symbol} ({interval.FromUtc:O} to {interval.ToUtc:O}) is outside the symbol's cohort windows.");
            }
        }

        // Sorting puts intervals of the same symbol and dataset next to each other, so checking
        // neighbouring pairs is enough. Trades and quotes intervals may overlap each other.
        // Touching intervals such as [Mon,Wed) and [Wed,Fri) pass.
        var intervals = (ledger.Intervals ?? Array.Empty<MassiveProviderUnavailableInterval>())
            .OrderBy(static interval => interval.Symbol, StringComparer.Ordinal)
            .ThenBy(static interval => interval.Dataset, StringComparer.Ordinal)
            .ThenBy(static interval => interval.FromUtc).ToArray();
        if (intervals.Zip(intervals.Skip(1)).Any(static pair =>
                pair.First.Symbol == pair.Second.Symbol && pair.First.Dataset == pair.Second.Dataset &&
                pair.Second.FromUtc < pair.First.ToUtc))
        {
            throw new InvalidDataException($"Massive provider-unavailable certificate {path} contains overlapping intervals for one symbol.");
        }
        // The hash covers the raw file bytes, not the parsed content.
        return new LoadOptions(MassiveQuoteArchive.ComputeSha256Hex(bytes), path, intervals) { Bytes = bytes };
    }

    /// <summary>
    /// True when the UTC instant falls at 00:00 local time in marketTimeZone.
    /// </summary>
    private static bool IsExchangeMidnight(DateTime value) =>
        TimeZoneInfo.ConvertTimeFromUtc(value, marketTimeZone).TimeOfDay == TimeSpan.Zero;
}
