using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Models;

/// <summary>
/// One execution account of a live session: the broker venue an order goes to.
/// </summary>
public sealed class LiveExecutionAccountRequest
{
    public string Id { get; set; } = string.Empty;
    public string? Label { get; set; }
    public LiveVenueConnectionOptions? BrokerVenueOptions { get; set; }
}
