using WELVORO.Api.Services.DataOps;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// Locates the provider's per-ticker tick folders (the provider data folder's direct children, as
/// <see cref="DataLibraryService.TryResolveDataPath"/> accepts them) and summarizes a folder's files.
/// </summary>
public static class ArchiveLocator
{
    /// <summary>Size, last write and span of the files under a folder.</summary>
    public sealed record DirectorySummary(long Bytes, DateTime LastWriteUtc, long? Records, DateTime? FirstUtc, DateTime? LastUtc)
    {
        /// <summary>The dated days under the folder, oldest first, with the files each holds.</summary>
        public IReadOnlyList<DaySummary> Days { get; init; } = [];
    }

    /// <summary>One archived day: its UTC start and the files recorded for it.</summary>
    public sealed record DaySummary(DateTime StartUtc, long Records);

    public static string BuildFilePath(string root, string ticker) =>
        Path.Combine(root, ProviderCatalog.PrimaryAssetClass(), ProviderCatalog.PrimaryProvider(), ProviderCatalog.ProviderDataFolder(), ticker);

    /// <summary>Null when the folder is missing or holds no files.</summary>
    public static DirectorySummary? ReadArchiveSummary(string path) =>
        Summarize(path, "*", null, null);

    /// <summary>
    /// Sums the files under <paramref name="path"/> matching <paramref name="pattern"/>. A file's
    /// day is read from the first folder or file name on its relative path that parses as a date;
    /// the span runs from the first such day to the end of the last, clipped to the given bounds.
    /// </summary>
    internal static DirectorySummary? Summarize(string path, string pattern, DateTime? fromUtc, DateTime? toUtc)
    {
        if (!Directory.Exists(path))
            return null;
        long bytes = 0, records = 0;
        DateTime lastWrite = DateTime.MinValue;
        DateTime? first = null, last = null;
        SortedDictionary<DateTime, long> days = [];
        foreach (var file in new DirectoryInfo(path).EnumerateFiles(pattern, SearchOption.AllDirectories))
        {
            var day = DayOf(Path.GetRelativePath(path, file.FullName));
            if (day is { } d && (fromUtc > d.AddDays(1) || toUtc < d))
                continue;
            records++;
            bytes += file.Length;
            if (file.LastWriteTimeUtc > lastWrite)
                lastWrite = file.LastWriteTimeUtc;
            if (day is { } start)
            {
                days[start] = days.GetValueOrDefault(start) + 1;
                if (first is null || start < first) first = start;
                if (last is null || start.AddDays(1) > last) last = start.AddDays(1);
            }
        }
        if (records == 0)
            return null;
        return new DirectorySummary(bytes, lastWrite, records, first < fromUtc ? fromUtc : first, last > toUtc ? toUtc : last)
        {
            Days = days.Select(static day => new DaySummary(day.Key, day.Value)).ToList()
        };
    }

    private static DateTime? DayOf(string relativePath)
    {
        foreach (var part in relativePath.Split(Path.DirectorySeparatorChar))
        {
            var name = Path.GetFileNameWithoutExtension(part);
            if (DateTime.TryParseExact(name, ["yyyyMMdd", "yyyy-MM-dd"], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var day))
                return day;
        }
        return null;
    }
}
