using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>One page of a job's stored bars and the series' total bar count.</summary>
public sealed record PersistedBarPage(int TotalCount, List<BarDto> Bars);

/// <summary>
/// The serializer's results folder and the page types its readers hand back.
/// </summary>
public sealed partial class ResultSerializer
{
    /// <summary>The stored artifact file's length and SHA-256.</summary>
    private sealed record ArtifactDescriptor(long Length, string Sha256);

    /// <summary>
    /// The visible bar page of a chart read and, where the bars beside the page share its edge
    /// timestamps, which occurrences of those timestamps fall inside the page.
    /// </summary>
    private sealed class PageCursor
    {
        public int? TotalBarCount;
        public IReadOnlyList<BarDto> Bars = [];
        public IReadOnlyList<BarDto> PageBars = [];
        public int GlobalStart;
        public int EndIndex;
        public int TotalCount;
        public ResultSerializer Owner = null!;
        public string FolderPath = string.Empty;
        public string JobId = string.Empty;
        public string Timeframe = string.Empty;

        /// <summary>Per edge timestamp: the first occurrence inside the page, how many, and the series' total.</summary>
        public Dictionary<DateTime, (int Start, int Count, int Expected)> BoundaryOccurrences = [];

        internal Dictionary<DateTime, (int Start, int Count, int Expected)> EdgeOccurrences => BoundaryOccurrences;

        /// <summary>
        /// The timestamp of a bar of the whole series; without the whole series in memory
        /// (a total count was given) the page's neighbours are read from the store.
        /// </summary>
        internal DateTime TimestampAt(int index)
        {
            if (!TotalBarCount.HasValue)
                return Bars[index].Timestamp;
            var page = Owner.LoadBarPage(FolderPath, JobId, string.Empty, Timeframe, index, 1);
            return page.Bars[0].Timestamp;
        }

        /// <summary>Counts the timestamp's occurrences before the page, inside it and in all.</summary>
        internal void RegisterBoundary(DateTime timestamp)
        {
            var before = 0;
            for (var index = GlobalStart - 1; index >= 0 && TimestampAt(index) == timestamp; index--)
                before++;
            var inside = PageBars.Count(bar => bar.Timestamp == timestamp);
            var after = 0;
            for (var index = EndIndex; index < TotalCount && TimestampAt(index) == timestamp; index++)
                after++;
            BoundaryOccurrences[timestamp] = (before, inside, before + inside + after);
        }

        /// <summary>Keeps only the points whose occurrence of an edge timestamp lies inside the page.</summary>
        internal ChartIndicatorSeriesDto TrimSeries(ChartIndicatorSeriesDto series)
        {
            var points = series.Points ?? [];
            var filter = new IndicatorPointFilter
            {
                Cursor = this,
                BaselineOccurrences = points.GroupBy(point => point.Timestamp).ToDictionary(group => group.Key, group => group.Count()),
                OccurrenceCounts = []
            };
            return series with { Points = points.Where(filter.ShouldIncludePoint).ToList() };
        }
    }
}
