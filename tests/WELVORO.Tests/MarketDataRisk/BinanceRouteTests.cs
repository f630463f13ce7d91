using System.Net;
using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// The Binance download route from the API's start: a request is checked before any job starts,
/// so a body without symbols, or with an unknown resolution, is refused with 400.
/// </summary>
public sealed class BinanceRouteTests
{
    [Fact]
    public async Task A_download_without_symbols_or_with_an_unknown_resolution_is_refused_before_a_job_starts()
    {
        await using var api = await ApiHost.StartAsync();
        var empty = await api.Http.PostAsJsonAsync("/api/binance/download", new { Symbols = Array.Empty<string>(), Resolution = "minute" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("At least one Binance symbol is required.", (await empty.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);

        var resolution = await api.Http.PostAsJsonAsync("/api/binance/download", new { Symbols = new[] { "BTC/USDT" }, Resolution = "42" });
        Assert.Equal(HttpStatusCode.BadRequest, resolution.StatusCode);
        Assert.StartsWith("Resolution must be", (await resolution.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);
    }
}
