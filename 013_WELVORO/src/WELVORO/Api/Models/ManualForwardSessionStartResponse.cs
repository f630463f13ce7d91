namespace WELVORO.Api.Models;

/// <summary>The answer to a session start: the session is registered and still preparing.</summary>
public sealed record ManualForwardSessionStartResponse
{
    public string SessionId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public long Sequence { get; init; }
    public DateTime CreatedAtUtc { get; init; }
}
