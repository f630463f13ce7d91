namespace WELVORO.Api.Models;

/// <summary>The optional body of a live session pause: the reason noted in the log.</summary>
public sealed class LiveSessionPauseRequest
{
    public string? Reason { get; init; }
}
