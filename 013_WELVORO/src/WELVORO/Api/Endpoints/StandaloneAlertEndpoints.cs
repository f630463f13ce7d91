/*
 * Exposes the standalone alert subscriptions over HTTP as minimal API routes, all registered by
 * one extension method on the WebApplication. Each handler takes StandaloneAlertService (and
 * sometimes PluginAlgorithmLoader or LiveTradingService) from dependency injection, delegates the
 * work, and turns the outcome into an HTTP result. Validation messages and
 * InvalidOperationException become 400 responses carrying an ErrorResponse, while unknown alerts
 * become 404. The routes share one tag, and most also declare a REST contract and response types
 * for the API catalogue.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Core.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Validation;

namespace WELVORO.Api.Endpoints;

public static partial class StandaloneAlertEndpoints
{
    /// <summary>
    /// Must be called once during startup. Literal segments such as "history", "sources", "bulk"
    /// and "test" sit beside "{id}" templates; ASP.NET Core routing ranks literal segments above
    /// parameters, so GET /api/alerts/history never reaches the single-alert handler with id
    /// "history".
    /// </summary>
    public static void MapStandaloneAlertEndpoints(this WebApplication app)
    {
        // A missing query value falls back to true, so a plain GET includes shared
        // notification-flow alerts, and only an explicit ?includeNotificationSubscribers=false
        // narrows the list.
        app.MapGet("/api/notifications/alerts", async ([FromQuery(Name = "includeNotificationSubscribers")] bool? includeNotificationSubscribers, StandaloneAlertService service, CancellationToken cancellationToken) =>
                Results.Ok(new StandaloneAlertsResponse { Alerts = await service.ListAsync(includeNotificationSubscribers ?? true, cancellationToken) }))
            .WithTags("Notif Alerts")
            .WithSummary("Lists standalone alert subscriptions with current diagnostics; omit includeNotificationSubscribers to include shared notification-flow alerts.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertsResponse>();

        // Runs synchronously without the alert service. It projects every algorithm the plugin
        // loader currently holds into an indicator descriptor, copying each algorithm's Properties
        // into a new dictionary keyed the same way.
        app.MapGet("/api/alerts/sources", (PluginAlgorithmLoader plugins) =>
                Results.Ok(new StandaloneAlertCatalogResponse { Indicators = plugins.Algorithms.Select(algorithm => AlgorithmCatalogService.ToIndicatorDescriptor(algorithm.AlgorithmId, algorithm.Name, algorithm.InstanceType, algorithm.Properties.ToDictionary(property => property.Key, property => property.Value))).ToList() }))
            .WithTags("Notif Alerts")
            .WithSummary("Returns indicator sources and output sources for new standalone alert subscriptions.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertCatalogResponse>();

        // The screener's feed and symbol catalogs (/api/screener/feeds, /api/screener/symbols) are
        // ScreenerEndpoints' routes: mapped twice, neither would answer.

        app.MapGet("/api/alerts/history", async (StandaloneAlertService service, CancellationToken cancellationToken) =>
            Results.Ok(new StandaloneAlertHistoryResponse { Deliveries = await service.HistoryAsync(null, 50, cancellationToken) }))
            .WithTags("Notif Alerts")
            .WithSummary("Lists compact delivery outcomes across standalone alerts.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertHistoryResponse>();

        // Passes false as the second BulkAsync argument, and the /bulk/sync route below passes
        // true. The two routes differ only in that flag, which the summaries describe as
        // merge-by-ID versus replacing the whole set.
        app.MapPost(
            "/api/alerts/bulk",
            async (StandaloneAlertBulkRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
                Results.Ok(await service.BulkAsync(request, false, cancellationToken)))
            .WithTags("Notif Alerts")
            .WithSummary("Creates or replaces multiple standalone alert subscriptions by ID.")
            .WithRestContract(false, true)
            .Produces<StandaloneAlertBulkResponse>();

        app.MapPost("/api/alerts/bulk/sync", async (StandaloneAlertBulkRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
            Results.Ok(await service.BulkAsync(request, true, cancellationToken)))
            .WithTags("Notif Alerts")
            .WithSummary("Replaces the whole standalone alert subscription set with the supplied definitions.")
            .WithRestContract(false, true)
            .Produces<StandaloneAlertBulkResponse>();

        // Reuses the full list, with notification subscribers included, instead of a keyed lookup.
        // The id match ignores case, so "/api/alerts/ABC" finds an alert stored as "abc".
        app.MapGet("/api/alerts/{id}", async (string id, StandaloneAlertService service, CancellationToken cancellationToken) =>
            (await service.ListAsync(true, cancellationToken)).FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase)) is { } alert ? Results.Ok(alert) : Results.NotFound(new ErrorResponse { Error = Resources.AlertNotFound }))
            .WithTags("Notif Alerts")
            .WithSummary("Gets one standalone alert without mutating its state.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertDto>()
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapPost(
            "/api/notifications/alerts",
            async (StandaloneAlertDefinition definition, StandaloneAlertService service, CancellationToken cancellationToken) =>
            {
                // The definition must carry its own ID (requireId: true). Validate returns a
                // message string on failure and null on success, and a failure stops the request
                // before anything is saved.
                var validation = service.Validate(definition, requireId: true);
                if (validation is not null) return Results.BadRequest(new ErrorResponse { Error = validation });
                try
                {
                    // A null id asks SaveAsync to treat the definition as new. An
                    // InvalidOperationException thrown while saving is reported as a 400 carrying
                    // the exception message, not as a server error.
                    var alert = await service.SaveAsync(definition, null, cancellationToken);
                    // The Location value is the resource prefix followed by the saved alert's ID,
                    // matching the Location header declared in the contract metadata below.
                    return Results.Created(Resources.ApiPrefixAlertsK + alert.Id, alert);
                }
                catch (InvalidOperationException error) { return Results.BadRequest(new ErrorResponse { Error = error.Message }); }
            })
            .WithTags("Notif Alerts")
            .WithSummary("Creates a standalone alert subscription.")
            .WithRestContract(false, true)
            .Produces<StandaloneAlertDto>(StatusCodes.Status201Created)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .WithMetadata(new RestApiResponseContract(
                StatusCodes.Status201Created,
                [],
                Headers: [new RestApiHeaderContract("Location", typeof(string), true, "New alert location.")]));

        app.MapPut(
            "/api/alerts/{id}",
            async (string id, StandaloneAlertDefinition definition, StandaloneAlertService service, CancellationToken cancellationToken) =>
            {
                var validation = service.Validate(definition, requireId: true);
                if (validation is not null) return Results.BadRequest(new ErrorResponse { Error = validation });
                // The route id is passed next to the definition's own ID. A null result from
                // SaveAsync becomes 404, a returned alert becomes 200, and
                // InvalidOperationException becomes 400 as in the create route.
                try { return await service.SaveAsync(definition, id, cancellationToken) is { } alert ? Results.Ok(alert) : Results.NotFound(new ErrorResponse { Error = Resources.AlertNotFound }); }
                catch (InvalidOperationException error) { return Results.BadRequest(new ErrorResponse { Error = error.Message }); }
            })
            .WithTags("Notif Alerts")
            .WithSummary("Creates or replaces a standalone alert subscription by ID.")
            .WithRestContract(false, true)
            .Produces<StandaloneAlertDto>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapPost(
            "/api/alerts/{id}/state",
            async (string id, StandaloneAlertStateRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
            {
                // Uses the same three-way mapping as the PUT route: a returned alert gives 200,
                // null gives 404, and an InvalidOperationException gives 400.
                try { return await service.SetStateAsync(id, request, cancellationToken) is { } alert ? Results.Ok(alert) : Results.NotFound(new ErrorResponse { Error = Resources.AlertNotFound }); }
                catch (InvalidOperationException error) { return Results.BadRequest(new ErrorResponse { Error = error.Message }); }
            })
            .WithTags("Notif Alerts")
            .WithSummary("Enables or disables a standalone alert subscription.")
            .WithRestContract(false, true)
            .Produces<StandaloneAlertDto>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapGet("/api/alerts/{id}/source", async (string id, StandaloneAlertService service, LiveTradingService liveTrading, CancellationToken cancellationToken) =>
        {
            // Looks the alert up the same way as GET /api/alerts/{id}, so the match is
            // case-insensitive and includes notification-subscriber alerts.
            var alert = (await service.ListAsync(true, cancellationToken)).FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
            if (alert is null) return Results.NotFound(new ErrorResponse { Error = Resources.AlertNotFound });
            try
            {
                // The alert's Market picks the live-trading connection options, which
                // StandaloneAlertChartSourceOf then turns into the payload the UI opens through
                // /ws/data.
                return Results.Ok(StandaloneAlertChartSourceOf(liveTrading.ResolveConnectionOptions(alert.Market)));
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException)
            {
                // Only ArgumentException and InvalidOperationException become 400 responses; any
                // other exception from resolution propagates out of the handler.
                return Results.BadRequest(new ErrorResponse { Error = error.Message });
            }
        })
            .WithTags("Notif Alerts")
            .WithSummary("Resolves an enabled standalone alert to the runtime chart source the UI should open through /ws/data.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertChartSource>()
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);

        // Uses the same 50-entry cap as the global history route but filters to one id. This
        // handler always answers 200, so an unknown id is not turned into a 404 here.
        app.MapGet("/api/alerts/{id}/history", async (string id, StandaloneAlertService service, CancellationToken cancellationToken) =>
            Results.Ok(new StandaloneAlertHistoryResponse { Deliveries = await service.HistoryAsync(id, 50, cancellationToken) }))
            .WithTags("Notif Alerts")
            .WithSummary("Lists compact delivery outcomes for a standalone alert.")
            .WithRestContract(true, true)
            .Produces<StandaloneAlertHistoryResponse>();

        // Runs synchronously and takes no cancellation token. Both the alert id and the delivery
        // id are needed to locate the stored artifact.
        app.MapGet("/api/alerts/{id}/delivery/{deliveryId}/chart", (string id, string deliveryId, StandaloneAlertService service) =>
        {
            var artifact = service.GetDeliveryChartArtifact(id, deliveryId);
            // Copies only the listed artifact fields into a fresh capture request, so the response
            // has the shape used for chart capture.
            return artifact is not null
                ? Results.Ok(new NotificationChartCaptureRequest { Symbol = artifact.Symbol, Range = artifact.Range, ChartWindowRangeLabel = artifact.ChartWindowRangeLabel, ChartWindowSeconds = artifact.ChartWindowSeconds, Indicators = artifact.Indicators, ChartWindow = artifact.ChartWindow })
                : Results.NotFound(new ErrorResponse { Error = Resources.AlertDeliveryArtifactNotFound });
        })
            .WithTags("Notif Alerts")
            .WithSummary("Returns the compact chart payload captured for one alert notification delivery.")
            .WithRestContract(true, true)
            .Produces<NotificationChartCaptureRequest>()
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        // ToResult receives the service outcome together with a success mapper. The mapper only
        // builds the 200 body from the response.
        app.MapPost("/api/alerts/bulk/state", async (StandaloneAlertBulkStateRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
            ToResult(await service.BulkStateAsync(request, cancellationToken), response => Results.Ok(response)))
            .WithTags("Notif Alerts")
            .WithSummary("Enables, disables, or toggles multiple standalone alert subscriptions by IDs.");

        // On success the deleted value is ignored, and the client receives 204 No Content with no
        // body.
        app.MapDelete("/api/alerts/{id}", async (string id, StandaloneAlertService service, CancellationToken cancellationToken) =>
            ToResult(await service.DeleteAsync(id, cancellationToken), deleted => Results.NoContent()))
            .WithTags("Notif Alerts")
            .WithSummary("Deletes a standalone alert subscription.");

        // The request selects the channel to test, and the service call's result goes through
        // ToResult, with 200 carrying the response on success.
        app.MapPost(
            "/api/alerts/test",
            async (StandaloneAlertTestRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
                ToResult(await service.TestAsync(request, cancellationToken), response => Results.Ok(response)))
            .WithTags("Notif Alerts")
            .WithSummary("Sends a test message through one configured standalone alert channel.");

        // Both route segments identify the delivery, and request.Channel chooses which configured
        // channel the retry goes through.
        app.MapPost(
            "/api/alerts/{id}/delivery/{deliveryId}/retry",
            async (string id, string deliveryId, StandaloneAlertRetryRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
                ToResult(await service.RetryDeliveryAsync(id, deliveryId, request.Channel, cancellationToken), response => Results.Ok(response)))
            .WithTags("Notif Alerts")
            .WithSummary("Retries a failed standalone alert delivery through the selected configured channel.");

        // A request without a Definition is rejected with 400 before the service is called.
        // Otherwise the unsaved definition is evaluated once, and its result is returned as 200.
        app.MapPost(
            "/api/alerts/preview",
            async (StandaloneAlertPreviewRequest request, StandaloneAlertService service, CancellationToken cancellationToken) =>
                request.Definition is null
                    ? Results.BadRequest(new ErrorResponse { Error = Resources.AlertDefinitionRequired })
                    : Results.Ok(await service.PreviewAsync(request.Definition, cancellationToken)))
            .WithTags("Notif Alerts")
            .WithSummary("Runs an unsaved standalone alert definition once and returns sanitized indicator status values.");
    }
}
