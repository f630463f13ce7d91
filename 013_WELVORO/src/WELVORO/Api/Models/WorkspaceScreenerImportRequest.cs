using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>A screener configuration taken from a workspace, to be stored under the workspace's id.</summary>
public sealed record WorkspaceScreenerImportRequest
{
    public string WorkspaceId { get; init; } = string.Empty;
    public ScreenerConfig? ScreenerConfig { get; init; }
}
