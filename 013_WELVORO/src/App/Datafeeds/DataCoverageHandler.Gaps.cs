using WELVORO.Api.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class DataCoverageHandler
{
    public DataCoverageHandler(DataCoverageService coverageService)
    {
        this.coverageService = coverageService;
    }

    /// <summary>The coverage service's measure of the row's file over the window.</summary>
    internal override DataRequest QueryCoverage(HistoryRequest row, CoverageRequest request, CancellationToken cancellationToken) =>
        coverageService.QueryCoverage(row.Path, row.FeedId, row.AccountId ?? string.Empty, row.Symbol, row.Resolution, row.QuoteTicks, request, cancellationToken);

    /// <summary>
    /// What the file holds: whether it spans the window, its first and last trading dates, its
    /// record count, and a status text only when it cannot be read (null otherwise).
    /// </summary>
    private static (bool Complete, DateOnly? FirstTradingDate, DateOnly? LatestTradingDate, long TotalCandles, string? Status) Status(
        string path,
        CoverageRequest request,
        Func<DateTime, DateOnly> tradingDateOf)
    {
        if (!File.Exists(path))
            return (false, null, null, 0, null);
        var range = BinaryBarReader.GetTimestampRange(path);
        if (range is not { } stored)
            return (false, null, null, 0, "The data file " + path + " is empty or unreadable.");
        long records;
        try
        {
            records = NativeEngine.ProbeAmmbMetadata(path, "UTC").RecordCount;
        }
        catch (Exception error) when (error is NativeEngineException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return (false, tradingDateOf(stored.MinUtc), tradingDateOf(stored.MaxUtc), 0, error.Message);
        }

        var complete = stored.MinUtc <= request.FromUtc && stored.MaxUtc >= request.ToUtc;
        return (complete, tradingDateOf(stored.MinUtc), tradingDateOf(stored.MaxUtc), records, null);
    }
}
