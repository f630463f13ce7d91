/*
 * Tests the static rules of ResearchParityService and the mapping of its routes. The rules covered
 * are the verdict that compares two runs, the preview of a symbol group, the summary and ordering
 * of batch results, and a buy-and-hold baseline compared with a finished result. Each rule is
 * called directly with handmade inputs, and only the route test builds a WebApplication.
 */
using Microsoft.AspNetCore.Builder;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.BatchBacktest;

public sealed class ResearchParityRuleTests
{
    [Fact]
    public async Task Mapping_the_research_parity_routes_stops_at_the_message_table_so_the_start_leaves_them_unmapped()
    {
        // The app is built but never started, so the failure comes from the mapping call alone.
        await using var app = WebApplication.CreateBuilder().Build();

        var stop = Record.Exception(() => app.MapResearchParityEndpoints());

        // ToString includes inner exceptions and their traces, so the name is found even when the
        // failure is wrapped.
        Assert.Contains("Localization.Messages.Dvm", stop!.ToString());
    }

    [Fact]
    public void Parity_agrees_within_one_return_point_only_with_equal_trade_counts_and_finite_returns()
    {
        // Returns of 5.0 and 4.0 differ by exactly one point and still agree, so the bound is
        // inclusive.
        Assert.Equal("agree", ResearchParityService.Verdict(new(10, 10, 5.0, 4.0, null)).Verdict);
        // A gap of 1.1 points is past the bound.
        Assert.Equal("broken", ResearchParityService.Verdict(new(10, 10, 5.0, 3.9, null)).Verdict);
        // Unequal trade counts are broken even with equal returns.
        Assert.Equal("broken", ResearchParityService.Verdict(new(10, 11, 5.0, 5.0, null)).Verdict);
        // A NaN return never agrees.
        Assert.Equal("broken", ResearchParityService.Verdict(new(10, 10, double.NaN, 5.0, null)).Verdict);
        // A non-null error forces "broken" even when every number matches.
        Assert.Equal("broken", ResearchParityService.Verdict(new(10, 10, 5.0, 5.0, "timeout")).Verdict);
    }

    [Fact]
    public void A_group_preview_suffixes_the_feed_once_marks_known_and_repeated_symbols_and_refuses_missing_members()
    {
        // "abc" with feed "f" gains the uppercased suffix "-F", "XYZ-F" already ends with its feed
        // and keeps one suffix, the blank symbol is dropped, and "new" with no feed stays bare.
        var preview = ResearchParityService.GroupPreview(new ResearchGroupPreviewRequest
        {
            Members = [new("abc", "f"), new("XYZ-F", "F"), new(" ", "F"), new("new", null), new("NEW", null)],
            ExistingSymbols = ["zzz", "ABC-F"]
        });

        Assert.Equal(["abc-F", "XYZ-F", "new", "NEW"], preview.Rows.Select(row => row.Key));
        Assert.Equal([2, null, null, 0], preview.Rows.Select(row => row.Count));
        // "abc-F" matches the existing "ABC-F" regardless of case, and "NEW" repeats the earlier
        // "new", so neither is listed to add.
        Assert.Equal(["XYZ-F", "new"], preview.SymbolsToAdd);
        // A preview with no members is refused.
        Assert.Throws<ArgumentException>(() => ResearchParityService.GroupPreview(new ResearchGroupPreviewRequest { Members = [] }));
    }

    [Fact]
    public void A_batch_analysis_counts_its_entries_and_orders_them_by_return_or_trades_with_missing_values_last()
    {
        // A null return gives the entry no Stats at all, which is how a missing value is
        // represented.
        BatchBacktestItemStatus Entry(string id, BacktestJobStatus status, decimal? returnPct) =>
            new() { LocalBacktestId = id, Status = status, Stats = returnPct is null ? null : new() { ReturnPct = returnPct } };

        // Three completed entries return 2, 6 and 2, so the average over completed entries is
        // 10/3. The failed entry is left out of the average.
        var analysis = ResearchParityService.BatchAnalysis([Entry("a", BacktestJobStatus.Completed, 2), Entry("b", BacktestJobStatus.Failed, null), Entry("c", BacktestJobStatus.Completed, 6), Entry("d", BacktestJobStatus.Completed, 2)]);
        var ascending = ResearchParityService.SortResultsForBatchAnalysis(analysis.Entries, new ResearchBatchAnalysisRequest { SortColumn = "return", Ascending = true });

        Assert.Equal((4, 3, 1, 10m / 3), (analysis.TotalEntries, analysis.CompletedEntries, analysis.FailedEntries, analysis.AverageReturnPct));
        // The default order is descending by return, with the failed entry and no Stats placed
        // last. The tie between "a" and "d" keeps input order.
        Assert.Equal(["c", "a", "d", "b"], analysis.Entries.Select(entry => entry.LocalBacktestId));
        // Ascending reverses the returns, but the missing value still goes last and the tie still
        // keeps input order.
        Assert.Equal(["a", "d", "c", "b"], ascending.Select(entry => entry.LocalBacktestId));
        // An item of the batch service carries its trade count as its statistics; zero trades count as missing.
        var byTrades = ResearchParityService.SortResultsForBatchAnalysis(
            [new() { LocalBacktestId = "x", TotalTrades = 0 }, new() { LocalBacktestId = "y", TotalTrades = 5 }, new() { LocalBacktestId = "z", TotalTrades = 9 }],
            new ResearchBatchAnalysisRequest { SortColumn = "trades" });
        // The default direction is descending, so 9 trades lead, and "x" goes last because its
        // zero counts as missing.
        Assert.Equal(["z", "y", "x"], byTrades.Select(entry => entry.LocalBacktestId));
    }

    [Fact]
    public async Task Buy_and_hold_runs_from_the_first_stored_bar_in_the_period_to_the_last_and_a_comparison_gap_is_relative_to_the_candidate()
    {
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Ten daily bars closing at 100 plus 10 per day, so day 2 closes at 120 and day 6 at 160.
        var bars = Enumerable.Range(0, 10).Select(day => new BarDto { Timestamp = start.AddDays(day), Close = 100 + 10 * day }).ToList();
        // The window starts 36 hours in, halfway through day 1, so the first bar inside it is day
        // 2. The single instrument "main" is the one the baseline is built for.
        var result = new BacktestResultResponse
        {
            Id = "opt", StartingEquity = 1000, FinalEquity = 1200, TotalReturnPct = 20,
            BacktestStartDate = start.AddHours(36), BacktestEndDate = start.AddDays(6),
            Instruments = [new BacktestInstrumentRequest(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false, false, false, 0, 0, null, null, null, 0, 0, null, null, 0, null, 0, 0, 0, false, false, null, null, 0, null, null, null, 0, null, null, null, null) { Id = "main" }]
        };

        // The page loader returns the total bar count and the one bar at the requested position,
        // so the service walks the bars by index.
        var hold = await ResearchParityService.LoadBuyHoldAsync(result, (_, position) => Task.FromResult(new PersistedBarPage(bars.Count, [bars[position]])));
        var comparison = ResearchParityService.Compare(ResearchParityService.Side(result), hold, "USD");

        // From day 2 (close 120) to day 6 (close 160).
        Assert.Equal(1000m * 160 / 120, hold.FinalEquity);
        // The hold return of 33.33% and the 20% result differ by 13.33 points, and 13.33 over
        // 33.33 gives the 40 asserted.
        Assert.Equal(40d, comparison.ReturnGapPct!.Value, 6);
        // With a zero return on the second side the gap would divide by zero, so it is reported as
        // null.
        Assert.Null(ResearchParityService.Compare(ResearchParityService.Side(result), hold with { TotalReturnPct = 0 }, "USD").ReturnGapPct);
    }
}
