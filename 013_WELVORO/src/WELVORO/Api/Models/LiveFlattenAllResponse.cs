namespace WELVORO.Api.Models;

/// <summary>What a flatten or kill switch did: the sessions it reached, the positions it closed and those it could not.</summary>
public sealed class LiveFlattenAllResponse
{
    public IReadOnlyList<string> SessionIds { get; init; } = [];
    public int ClosedPositions { get; init; }
    public IReadOnlyList<string> Failures { get; init; } = [];
    public bool SessionsStopped { get; init; }
}
