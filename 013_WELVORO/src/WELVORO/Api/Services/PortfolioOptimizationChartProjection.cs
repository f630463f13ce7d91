using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A page of a candidate's timeline backtest: the run, the page's bars, the bars the timeline
/// holds, the bars its source held before the timeline was cut, and the page's place.
/// </summary>
public sealed record CandidateTimelineBacktest(BacktestResultResponse Backtest, List<BarDto> Bars, int TotalCount, int SourceBarCount, int Skip, int Take);

/// <summary>A portfolio's (and an optimization candidate's) chart timeline and its pages.</summary>
public static class PortfolioOptimizationChartProjection
{
    /// <summary>The page size when none is asked, and the largest one (the candidate chart's take in the REST catalogue).</summary>
    public const int MaxTake = 5000;

    /// <summary>The bars the timeline backtest holds, already at its chart timeframe.</summary>
    public static int CountAfterChartTimeframeProjection(BacktestResultResponse backtest) => backtest.Bars?.Count ?? 0;

    /// <summary>The bars of the source before the timeline was cut: the skipped ones and those it holds.</summary>
    public static int TotalBeforeChartTimeframeProjection(BacktestResultResponse backtest, int projectionSkip) =>
        projectionSkip + CountAfterChartTimeframeProjection(backtest);

    /// <summary>
    /// The page of the timeline's bars in time order: skip defaults to 0 and take to MaxTake. With
    /// validatePage a negative skip or a take outside 1..MaxTake is refused.
    /// </summary>
    public static CandidateTimelineBacktest Project(BacktestResultResponse backtest, int countAfterProjection, int totalBeforeProjection,
        int? skip, int? take, bool validatePage)
    {
        int offset = skip ?? 0, limit = take ?? MaxTake;
        if (validatePage && offset < 0)
            throw new ArgumentOutOfRangeException(nameof(skip), offset, "skip must not be negative.");
        if (validatePage && (limit < 1 || limit > MaxTake))
            throw new ArgumentOutOfRangeException(nameof(take), limit, "take must be 1 to " + MaxTake + ".");
        var page = (backtest.Bars ?? []).OrderBy(bar => bar.Timestamp).Skip(Math.Max(0, offset)).Take(Math.Max(0, limit)).ToList();
        return new CandidateTimelineBacktest(backtest, page, countAfterProjection, totalBeforeProjection, offset, limit);
    }

    /// <summary>The chart timeline of a portfolio detail: its instruments, their timeframe not yet resolved.</summary>
    public static WelvoroChartTimeline BuildContract(PortfolioOptimizationRunDetail detail) => new(detail.Instruments, null);
}
