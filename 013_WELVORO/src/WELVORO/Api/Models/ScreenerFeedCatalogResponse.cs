/*
 * Lists the screener feeds along with the venue ids used by default for mark prices and for depth.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerFeedCatalogResponse
{
    public List<ScreenerFeedEntry> Feeds { get; init; } = [];
    public List<string> DefaultMarkVenueIds { get; init; } = [];
    public List<string> DefaultDepthVenueIds { get; init; } = [];
}
