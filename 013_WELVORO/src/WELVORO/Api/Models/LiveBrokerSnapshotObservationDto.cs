namespace WELVORO.Api.Models;

/// <summary>What a live session's broker reported at its last snapshot; no caller reads a member of it.</summary>
public sealed class LiveBrokerSnapshotObservationDto;
