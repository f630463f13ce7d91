using WELVORO.Core.LiveBroker;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// The replay window a venue's stored data may be read in: the selected Alpaca feed's history
/// trails real time (delayed SIP by 15 minutes), so ticks after that delay are left out; other
/// venues read their data whole.
/// </summary>
internal static class ApiKeyResolver
{
    public static TickReplayTimestampFilter? Resolve(string dataFolder, string venueId) =>
        CreateTickReplayTimestampFilter(dataFolder, venueId);

    public static TickReplayTimestampFilter? CreateTickReplayTimestampFilter(string dataFolder, string venueId)
    {
        if (TradingVenueIds.Normalize(venueId) != TradingVenueIds.Alpaca)
            return null;
        var feed = AlpacaStockFeeds.ResolveSelectedFeed(dataFolder);
        var delay = AlpacaStockFeeds.HistoryDelay(feed);
        if (delay <= TimeSpan.Zero)
            return null;
        var cutoff = DateTime.UtcNow - delay;
        return new TickReplayTimestampFilter(
            "alpaca:" + feed + ":until:" + cutoff.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            (_, timestampUtc) => timestampUtc <= cutoff);
    }
}
