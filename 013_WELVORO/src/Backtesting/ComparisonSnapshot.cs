/*
 * Immutable record capturing a comparison job's request, id, start and completion times, run
 * counts, progress, status, result rows and errors.
 */
using WELVORO.CTrader;
using WELVORO.Api.Models;

namespace Backtesting;

internal sealed record ComparisonSnapshot(
    WELVORO.Api.Models.CTraderComparisonRequest? Request,
    string? JobId,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int TotalRuns,
    int CompletedRuns,
    double ProgressPercent,
    string? Status,
    IReadOnlyList<WELVORO.Api.Models.CTraderComparisonResultRow>? Results,
    IReadOnlyList<string>? Errors);
