namespace WELVORO.Api.Models;

/// <summary>Turns the monitoring of one broker account on or off.</summary>
public sealed class MonitoredBrokerAccountUpdateRequest
{
    public bool Enabled { get; init; }
}
