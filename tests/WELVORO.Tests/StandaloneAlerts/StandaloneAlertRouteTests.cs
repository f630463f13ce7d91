/*
 * Starts a fresh API host per test and drives the standalone alert routes over HTTP: create, read,
 * replace, disable and delete one alert, bulk sync, test sends, previews and sources. Definitions
 * are anonymous objects serialized as JSON, and every test begins with no stored alerts, no
 * channel configured and no plug-in loaded.
 */
using System.Net;
using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.StandaloneAlerts;

/// <summary>The standalone alert routes as the API's start maps them, on an empty data folder.</summary>
public sealed class StandaloneAlertRouteTests
{
    /// <summary>
    /// A valid crosses-above definition on the telegram channel; only the id and threshold vary
    /// between calls.
    /// </summary>
    private static object Definition(string id, decimal threshold) => new
    {
        id,
        market = "ctrader:paper:12345",
        symbol = "EURUSD",
        timeframe = "m5",
        condition = StandaloneAlertConditions.CrossesAbove,
        threshold,
        channels = new[] { "telegram" },
    };

    [Fact]
    public async Task Alert_IsCreatedReadChangedDisabledAndDeleted()
    {
        await using var api = await ApiHost.StartAsync();
        Assert.Empty((await api.Http.GetFromJsonAsync<StandaloneAlertsResponse>("/api/notifications/alerts"))!.Alerts);

        // Alerts are created under /api/notifications/alerts but addressed afterwards under
        // /api/alerts/{id}, as the Location header shows.
        var created = await api.Http.PostAsJsonAsync("/api/notifications/alerts", Definition("eur-break", 1.1m));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("/api/alerts/eur-break", created.Headers.Location!.OriginalString);
        // Posting an id that already exists is refused rather than replacing it; replacement goes
        // through PUT.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsJsonAsync("/api/notifications/alerts", Definition("eur-break", 1.2m))).StatusCode);

        var replaced = await (await api.Http.PutAsJsonAsync("/api/alerts/eur-break", Definition("eur-break", 1.2m))).Content.ReadFromJsonAsync<StandaloneAlertDto>();
        Assert.Equal(1.2m, replaced!.Threshold);
        // The path id decides the target: a body naming eur-break still gets 404 at
        // /api/alerts/other.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.PutAsJsonAsync("/api/alerts/other", Definition("eur-break", 1.2m))).StatusCode);
        var disabled = await (await api.Http.PostAsJsonAsync("/api/alerts/eur-break/state", new { enabled = false })).Content.ReadFromJsonAsync<StandaloneAlertDto>();
        Assert.Equal("disabled", disabled!.State);

        Assert.Equal(HttpStatusCode.NoContent, (await api.Http.DeleteAsync("/api/alerts/eur-break")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/alerts/eur-break")).StatusCode);
        // A second delete of the same id returns 404, not 204.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.DeleteAsync("/api/alerts/eur-break")).StatusCode);
    }

    [Fact]
    public async Task BulkSync_ReplacesTheWholeSetAndRejectsInvalidDefinitions()
    {
        await using var api = await ApiHost.StartAsync();
        await api.Http.PostAsJsonAsync("/api/alerts/bulk", new { alerts = new[] { Definition("a", 1m), Definition("b", 2m) } });

        // Against stored a and b, syncing b and c updates b and removes a, which is absent from
        // the new set. It rejects c, whose threshold of 0 is not positive, so nothing is created.
        var response = await (await api.Http.PostAsJsonAsync("/api/alerts/bulk/sync", new { alerts = new[] { Definition("b", 3m), Definition("c", 0m) } }))
            .Content.ReadFromJsonAsync<StandaloneAlertBulkResponse>();

        Assert.Equal((0, 1, 1, 1), (response!.Created, response.Updated, response.Removed, response.Rejected));
        Assert.Equal(["b"], (await api.Http.GetFromJsonAsync<StandaloneAlertsResponse>("/api/notifications/alerts"))!.Alerts.Select(alert => alert.Id));
    }

    [Fact]
    public async Task TestSend_ToAnUnconfiguredChannel_IsRefused_AndHistoryStaysEmpty()
    {
        await using var api = await ApiHost.StartAsync();
        await api.Http.PostAsJsonAsync("/api/notifications/alerts", Definition("eur", 1m));

        var test = await api.Http.PostAsJsonAsync("/api/alerts/test", new { alertId = "eur", channel = "telegram" });

        // No channel settings exist on an empty data folder, so a telegram test send is refused
        // before anything is recorded in history.
        Assert.Equal(HttpStatusCode.BadRequest, test.StatusCode);
        Assert.Contains("not configured", (await test.Content.ReadFromJsonAsync<ErrorResponse>())!.Error);
        Assert.Empty((await api.Http.GetFromJsonAsync<StandaloneAlertHistoryResponse>("/api/alerts/history"))!.Deliveries);
        // An unknown delivery id has no chart.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/alerts/eur/delivery/none/chart")).StatusCode);
    }

    [Fact]
    public async Task Preview_ReportsTheFirstBrokenRule_AndWithoutADefinitionIsRefused()
    {
        await using var api = await ApiHost.StartAsync();

        var preview = await (await api.Http.PostAsJsonAsync("/api/alerts/preview", new { definition = new { market = "ctrader:paper:1", symbol = "EURUSD", condition = "above" } }))
            .Content.ReadFromJsonAsync<StandaloneAlertPreviewResponse>();

        // An invalid definition is reported in the response body with Valid false, while a request
        // without any definition fails as a 400.
        Assert.False(preview!.Valid);
        Assert.StartsWith("Condition must be one of", preview.Error);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsJsonAsync("/api/alerts/preview", new { })).StatusCode);
    }

    [Fact]
    public async Task Sources_WithNoPlugInLoaded_ListNoIndicators()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Empty((await api.Http.GetFromJsonAsync<StandaloneAlertCatalogResponse>("/api/alerts/sources"))!.Indicators);
    }

    /// <summary>The route takes LiveTradingService, whose static constructor stops at Localization.Messages.</summary>
    [Fact]
    public async Task Source_OfAnAlert_StopsAtLiveTradingService()
    {
        await using var api = await ApiHost.StartAsync();
        await api.Http.PostAsJsonAsync("/api/notifications/alerts", Definition("eur", 1m));

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/api/alerts/eur/source")).StatusCode);
    }
}
