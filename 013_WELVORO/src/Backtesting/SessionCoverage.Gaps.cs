using System.Collections.Concurrent;
using WELVORO.Api.Services;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WalkForwardAudit;

namespace Backtesting;

/// <summary>
/// The coverage scan's settings, its coverage identity, the trading-day test and the gap handler,
/// and the evidence an account's venue gave that a missing range holds no data.
/// </summary>
internal static partial class SessionCoverage
{
    static SessionCoverage()
    {
        LoadTimeout = TimeSpan.FromSeconds(30);
        GapThreshold = TimeSpan.FromMinutes(5);
        Gates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
    }

    /// <summary>The coverage identity of a feed's symbol at a timeframe; the feed id is the provider.</summary>
    private static MarketDataCoverageIdentity CoverageKey(string category, string symbol, Timeframe timeframe, string dataKind) =>
        new(category, string.Empty, category, symbol.ToUpperInvariant(), dataKind, timeframe.ToString());

    /// <summary>The coverage identity of an account's stored bars of a symbol at a timeframe (live coverage checks).</summary>
    internal static MarketDataCoverageIdentity ResolveStoredRange(string providerId, string symbol, Timeframe timeframe, string account) =>
        CoverageKey(providerId, symbol, timeframe, "trendbars") with { Account = account };

    /// <summary>The span the stored receipts confirm, from the first start to the last end; null when none.</summary>
    private static (DateTime From, DateTime To)? StoredSpan(IReadOnlyList<MarketDataCoverageReceipt> receipts) =>
        receipts.Count == 0 ? null : (receipts.Min(static r => r.FromUtc), receipts.Max(static r => r.ToUtc));

    /// <summary>Whether any date from first to last (inclusive) passes the test.</summary>
    private static bool AnyTradingDay(DateOnly first, DateOnly last, Func<DateOnly, bool> isTradingDay)
    {
        for (var date = first; date <= last; date = date.AddDays(1))
        {
            if (isTradingDay(date))
                return true;
        }

        return false;
    }

    private static readonly ConcurrentDictionary<string, List<(DateTime From, DateTime To)>> Evidence = new(StringComparer.Ordinal);

    private static string EvidenceKey(string feedId, string symbol, Timeframe timeframe, string account) =>
        string.Join('|', feedId, symbol.ToUpperInvariant(), timeframe.ToString(), account);

    /// <summary>Records that the account's venue was asked for the range and sent no bars.</summary>
    internal static void RecordEvidence(string feedId, string symbol, Timeframe timeframe, string account, DateTime fromUtc, DateTime toUtc)
    {
        var ranges = Evidence.GetOrAdd(EvidenceKey(feedId, symbol, timeframe, account), static _ => []);
        lock (ranges)
            ranges.Add((fromUtc, toUtc));
    }

    /// <summary>The ranges the account's venue has answered empty for the symbol and timeframe.</summary>
    internal static IReadOnlyList<(DateTime From, DateTime To)> LoadEvidenceRanges(string feedId, string symbol, Timeframe timeframe, string account)
    {
        if (!Evidence.TryGetValue(EvidenceKey(feedId, symbol, timeframe, account), out var ranges))
            return [];
        lock (ranges)
            return ranges.ToArray();
    }

    /// <summary>The parts of a missing range, within the request's window, that no evidence range covers.</summary>
    internal static IEnumerable<(DateTime StartUtc, DateTime EndUtc)> IntersectEvidence(
        string root,
        CoverageRequest request,
        (DateTime StartUtc, DateTime EndUtc) range,
        IReadOnlyList<(DateTime From, DateTime To)> evidence)
    {
        var start = range.StartUtc < request.FromUtc ? request.FromUtc : range.StartUtc;
        foreach (var (from, to) in evidence.Where(e => e.To > range.StartUtc && e.From < range.EndUtc).OrderBy(static e => e.From))
        {
            if (from > start)
                yield return (start, from);
            if (to > start)
                start = to;
        }

        if (start < range.EndUtc)
            yield return (start, range.EndUtc);
    }

    private sealed partial class CoverageState
    {
        /// <summary>
        /// Keeps a gap that the stored coverage does not confirm and in which the symbol's sessions
        /// expect at least one bar; returns true so the scan goes on to the next gap.
        /// </summary>
        internal bool HandleGap(BinaryBarReader.TimestampGap gap)
        {
            var from = gap.PreviousUtc;
            var to = gap.NextUtc;
            if (to <= from)
                return true;
            if (Stored is { } stored && from >= stored.From && to <= stored.To)
                return true;
            if (Timeframe != Timeframe.Daily && !ExpectsBar(from, to))
                return true;

            Ranges.Add((from, to));
            return true;
        }

        private bool ExpectsBar(DateTime from, DateTime to)
        {
            var minute = new DateTime(from.Ticks - (from.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc).AddMinutes(1);
            for (; minute < to && minute < Now; minute = minute.AddMinutes(1))
            {
                if (Calendar.ShouldHaveCompletedMinuteBar(minute))
                    return true;
            }

            return false;
        }
    }
}
