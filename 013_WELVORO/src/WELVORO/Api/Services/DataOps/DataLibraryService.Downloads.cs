using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.DataOps;

/// <summary>
/// The Data Library's view of downloads: the library's files before a job writes, and the rows of
/// a downloaded security master.
/// </summary>
public sealed partial class DataLibraryService
{
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, DateTime>> downloadBaselines = new(StringComparer.Ordinal);

    /// <summary>
    /// Records the data files (path and last write time) under the venue's folder, or under
    /// <paramref name="dataSubdirectory"/> when given, before job <paramref name="jobId"/> writes.
    /// </summary>
    public void CaptureDownloadBaseline(string jobId, string venue, string resolution, IReadOnlyCollection<string> symbols, string? dataSubdirectory)
    {
        var folder = Path.Combine(DataFolder, dataSubdirectory ?? ToFolderToken(venue));
        var files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(path => symbols.Any(symbol => Path.GetFileName(path).Contains(ToFolderToken(symbol), StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(path => ToRelative(DataFolder, path), File.GetLastWriteTimeUtc, StringComparer.Ordinal)
            : new Dictionary<string, DateTime>(StringComparer.Ordinal);
        downloadBaselines[jobId] = files;
    }

    /// <summary>Counts the rows of the security master files; a missing file counts 0.</summary>
    public SecurityMasterCountsDto CountSecurityMaster(string? symbolsPath, string? schedulePath, string? swapsPath = null) =>
        new(CountRows(symbolsPath), CountRows(schedulePath), CountRows(swapsPath));

    // A JSON file counts its top-level array items (or object properties); any other file counts
    // its non-empty lines after the header line.
    private static int CountRows(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return 0;
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.ValueKind switch
            {
                JsonValueKind.Array => document.RootElement.GetArrayLength(),
                JsonValueKind.Object => document.RootElement.EnumerateObject().Count(),
                _ => 0
            };
        }
        return Math.Max(0, File.ReadLines(path).Count(line => line.Length > 0) - 1);
    }
}
