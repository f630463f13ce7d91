namespace WELVORO.Api.Models;

/// <summary>Tells connected terminals that a chart workspace changed, so they fetch it again.</summary>
public sealed class WorkspaceChartsChangedWsMessage
{
    public string Type => "workspaceChartsChanged";
    public string WorkspaceId { get; init; } = "";
}
