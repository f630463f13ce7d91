/*
 * Starts the API host and reads its route table from the endpoint data source to confirm that the
 * saved-settings PUT routes are mapped, without sending any request.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAlerts6;

/// <summary>The saved-settings group as the API's start joins it.</summary>
public sealed class LiveSavedSettingsRouteTests
{
    [Fact]
    public async Task Start_MapsTheUpdatesOfSavedSessionsAndPortfolios()
    {
        await using var api = await ApiHost.StartAsync();
        // Keeps only route endpoints whose HTTP method metadata includes PUT, taken as their raw
        // route patterns.
        var routes = api.App.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(endpoint => endpoint.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods.Contains("PUT") == true)
            .Select(endpoint => endpoint.RoutePattern.RawText)
            .ToList();

        Assert.Contains("/api/live/settings/sessions/{id}", routes);
        Assert.Contains("/api/live/settings/portfolios/{id}", routes);
    }
}
