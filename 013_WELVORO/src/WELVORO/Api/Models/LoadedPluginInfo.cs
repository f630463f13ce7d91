namespace WELVORO.Api.Models;

/// <summary>A loaded plugin as listed to clients: its hashes, what it contributed, and its staged modules.</summary>
public sealed class LoadedPluginInfo
{
    public string Name { get; init; } = string.Empty;
    public string SourceDllPath { get; init; } = string.Empty;
    public string? ManifestPath { get; init; }
    public string Hash { get; init; } = string.Empty;
    public string RuntimePayloadHash { get; init; } = string.Empty;
    public List<string> AlgorithmNames { get; init; } = [];
    public List<string> IndicatorTypes { get; init; } = [];
    public DateTime LoadedAt { get; init; }
    public List<PluginDebugModuleInfo> Modules { get; init; } = [];
}
