using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Models;

/// <summary>
/// One market-data feed of a live session, with its live and historical venue options.
/// </summary>
public sealed class LiveDataFeedRequest
{
    public string Id { get; set; } = string.Empty;
    public LiveVenueConnectionOptions? VenueOptions { get; set; }
    public LiveVenueConnectionOptions? HistoricalVenueOptions { get; set; }
}
