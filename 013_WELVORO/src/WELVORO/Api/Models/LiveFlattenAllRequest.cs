namespace WELVORO.Api.Models;

/// <summary>Closes every open position of the running sessions, of one account or of all when AccountKey is blank.</summary>
public sealed class LiveFlattenAllRequest
{
    public string? AccountKey { get; init; }
    public string? Reason { get; init; }
}
