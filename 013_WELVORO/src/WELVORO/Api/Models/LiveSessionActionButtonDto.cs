namespace WELVORO.Api.Models;

/// <summary>
/// A button a live session offers: an action of the algorithm or a debug action.
/// </summary>
public sealed class LiveSessionActionButtonDto
{
    public string? ActionId { get; init; }
    public string? Label { get; init; }
    public string? Description { get; init; }
}
