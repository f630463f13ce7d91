/*
 * Static helpers for comparing and preparing research backtests. Verdict compares two engines'
 * trade counts and returns, and GroupPreview maps requested members to feed-suffixed symbols and
 * marks the ones that are not yet present. SortResultsForBatchAnalysis orders batch results stably
 * by a named column. FindBoundaryBarAsync binary-searches a paged bar store for the first or last
 * bar that a filter accepts. The classes share no state, and each result is built only from its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class ResearchParityService
{
    /// <summary>
    /// Gives the gap as a percentage of the magnitude of value, e.g. value 8 and reference 6 give
    /// 25. A value within 1e-6 of zero gives none, so the division is never by zero.
    /// </summary>
    private static double? RelativeGapPct(double? value, double? reference)
    {
        if (value is null || reference is null) return null;
        if (Math.Abs(value.Value) <= 1e-6) return null;
        var ratio = (value - reference) / Math.Abs(value.Value);
        return NormalizePct(ratio * 100);
    }

    /// <summary>A percentage that is not a finite number counts as missing.</summary>
    private static double? NormalizePct(double? pct) => pct is double v && double.IsFinite(v) ? v : null;

    /// <summary>The feed suffix of a member's market, e.g. "F"; none for a blank market.</summary>
    private static string? Feed(string? market) => string.IsNullOrWhiteSpace(market) ? null : market.Trim().ToUpperInvariant();

    public static ResearchParityVerdictResponse Verdict(ResearchParityVerdictRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Error))
            return new ResearchParityVerdictResponse("broken", 1d, true);
        // Missing WELVORO trade counts or any mismatch in trade count is broken, whatever the returns.
        if (request.WelvoroTrades is null || request.WelvoroTrades != request.CTraderTrades)
            return new ResearchParityVerdictResponse("broken", 1d, true);
        if (NormalizePct(request.WelvoroReturnPct) is null || NormalizePct(request.CTraderReturnPct) is null)
            return new ResearchParityVerdictResponse("broken", 1d, true);

        var welvoroReturn = request.WelvoroReturnPct!.Value;
        var cTraderReturn = request.CTraderReturnPct!.Value;
        // The tolerance is one percentage point. The tiny extra lets a difference of exactly 1
        // survive floating-point rounding, e.g. 10.1 against 9.1.
        if (Math.Abs(welvoroReturn - cTraderReturn) <= 1.000000001) return new ResearchParityVerdictResponse("agree", 1d, true);
        return new ResearchParityVerdictResponse("broken", 1d, true);
    }

    public static ResearchGroupPreviewResponse GroupPreview(ResearchGroupPreviewRequest request)
    {
        if (request.Members is null || request.ExistingSymbols is null
            || request.Members.Any(m => m is null) || request.ExistingSymbols.Any(s => s is null))
            throw new ArgumentException("members required");
        if (request.Members.Count > 5000 || request.ExistingSymbols.Count > 5000) throw new ArgumentException("too many members");

        // Lookups ignore case, and TryAdd keeps the first occurrence of a repeated symbol.
        // Positions are 1-based, which leaves 0 free to mean "repeated within this request".
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < request.ExistingSymbols.Count; i++)
            map.TryAdd(request.ExistingSymbols[i].Trim(), i + 1);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<ResearchGroupPreviewRow>();
        foreach (var m in request.Members)
        {
            var sym = m.Symbol.Trim();
            if (sym.Length == 0) continue;
            var feed = Feed(m.Market);
            // Appends "-FEED" unless the symbol already carries that suffix, so member "eurusd" on
            // market "f" becomes "eurusd-F".
            string possibleCanonical = (feed != null && sym.EndsWith("-" + feed, StringComparison.OrdinalIgnoreCase)) ? sym : (feed == null ? sym : sym + "-" + feed);
            // The position is 1 or more when the symbol already exists, 0 when an earlier member
            // produced the same key, and null when the symbol is new. Only null rows are included
            // in SymbolsToAdd.
            int? pos = map.TryGetValue(possibleCanonical, out var p) ? p : seen.Contains(possibleCanonical) ? 0 : (int?)null;
            rows.Add(new ResearchGroupPreviewRow(possibleCanonical, sym, feed, pos, pos is null));
            seen.Add(possibleCanonical);
        }

        return new ResearchGroupPreviewResponse
        {
            Rows = rows,
            SymbolsToAdd = rows.Where(x => x.IsIncluded).Select(x => x.Key).ToList()
        };
    }

    /// <summary>Research Lab batch summary sort over the full in-memory result list.</summary>
    public static List<BatchBacktestItemStatus> SortResultsForBatchAnalysis(
        IReadOnlyList<BatchBacktestItemStatus> items,
        ResearchBatchAnalysisRequest request)
    {
        // Each item is paired with its original index, which is the final tie-breaker. List.Sort
        // is not stable, so without the index equal items could swap places.
        var indexed = items.Select((x, i) => (x, i)).ToList();
        indexed.Sort((a, b) =>
        {
            var r = request.SortColumn switch
            {
                "symbol" => (A: a.x.Symbol, B: b.x.Symbol),
                "algorithm" => (A: a.x.Algorithm, B: b.x.Algorithm),
                "status" => (A: a.x.Status.ToString(), B: b.x.Status.ToString()),
                _ => (A: null as string, B: null as string)
            };
            int cmp;
            if (r.A is not null)
                cmp = (request.Ascending ? 1 : -1) * string.CompareOrdinal(r.A, r.B);
            else
            {
                decimal? get(BatchBacktestItemStatus x) => request.SortColumn switch
                {
                    "sharpe" => x.Stats?.SharpeRatio,
                    "return" => x.Stats?.ReturnPct,
                    "maxDd" => x.Stats?.MaxDrawdownPct,
                    "trades" => x.Stats?.TradesCount is > 0 ? x.Stats!.TradesCount : (decimal?)null,
                    _ => null
                };
                var an = get(a.x);
                var bn = get(b.x);
                // An item with no value always sorts after an item with a value, whatever the
                // direction. A zero trade count also counts as no value. An unknown column
                // compares every pair as equal, which keeps the input order.
                cmp = an.HasValue && bn.HasValue
                    ? (request.Ascending ? 1 : -1) * an.Value.CompareTo(bn.Value)
                    : an.HasValue ? -1 : bn.HasValue ? 1 : 0;
            }
            return cmp != 0 ? cmp : a.i.CompareTo(b.i);
        });

        return indexed.Select(t => t.x).ToList();
    }

    private static async Task<BarDto?> FindBoundaryBarAsync(
        Func<BacktestInstrumentRequest, int, Task<PersistedBarPage>> fetchPage,
        BacktestInstrumentRequest request,
        bool earliest,
        Func<BarDto, bool> filter)
    {
        // Each page's first bar is the bar at the requested offset. The search relies on the
        // filter being monotonic along that order.
        var first = await fetchPage(request, 0);
        if (first is null || first.TotalCount <= 0 || first.Bars is null || first.Bars.Count <= 0) return null;
        if (earliest && filter(first.Bars[0])) return first.Bars[0];

        var lo = 0;
        var hi = first.TotalCount - 1;
        BarDto? found = null;
        if (!earliest && hi > 0)
        {
            var last = await fetchPage(request, hi);
            if (last is null || last.Bars is null || last.Bars.Count <= 0) return null;
            // For the latest bar, the last offset is checked first and then excluded from the
            // search.
            if (filter(last.Bars[0])) return last.Bars[0];
            hi--;
        }

        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            var page = mid == 0 ? first : await fetchPage(request, mid);
            // A missing page stops the search with no result, even if a match was already found.
            if (page is null || page.Bars is null || page.Bars.Count <= 0) return null;
            var bar = page.Bars[0];
            var match = filter(bar);
            if (match) found = bar;
            // Finding the earliest match moves left after a match. Finding the latest match moves
            // right. For example, with 8 bars matching from offset 5, the earliest search probes
            // 3, 5 and 4 and returns offset 5.
            if (match != earliest) lo = mid + 1;
            else hi = mid - 1;
        }
        return found;
    }
}
