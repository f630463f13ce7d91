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
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, DateTime>> downloadFinals = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DownloadScope> downloadScopes = new(StringComparer.Ordinal);

    /// <summary>The folder and symbols that a job writes; a compact archive's files lie outside the folder.</summary>
    private sealed record DownloadScope(string Folder, IReadOnlyCollection<string> Symbols, bool CompactArchive);

    /// <summary>
    /// Records the data files (path and last write time) under the venue's folder, or under
    /// <paramref name="dataSubdirectory"/> when given, before job <paramref name="jobId"/> writes; a
    /// second capture of the job records them as the job left them, so its results count its own
    /// writes only.
    /// </summary>
    public void CaptureDownloadBaseline(string jobId, string venue, string resolution, IReadOnlyCollection<string> symbols, string? dataSubdirectory)
    {
        var scope = downloadScopes.GetOrAdd(jobId, _ => new DownloadScope(Path.Combine(DataFolder, dataSubdirectory ?? ToFolderToken(venue)), symbols.ToList(), false));
        var files = SymbolFiles(scope.Folder, symbols);
        if (!downloadBaselines.TryAdd(jobId, files))
            downloadFinals[jobId] = files;
    }

    /// <summary>
    /// Lists job <paramref name="jobId"/>'s folder and symbols now; its baseline is captured when
    /// the download enters its lane (<see cref="CaptureDownloadBaseline"/>).
    /// </summary>
    public void RegisterDeferredDownload(string jobId, string venue, string resolution, IReadOnlyCollection<string> symbols, string? dataSubdirectory, bool compactArchive) =>
        downloadScopes[jobId] = new DownloadScope(Path.Combine(DataFolder, dataSubdirectory ?? ToFolderToken(venue)), symbols.ToList(), compactArchive);

    /// <summary>
    /// Each symbol of the job: failed with its error, downloading while it is the current one,
    /// updated when a file of it is new or newer than the baseline, otherwise unchanged once the job
    /// ended (pending before). A compact archive's symbols read completed once the job ended. Null for
    /// a job the library does not know.
    /// </summary>
    public List<DownloadSymbolResultDto>? BuildDownloadResults(string jobId, IReadOnlyDictionary<string, string>? errors, string? currentSymbol, bool completed)
    {
        if (!downloadScopes.TryGetValue(jobId, out var scope))
            return null;
        downloadBaselines.TryGetValue(jobId, out var baseline);
        var files = scope.CompactArchive ? null
            : downloadFinals.TryGetValue(jobId, out var final) ? final : SymbolFiles(scope.Folder, scope.Symbols);
        return scope.Symbols.Select(symbol =>
        {
            if (errors != null && errors.TryGetValue(symbol, out var error))
                return new DownloadSymbolResultDto(symbol, "failed", error);
            if (!completed && string.Equals(symbol, currentSymbol, StringComparison.OrdinalIgnoreCase))
                return new DownloadSymbolResultDto(symbol, "downloading", null);
            var updated = files != null && files.Any(file => IsSymbolFile(file.Key, symbol)
                && (baseline == null || !baseline.TryGetValue(file.Key, out var before) || file.Value > before));
            return new DownloadSymbolResultDto(symbol, updated ? "updated" : !completed ? "pending" : files == null ? "completed" : "unchanged", null);
        }).ToList();
    }

    // The data files of the symbols under the folder, by path relative to the data folder.
    private Dictionary<string, DateTime> SymbolFiles(string folder, IReadOnlyCollection<string> symbols) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(path => symbols.Any(symbol => IsSymbolFile(path, symbol)))
                .ToDictionary(path => ToRelative(DataFolder, path), File.GetLastWriteTimeUtc, StringComparer.Ordinal)
            : new Dictionary<string, DateTime>(StringComparer.Ordinal);

    private static bool IsSymbolFile(string path, string symbol) =>
        Path.GetFileName(path).Contains(ToFolderToken(symbol), StringComparison.OrdinalIgnoreCase);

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
