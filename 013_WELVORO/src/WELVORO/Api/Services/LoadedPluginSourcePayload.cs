namespace WELVORO.Api.Services;

/// <summary>A loaded plugin's source as sent to a worker: its name and hash, its main source file and its payload files.</summary>
public sealed record LoadedPluginSourcePayload
{
    public string PluginName { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string DisplayPath { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public IReadOnlyList<LoadedPluginSourceFile> Files { get; init; } = [];
    public string Code => Content;
    public string Path => SourcePath;
    public string RuntimePayloadHash => Hash;
}
