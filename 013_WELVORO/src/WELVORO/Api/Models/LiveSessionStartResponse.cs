namespace WELVORO.Api.Models;

/// <summary>
/// Reply to a live session start: the new session's id and its first status.
/// </summary>
public sealed class LiveSessionStartResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? Message { get; init; }
    public LiveSessionStatusResponse? Session { get; init; }
}
