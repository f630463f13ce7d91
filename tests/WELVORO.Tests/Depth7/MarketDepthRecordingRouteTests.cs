/*
 * Runs the market-depth recording routes on a started API host. It covers a config PUT guarded by
 * If-Match, reading the saved config back, and a stale version tag refused with 409. It also
 * covers a recording on an unusable venue, reported in the status while the PUT still succeeds,
 * and an out-of-range level count refused with 400. PutConfigAsync sends an anonymous object as
 * JSON and adds If-Match only when a tag is given.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Depth7;

public sealed class MarketDepthRecordingRouteTests
{
    private static async Task<HttpResponseMessage> PutConfigAsync(ApiHost api, object config, string? ifMatch)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, "/api/market-depth/recordings/config") { Content = JsonContent.Create(config) };
        if (ifMatch is not null)
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        return await api.Http.SendAsync(request);
    }

    [Fact]
    public async Task A_setting_is_written_read_back_and_a_stale_version_is_refused()
    {
        await using var api = await ApiHost.StartAsync();
        var first = await api.Http.GetAsync("/api/market-depth/recordings");
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        // This is the tag of the initial state; the first PUT uses it and in doing so makes it
        // stale.
        var staleTag = first.Headers.ETag!.Tag;

        var put = await PutConfigAsync(api, new { enabled = false, levels = 5, retentionDays = 3, symbols = new[] { new { provider = "rithmic", symbol = "es", enabled = true } } }, staleTag);
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        var body = JsonDocument.Parse(await api.Http.GetStringAsync("/api/market-depth/recordings")).RootElement;
        Assert.Equal(5, body.GetProperty("config").GetProperty("levels").GetInt32());
        // The symbol sent as "es" comes back upper-cased, and the config is reported as persisted.
        Assert.Equal("ES", body.GetProperty("config").GetProperty("symbols")[0].GetProperty("symbol").GetString());
        Assert.Equal("persisted", body.GetProperty("configSource").GetString());

        // Reusing the tag after the first PUT changed the config gives 409, with a
        // version_conflict code in the body.
        var conflict = await PutConfigAsync(api, new { enabled = false, levels = 7, symbols = Array.Empty<object>() }, staleTag);
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Contains("version_conflict", await conflict.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Recording_on_a_venue_that_is_not_enabled_is_reported_as_failed_and_the_api_keeps_running()
    {
        await using var api = await ApiHost.StartAsync();

        // No If-Match is sent here, and the PUT is still accepted.
        var put = await PutConfigAsync(api, new { enabled = true, levels = 10, symbols = new[] { new { provider = "cqg", symbol = "ZN", enabled = true } } }, null);
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        // The failure to start recording is reported in the response's status object, not as an
        // error status code, and the error text names the venue in upper case.
        var status = JsonDocument.Parse(await put.Content.ReadAsStringAsync()).RootElement.GetProperty("status");
        Assert.False(status.GetProperty("running").GetBoolean());
        Assert.Contains("CQG", status.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Levels_out_of_range_are_refused()
    {
        await using var api = await ApiHost.StartAsync();

        // Zero levels is out of range, so the request gets 400.
        var put = await PutConfigAsync(api, new { enabled = false, levels = 0, symbols = Array.Empty<object>() }, null);

        Assert.Equal(HttpStatusCode.BadRequest, put.StatusCode);
    }
}
