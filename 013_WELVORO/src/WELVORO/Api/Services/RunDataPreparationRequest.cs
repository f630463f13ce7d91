/*
 * Describes the instruments, feed, account and UTC span that a run needs loaded before it starts.
 * The factories derive it from a backtest or walk-forward request, pulling the start back by the
 * warm-up days. They leave WarmupBars at zero and Capabilities empty.
 */
using System;
using System.Collections.Generic;
using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Math.Max treats negative warm-up days as zero, so FromUtc never falls after the run's start. For
/// example, a start of 10 March with 5 warm-up days gives 5 March. With no instruments, FeedId is
/// empty, and AccountId is empty too for a walk-forward.
/// </summary>
public sealed record RunDataPreparationRequest(
    string FeedId,
    string AccountId,
    IReadOnlyList<BacktestInstrumentRequest> Instruments,
    DateTime FromUtc,
    int WarmupBars,
    DateTime ToUtc,
    IReadOnlyCollection<string> Capabilities)
{
    /// <summary>
    /// A backtest's data: its instruments from the warm-up days before the start to the end, on
    /// the first instrument's feed and the request's account; the job id names nothing in it.
    /// </summary>
    public static RunDataPreparationRequest ForBacktest(string jobId, BacktestRequest request) => new(
        request.Instruments.FirstOrDefault()?.DataFeedId ?? string.Empty,
        request.ExecutionAccountId ?? string.Empty,
        request.Instruments,
        request.StartDate.AddDays(-Math.Max(0, request.WarmupDays)),
        0,
        request.EndDate,
        []);

    /// <summary>
    /// A walk-forward's data: its instruments from the warm-up days before the first window to the
    /// last window's end (the request's dates when there are no windows), on the first
    /// instrument's feed and its execution account.
    /// </summary>
    public static RunDataPreparationRequest ForWalkForward(string jobId, WalkForwardRequest request, IReadOnlyList<WalkForwardWindow> windows) => new(
        request.Instruments.FirstOrDefault()?.DataFeedId ?? string.Empty,
        request.Instruments.FirstOrDefault()?.ExecutionAccountId ?? string.Empty,
        request.Instruments,
        (windows.Count == 0 ? request.StartDate : windows.Min(window => window.InSampleStart)).AddDays(-Math.Max(0, request.WarmupDays)),
        0,
        windows.Count == 0 ? request.EndDate : windows.Max(window => window.OutOfSampleEnd),
        []);
}
