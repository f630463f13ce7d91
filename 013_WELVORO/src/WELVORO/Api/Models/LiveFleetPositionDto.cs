namespace WELVORO.Api.Models;

/// <summary>
/// One open position of a broker account in the fleet view, with the sessions that report it.
/// </summary>
public sealed class LiveFleetPositionDto
{
    public string? AccountKey { get; init; }
    public string? AccountMode { get; init; }
    public LivePositionDto Position { get; init; } = new();
    public List<string> ReportedBySessionIds { get; init; } = [];
}
