namespace WELVORO.Api.Models;

/// <summary>New plug-in workspace settings; a folder left out keeps its default.</summary>
public sealed class UpdatePluginWorkspaceSettingsRequest
{
    public string? DefaultFolder { get; init; }
    public List<string>? WatchedFolders { get; init; }
    public string? ShadowCopyFolder { get; init; }
}
