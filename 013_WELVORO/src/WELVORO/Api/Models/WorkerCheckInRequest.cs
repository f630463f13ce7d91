namespace WELVORO.Api.Models;

/// <summary>The last heartbeat a worker sent to its controller.</summary>
public sealed record WorkerCheckInRequest
{
    public string? WorkerName { get; init; }
    public DateTime SentAtUtc { get; init; }
}
