namespace WELVORO.Api.Models;

/// <summary>Where new plug-ins are authored, which folders are watched for plug-ins, and where loaded copies are staged.</summary>
public sealed class PluginWorkspaceSettings
{
    public string DefaultFolder { get; init; } = string.Empty;
    public List<string> WatchedFolders { get; init; } = [];
    public string? ShadowCopyFolder { get; init; }
}
