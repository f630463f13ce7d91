namespace WELVORO.Api.Models;

/// <summary>A strategy that took part in a replay, and when it joined and left.</summary>
public sealed record ManualForwardHistoryParticipant
{
    public string ParticipantId { get; init; } = string.Empty;
    public string? Label { get; init; }
    public DateTime? AddedAtUtc { get; init; }
    public DateTime? RemovedAtUtc { get; init; }
    public string? RemovalReason { get; init; }
    public bool TradedByHand { get; init; }
}
