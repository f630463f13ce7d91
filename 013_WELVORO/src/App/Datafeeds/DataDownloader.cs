using WalkForwardAudit;

namespace App.Datafeeds;

/// <summary>Measures what a request's data file holds of a window, and which sessions it misses.</summary>
internal abstract class DataDownloader
{
    internal abstract DataRequest QueryCoverage(HistoryRequest row, CoverageRequest request, CancellationToken cancellationToken);
}
