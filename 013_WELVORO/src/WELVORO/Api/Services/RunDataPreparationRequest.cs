using System;
using System.Collections.Generic;
using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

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
}
