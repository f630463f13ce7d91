namespace WELVORO.Api.Models;

/// <summary>
/// One live session of the overview, with the last alert it sent.
/// </summary>
public sealed class LiveSessionOverviewRow
{
    public string SessionId { get; init; } = string.Empty;
    public string? Broker { get; init; }
    public string? Symbol { get; init; }
    public string? Algorithm { get; init; }
    public long AccountId { get; init; }
    public bool Paused { get; init; }
    public SentAlertDto? Alert { get; init; }
}
