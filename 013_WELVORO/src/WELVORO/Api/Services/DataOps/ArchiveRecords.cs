using WELVORO.Data.Loading;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// The compact archive's per-ticker folders under <see cref="CompactTradeArchive.Root"/>: whether a
/// folder is one, where a ticker's folder is, and the span its archive files cover.
/// </summary>
public static class ArchiveRecords
{
    public static string BuildDirectoryPath(string root, string ticker) =>
        Path.Combine(CompactTradeArchive.Root(root), ticker.ToLowerInvariant());

    /// <summary>A folder is an archive when it holds at least one archive file.</summary>
    public static bool IsArchive(string path) =>
        Directory.Exists(path) &&
        Directory.EnumerateFiles(path, ProviderCatalog.ArchiveFilePattern(), SearchOption.AllDirectories).Any();

    /// <summary>The archive files' size and span within the bounds; null when none is there.</summary>
    public static ArchiveLocator.DirectorySummary? Summarize(string path, DateTime? fromUtc, DateTime? toUtc) =>
        ArchiveLocator.Summarize(path, ProviderCatalog.ArchiveFilePattern(), fromUtc, toUtc);

    /// <summary>The whole span of the quotes the archive holds.</summary>
    public static ArchiveLocator.DirectorySummary? ReadQuoteWindow(string path) => Summarize(path, null, null);
}
