namespace WELVORO.Api.Models;

/// <summary>A new plug-in project to scaffold: its id, its kind (algorithm, indicator or both) and, optionally, the folder to put it in.</summary>
public sealed class PluginScaffoldRequest
{
    public string PluginId { get; init; } = string.Empty;
    public string? Kind { get; init; }
    public string? TargetFolder { get; init; }
}
