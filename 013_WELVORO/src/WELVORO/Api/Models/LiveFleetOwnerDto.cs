namespace WELVORO.Api.Models;

/// <summary>
/// The live session that owns a position or order in the fleet view.
/// </summary>
public sealed record LiveFleetOwnerDto
{
    public string? SessionId { get; init; }
    public string? Kind { get; init; }
    public string? Name { get; init; }
}
