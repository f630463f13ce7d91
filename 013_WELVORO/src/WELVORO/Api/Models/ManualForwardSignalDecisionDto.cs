namespace WELVORO.Api.Models;

/// <summary>The operator's decision on one signal of a session.</summary>
public sealed record ManualForwardSignalDecisionDto
{
    public long SignalId { get; init; }
    public string Decision { get; init; } = string.Empty;
    public string? Note { get; init; }
    public DateTime DecidedAtUtc { get; init; }
}
