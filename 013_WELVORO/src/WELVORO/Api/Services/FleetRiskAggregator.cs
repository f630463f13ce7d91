/*
 * Holds fleet-wide risk figures and merges several position reports for one shared account into a
 * single live position entry. Reports are sorted with named sessions first, in ordinal order. The
 * first sorted report supplies the account key, mode and position, and every distinct session id
 * is listed with the first non-blank one at the head.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed record FleetRiskMetrics
{
    public decimal? DailyLoss { get; init; }
    public double DailyLossUnmeasuredSeconds { get; init; }
    public decimal GrossExposureLots { get; init; }
    public decimal? UsedMargin { get; init; }
    public double UsedMarginUnmeasuredSeconds { get; init; }
    public int OpenPositions { get; init; }
    public decimal? WorstSessionLoss { get; init; }
    public string? WorstSessionId { get; init; }
    public bool HasUnmeasuredSessionLoss { get; init; }
    public double SessionLossUnmeasuredSeconds { get; init; }
    public int OrdersPerMinute { get; init; }
    public string? BusiestSessionId { get; init; }
    public decimal? FeedSilenceSeconds { get; init; }
    public string? SilentSessionId { get; init; }
}

public static class FleetPositionAggregator
{
    public static LiveFleetPositionDto CombineSharedAccountPositions(
        IReadOnlyList<FleetPositionReport> reports)
    {
        // Example: ids "b", " ", "a" sort to "a", "b", " ", so "a" is preferred and the list
        // becomes ["a", "b", " "]; blank ids stay in the list, only ranked last.
        List<FleetPositionReport> ordered = reports
            .OrderByDescending(static report => !string.IsNullOrWhiteSpace(report.SessionId))
            .ThenBy(static report => report.SessionId, StringComparer.Ordinal)
            .ToList();
        string? preferred = ordered
            .Select(static report => report.SessionId)
            .FirstOrDefault(static sessionId => !string.IsNullOrWhiteSpace(sessionId));
        List<string> reportingSessionIds = ordered
            .Select(static report => report.SessionId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Remove compares ordinally, so the preferred id is moved to the front only when it
        // survived the case-insensitive Distinct.
        if (preferred is not null && reportingSessionIds.Remove(preferred))
            reportingSessionIds.Insert(0, preferred);

        // An empty reports list makes this index throw, so at least one report is required.
        FleetPositionReport representative = ordered[0];

        return new LiveFleetPositionDto
        {
            AccountKey = representative.AccountKey,
            AccountMode = representative.AccountMode,
            Position = representative.Position,
            ReportedBySessionIds = reportingSessionIds
        };
    }
}
