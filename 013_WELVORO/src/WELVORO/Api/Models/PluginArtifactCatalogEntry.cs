namespace WELVORO.Api.Models;

/// <summary>One artifact (chart, workspace or screener template, UI command, trading-system guide) found in a watched plug-in folder.</summary>
public sealed class PluginArtifactCatalogEntry
{
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public int RootPriority { get; init; }
    public string ContentHash { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
}
