namespace WELVORO.Api.Models;

/// <summary>A monitored broker account: its key, venue, whether its connection stands and its open positions.</summary>
public sealed class MonitoredBrokerAccountDto
{
    public string AccountKey { get; init; } = string.Empty;
    public string? ProviderId { get; init; }
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
    public int OpenPositions { get; init; }
    public IReadOnlyList<string> SessionIds { get; init; } = [];
}
