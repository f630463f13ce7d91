namespace WELVORO.Api.Models;

/// <summary>Turns the monitoring of several broker accounts on or off.</summary>
public sealed class MonitoredBrokerAccountsBulkRequest
{
    public List<string> AccountKeys { get; init; } = [];
    public bool Enabled { get; init; }
}
