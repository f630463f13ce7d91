namespace WELVORO.Api.Models;

/// <summary>
/// Body of a live session action.
/// </summary>
public sealed class LiveSessionActionRequest
{
    public string ActionId { get; init; } = string.Empty;
    public Dictionary<string, object>? Parameters { get; init; }
}
