using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class ScreenerCatalogApiTests
{
    [Fact]
    public async Task TheScreenerConfigurationsAndFeedsAnswerFromTheStartOnAnEmptyDataFolder()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Empty((await api.Http.GetFromJsonAsync<List<ScreenerConfigSummary>>("/api/config/screeners"))!);

        // No local bars and no credentials: the feeds are the venues that stand without sign-in,
        // the futures venues only once enabled, so none of Rithmic or CQG is listed.
        var feeds = (await api.Http.GetFromJsonAsync<ScreenerFeedCatalogResponse>("/api/screener/feeds"))!;
        Assert.DoesNotContain(feeds.Feeds, feed => feed.ProviderId is "rithmic" or "cqg");
        Assert.Contains("interactivebrokers", feeds.DefaultMarkVenueIds);
        Assert.DoesNotContain("binance", feeds.DefaultMarkVenueIds);
        Assert.Empty(feeds.DefaultDepthVenueIds);
    }
}
