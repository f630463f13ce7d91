namespace WELVORO.Api.Models;

/// <summary>A plugin's entry-assembly hash and payload fingerprint; both null when it is not loaded.</summary>
public sealed class PluginHashResponse
{
    public string Name { get; init; } = string.Empty;
    public string? Hash { get; init; }
    public string? RuntimePayloadHash { get; init; }
    public bool IsLoaded { get; init; }
}
