/*
 * Registers the HTTP routes under the sent-alert base path and, at startup, connects the
 * sent-alert service to live trading sessions when that service exists. MapSentAlertEndpoints
 * first resolves SentAlertService from the application's root provider. If a LiveTradingService is
 * registered, it hands the sent-alert service two lookup delegates and subscribes it to session
 * changes. Each route then receives the service through parameter injection and passes its work to
 * one service method. Routes that take an alert id return 404 with an error body when the service
 * returns null, and routes that act on a button code return 400 first when the code is blank.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.RestApiCatalogue;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Static holder for the extension method, so the routes attach to the app in Program-style startup
/// code.
/// </summary>
public static class SentAlertEndpoints
{
    /// <summary>
    /// Call this once during startup: a second call would subscribe OnSessionChanged again and map
    /// every route twice, giving ASP.NET Core ambiguous route matches.
    /// </summary>
    public static void MapSentAlertEndpoints(this WebApplication app)
    {
        var service = app.Services.GetRequiredService<SentAlertService>();
        // GetService returns null when live trading isn't registered, and the `is { }` pattern
        // then skips the hookup, leaving the sent-alert service without session callbacks.
        if (app.Services.GetService<LiveTradingService>() is { } liveTradingService)
        {
            // Method groups are passed as delegates, so the service looks up alert sources and
            // successor sessions from live trading each time it needs them, not once here.
            service.AttachLiveSessions(
                liveTradingService.GetAlertSource,
                liveTradingService.FindRunningSuccessorSessionId);
            // The handler is never removed here, so the subscription lasts as long as the live
            // trading service instance.
            liveTradingService.SessionChanged += service.OnSessionChanged;
        }

        // Read routes pass true as the first WithRestContract argument, while the PUT and POST
        // routes pass false.
        app.MapGet($"{ApiPaths.SentAlerts}/settings", (SentAlertService svc)
            => Results.Ok(svc.GetSettings()))
            .WithTags("Sent Alerts")
            .WithSummary("Get sent alert settings")
            .WithRestContract(true, true)
            .Produces<SentAlertSettingsDto>();

        // The response body is whatever SaveSettingsAsync returns, not the incoming dto.
        app.MapPut($"{ApiPaths.SentAlerts}/settings", async (SentAlertSettingsDto dto, SentAlertService svc, CancellationToken ct)
            => Results.Ok(await svc.SaveSettingsAsync(dto, ct)))
            .WithTags("Sent Alerts")
            .WithSummary("Save sent alert settings")
            .WithRestContract(false, true)
            .Produces<SentAlertSettingsDto>();

        // LiveTradingService is injected per request here and handed to the service call,
        // separately from the startup hookup above.
        app.MapGet($"{ApiPaths.SentAlerts}/algorithm-alert-sources", async (SentAlertService svc, LiveTradingService liveTradingService, CancellationToken ct)
            => Results.Ok(await svc.GetAlgorithmAlertSourcesAsync(liveTradingService, ct)))
            .WithTags("Sent Alerts")
            .WithSummary("List algorithm alert sources")
            .WithRestContract(true, true)
            .Produces<AlgorithmAlertSourcesResponse>();

        // Missing query values get defaults: GET with no query string gives Offset 0, Limit 100,
        // and `?limit=20` gives Offset 0, Limit 20. No range check is done here, so values such as
        // a negative offset reach QueryAsync unchanged.
        app.MapGet(ApiPaths.SentAlerts, async (int? offset, int? limit, SentAlertService svc, CancellationToken ct)
            => Results.Ok(await svc.QueryAsync(new SentAlertQuery { Offset = offset ?? 0, Limit = limit ?? 100 }, ct)))
            .WithTags("Sent Alerts")
            .WithSummary("List sent alerts")
            .WithRestContract(true, true)
            .Produces<SentAlertsResponse>();

        // Takes the whole SentAlertQuery from the JSON body, with no defaults filled in by this
        // route, unlike the GET list above.
        app.MapPost($"{ApiPaths.SentAlerts}/query", async (SentAlertQuery query, SentAlertService svc, CancellationToken ct)
            => Results.Ok(await svc.QueryAsync(query, ct)))
            .WithTags("Sent Alerts")
            .WithSummary("Query sent alerts")
            .WithRestContract(false, true)
            .Produces<SentAlertsResponse>();

        // Uses the same query shape as the list routes, so a client can send one filter to both.
        app.MapPost($"{ApiPaths.SentAlerts}/facets", async (SentAlertQuery query, SentAlertService svc, CancellationToken ct)
            => Results.Ok(await svc.FacetsAsync(query, ct)))
            .WithTags("Sent Alerts")
            .WithSummary("Get sent alert facets")
            .WithRestContract(false, true)
            .Produces<SentAlertFacetsResponse>();

        // The doubled braces in the interpolated string produce the literal `{id}` route parameter
        // that binds to `id`.
        app.MapGet($"{ApiPaths.SentAlerts}/{{id}}", async (string id, SentAlertService svc, CancellationToken ct) =>
        {
            var dto = await svc.GetAsync(id, ct);
            return dto is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(dto);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Get a sent alert")
            .WithRestContract(true, true)
            .Produces<SentAlertDto>()
            .Produces<ErrorResponse>(404);

        // Uses its own not-found message, so a client can tell a missing chart from a missing
        // alert.
        app.MapGet($"{ApiPaths.SentAlerts}/{{id}}/chart", async (string id, SentAlertService svc, CancellationToken ct) =>
        {
            var chart = await svc.ChartAsync(id, ct);
            return chart is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlertChart() })
                : Results.Ok(chart);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Get the chart of a sent alert")
            .WithRestContract(true, true)
            .Produces<NotificationChartCaptureRequest>()
            .Produces<ErrorResponse>(404);

        // Rejects a null, empty or whitespace-only Code with 400 before any lookup, so the service
        // never sees a blank code.
        app.MapPost($"{ApiPaths.SentAlerts}/{{id}}/press", async (string id, SentAlertPressRequest req, SentAlertService svc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code))
                return Results.BadRequest(new ErrorResponse { Error = StaticText.CodeRequired() });
            // The cancellation token sits between the code and the optional account and user
            // expectations, matching PressAsync's parameter order.
            var result = await svc.PressAsync(
                id,
                req.Code,
                ct,
                req.ExpectedUnconfirmedAccountKey,
                req.ExpectedUnconfirmedUserId,
                req.ConfirmedAccountKey);
            // Only null becomes 404, and any non-null result is returned with 200.
            return result is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(result);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Press a sent alert button")
            .WithRestContract(false, true)
            .Produces<SentAlertPressResponse>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // Reuses SentAlertPressRequest but reads only Code from it.
        app.MapPost($"{ApiPaths.SentAlerts}/{{id}}/late-trade-quote", async (string id, SentAlertPressRequest req, SentAlertService svc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code))
                return Results.BadRequest(new ErrorResponse { Error = StaticText.CodeRequired() });
            var result = await svc.QuoteLateAsync(id, req.Code, ct);
            return result is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(result);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Quote a late trade for a sent alert")
            .WithRestContract(false, true)
            .Produces<SentAlertLateTradeQuote>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // Forwards Code and ConfirmedAccountKey only. The expected-unconfirmed fields that the
        // normal press route passes are not sent here.
        app.MapPost($"{ApiPaths.SentAlerts}/{{id}}/late-trade", async (string id, SentAlertPressRequest req, SentAlertService svc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code))
                return Results.BadRequest(new ErrorResponse { Error = StaticText.CodeRequired() });
            var result = await svc.PressLateAsync(
                id,
                req.Code,
                ct,
                req.ConfirmedAccountKey);
            return result is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(result);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Place a late trade for a sent alert")
            .WithRestContract(false, true)
            .Produces<SentAlertPressResponse>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // The `{id}` route segment isn't bound by the handler, so the same account list is
        // returned for any id.
        app.MapGet($"{ApiPaths.SentAlerts}/{{id}}/execution-accounts", async (SentAlertService svc, CancellationToken ct)
            => Results.Ok(await svc.GetExecutionAccountsAsync(ct)))
            .WithTags("Sent Alerts")
            .WithSummary("List accounts available for alert execution")
            .WithRestContract(true, true)
            .Produces<AlertExecutionAccountsResponse>();

        // Both Code and TargetAccountKey must be non-blank, and either one missing gives the same
        // target-account error message. The full request object is then passed on to the service.
        app.MapPost($"{ApiPaths.SentAlerts}/{{id}}/cross-account-execute", async (string id, SentAlertCrossAccountExecuteRequest req, SentAlertService svc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.TargetAccountKey))
                return Results.BadRequest(new ErrorResponse { Error = StaticText.TargetAccountKeyRequired() });
            var result = await svc.ExecuteCrossAccountAsync(id, req, ct);
            return result is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(result);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Execute a sent alert on another account")
            .WithRestContract(false, true)
            .Produces<SentAlertPressResponse>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // Validates the same two fields as the execute route and passes the whole quote request to
        // the service.
        app.MapPost($"{ApiPaths.SentAlerts}/{{id}}/cross-account-quote", async (string id, SentAlertCrossAccountQuoteRequest req, SentAlertService svc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.TargetAccountKey))
                return Results.BadRequest(new ErrorResponse { Error = StaticText.TargetAccountKeyRequired() });
            var resp = await svc.QuoteCrossAccountAsync(id, req, ct);
            return resp is null
                ? Results.NotFound(new ErrorResponse { Error = StaticText.NotFoundSentAlert() })
                : Results.Ok(resp);
        })
            .WithTags("Sent Alerts")
            .WithSummary("Quote a sent alert on another account")
            .WithRestContract(false, true)
            .Produces<SentAlertCrossAccountQuoteResponse>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);
    }
}
