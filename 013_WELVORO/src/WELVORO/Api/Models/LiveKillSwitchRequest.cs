namespace WELVORO.Api.Models;

/// <summary>Flattens and stops every session, of one account or of all when AccountKey is blank.</summary>
public sealed class LiveKillSwitchRequest
{
    public string? AccountKey { get; init; }
    public string? Reason { get; init; }
}
