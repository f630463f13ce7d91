using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed record FleetRiskMetrics(
    string TotalExposure,
    decimal? CombinedDayPnl,
    decimal DailyPnlLimit,
    int VesselCount,
    decimal PortfolioHeat,
    string VarDisplay,
    int OpenPositionCount,
    string HeatStatus,
    decimal AggregatedHeat,
    string SqnDisplay,
    decimal HeatLimit,
    decimal? MaxDrawdown,
    decimal TotalEquity,
    bool WatchlistEmpty,
    bool QueueEmpty,
    bool AggregatedHeatVisible,
    double CombinedWinRate,
    int CombinedTradeCount,
    double CombinedProfitFactor,
    decimal? AvgDailyBase,
    double Sqn,
    int HistoricalTradingDays);

public static class FleetPositionAggregator
{
    /// <summary>
    /// Requires at least one report, because an empty list throws at ordered[0]. Reports with a
    /// non-blank session id sort first, then by ordinal id, so the representative report carries
    /// the preferred id.
    /// </summary>
    public static LiveFleetPositionDto CombineSharedAccountPositions(
        IReadOnlyList<FleetPositionReport> reports)
    {
        List<FleetPositionReport> ordered = reports
            .OrderByDescending(static report => !string.IsNullOrWhiteSpace(report.SessionId))
            .ThenBy(static report => report.SessionId, StringComparer.Ordinal)
            .ToList();
        string? preferred = ordered
            .Select(static report => report.SessionId)
            .FirstOrDefault(static sessionId => !string.IsNullOrWhiteSpace(sessionId));
        // Ids that differ only by case collapse to the first one seen. Blank or null ids stay in
        // the list, after the named ones.
        List<string> reportingSessionIds = ordered
            .Select(static report => report.SessionId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Keeps the preferred id at the front of the list.
        if (preferred is not null && reportingSessionIds.Remove(preferred))
            reportingSessionIds.Insert(0, preferred);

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
