/*
 * Starts the API host and asks the commentary chart-items route for items. It expects an empty
 * list on a fresh start, and 400 for a reversed time window or an unparseable impact level. It
 * also checks which subject keys BuildCommentaryKeys makes from a chart symbol.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Data6;

/// <summary>The commentary chart route from the API's start, and the subject keys a chart symbol gives.</summary>
public sealed class MarketCommentaryRouteTests
{
    [Fact]
    public async Task The_chart_items_answer_from_the_start_and_a_reversed_window_is_refused()
    {
        await using var api = await ApiHost.StartAsync();
        var items = await api.Http.GetAsync("/api/market-commentary/chart-items?symbol=EURUSD&kinds=news");
        Assert.Equal(HttpStatusCode.OK, items.StatusCode);
        using var body = JsonDocument.Parse(await items.Content.ReadAsStringAsync());
        Assert.Equal(0, body.RootElement.GetProperty("items").GetArrayLength());

        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/api/market-commentary/chart-items?symbol=ES&fromUtc=2025-02-01T00:00:00Z&toUtc=2025-01-01T00:00:00Z")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/api/market-commentary/chart-items?symbol=ES&minImpact=huge")).StatusCode);
    }

    [Fact]
    public void A_pair_gives_its_currencies_an_index_alias_its_market_and_a_share_class_stays_an_equity()
    {
        // Keys are sorted before comparing, so only the set is checked. The "#" and "-" are
        // dropped so the pair reads as EURUSD, and the ticker stays null for a pair.
        Assert.Equal(["currency:EUR", "currency:USD", "fx-pair:EURUSD", "market:GLOBAL"], MarketCommentaryChartTags.BuildCommentaryKeys("#eur-usd", out var none).Order());
        Assert.Null(none);
        // This symbol yields an index alias and its market but no equity key.
        Assert.Equal(["index:SPX", "market:US"], MarketCommentaryChartTags.BuildCommentaryKeys("SPY", out _).Order());
        // Only the first entry of a comma list is used; it is upper-cased with its dot kept and
        // returned as the ticker.
        Assert.Equal(["equity:BRK.B", "market:US"], MarketCommentaryChartTags.BuildCommentaryKeys("brk.b, aapl", out var ticker).Order());
        Assert.Equal("BRK.B", ticker);
    }
}
