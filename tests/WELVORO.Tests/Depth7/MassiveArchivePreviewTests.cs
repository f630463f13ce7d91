/*
 * Posts a coverage preview whose last date comes before its first date and expects 400, with an
 * error that names the lastDate field.
 */
using System.Net;
using System.Net.Http.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Depth7;

public sealed class MassiveArchivePreviewTests
{
    [Fact]
    public async Task Coverage_preview_refuses_a_range_that_ends_before_it_starts()
    {
        await using var api = await ApiHost.StartAsync();

        var response = await api.Http.PostAsJsonAsync("/api/market-archive/massive/coverage:preview",
            new { firstDate = "2024-03-08", lastDate = "2024-03-01", scopes = new[] { "trades" } });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("lastDate", await response.Content.ReadAsStringAsync());
    }
}
