/*
 * Maps the live trading HTTP routes: the verified trading user, per-user trading account settings,
 * fleet risk limits and status, broker account history, flatten-all and kill switch, session
 * overview and control, and monitored broker accounts. Every handler runs inside HandleAsync,
 * which turns known domain exceptions into error results. Routes that need a JSON body read it
 * through ReadBodyAsync, or ReadOptionalBodyAsync where a body may be absent, before calling the
 * service. Settings routes scope reads and writes by the user id from IUserTradingConfirmation,
 * never by a request value. Action routes pass the caller from ResolveUser(context). Lookups that
 * come back null become 404 responses.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Endpoints;

public static partial class LiveFleetEndpoints
{
    /// <summary>
    /// Extension on the route builder; it returns the same builder so calls can be chained, and it
    /// also maps the release endpoints at the end.
    /// </summary>
    public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder MapLiveFleetEndpoints(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // Fails before any route is registered, so a null builder never leaves a partial set of
        // routes.
        ArgumentNullException.ThrowIfNull(app);

        // This handler is wrapped in HandleAsync, so an exception from resolving the user is
        // turned into an error response here.
        app.MapGet("/api/live/ui-v2/trading-user", async (
            IUserTradingConfirmation confirmation,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // Nothing from the request besides cancellation is used; the id and maintainer
                // flag come only from the resolved user.
                var user = await confirmation.ResolveVerifiedUserAsync(cancellationToken).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(new TradingUserIdentityResponse
                {
                    UserId = user.UserId,
                    IsMaintainerBuildUser = user.IsMaintainerBuildUser
                });
            });
        });

        app.MapGet("/api/live/trading-accounts/settings/list", async (
            TradingAccountSettingsStore settings,
            IUserTradingConfirmation confirmation,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // The list is keyed by the verified user's id, so a caller has no way to name
                // another user's accounts.
                var user = await confirmation.ResolveVerifiedUserAsync(cancellationToken).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(new TradingAccountSettingsListResponse
                {
                    VerifiedUserId = user.UserId,
                    IsMaintainerBuildUser = user.IsMaintainerBuildUser,
                    Accounts = settings.ListAll(user.UserId)
                });
            });
        });

        app.MapGet("/api/live/trading-accounts/{accountId}/settings", async (
            string accountId,
            TradingAccountSettingsStore settings,
            IUserTradingConfirmation confirmation,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var user = await confirmation.ResolveVerifiedUserAsync(cancellationToken).ConfigureAwait(false);
                // The store lookup takes both the path account id and the verified user id.
                return Microsoft.AspNetCore.Http.Results.Ok(settings.Get(accountId, user.UserId));
            });
        });

        app.MapPut("/api/live/trading-accounts/{accountId}/settings", async (
            string accountId,
            Microsoft.AspNetCore.Http.HttpContext context,
            TradingAccountSettingsStore settings,
            IUserTradingConfirmation confirmation,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // The body is read before the user is resolved, so a missing or malformed body is
                // answered with 400 first; the null-forgiving operator is only for the compiler,
                // since ReadBodyAsync throws rather than returning null.
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.TradingAccountSettingsUpdateRequest).ConfigureAwait(false);
                var user = await confirmation.ResolveVerifiedUserAsync(cancellationToken).ConfigureAwait(false);
                // The trading service's known mode for this account is passed to the store along
                // with the body and the user id.
                var response = settings.Save(accountId, body!, user.UserId, service.TryGetKnownAccountMode(accountId));
                return Microsoft.AspNetCore.Http.Results.Ok(response);
            });
        });

        app.MapPut("/api/live/trading-accounts/settings/one-click", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            TradingAccountSettingsStore settings,
            IUserTradingConfirmation confirmation,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.TradingAccountOneClickBulkRequest).ConfigureAwait(false);
                var user = await confirmation.ResolveVerifiedUserAsync(cancellationToken).ConfigureAwait(false);
                var response = new TradingAccountOneClickBulkResponse
                {
                    VerifiedUserId = user.UserId,
                    IsMaintainerBuildUser = user.IsMaintainerBuildUser,
                    Accounts = settings.SaveOneClickBulk(body!, user.UserId, (accountId) => service.TryGetKnownAccountMode(accountId))
                };
                return Microsoft.AspNetCore.Http.Results.Ok(response);
            });
        });

        app.MapPut("/api/live/fleet/risk", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // Unlike the settings routes, this route resolves no verified user; the limits go
                // straight to the service.
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.FleetRiskLimitsDto).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.SaveFleetRiskLimitsAsync(body!, cancellationToken).ConfigureAwait(false));
            });
        });

        app.MapGet("/api/live/fleet/risk/status", async (
            string? accountId,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // A missing or blank query value stays null and is passed on as is.
                string? normalizedAccountId = null;
                if (!string.IsNullOrWhiteSpace(accountId))
                {
                    // A non-blank value that Normalize rejects by returning null is answered with
                    // 400 instead of being passed through.
                    normalizedAccountId = LiveAccountKey.Normalize(accountId)
                        ?? throw new LiveFleetRequestException(400, "invalid_request", "Invalid account id.");
                }

                var status = await service.EvaluateFleetRiskAsync(false, cancellationToken, normalizedAccountId).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(status);
            });
        });

        app.MapGet("/api/broker-account/history/{brokerAccountId}", async (
            string brokerAccountId,
            DateTime? fromUtc,
            DateTime? toUtc,
            int? limit,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // The history limit defaults to 2000 when the query omits it; fromUtc and toUtc
                // stay null when omitted.
                var payload = await service.GetBrokerAccountHistoryAsync(
                    brokerAccountId,
                    fromUtc,
                    toUtc,
                    limit ?? 2000,
                    cancellationToken).ConfigureAwait(false);

                // A null payload means the account is unknown or unavailable, and the id is echoed
                // in the 404 message.
                return payload is null
                    ? Error(404, "broker_account_not_found", $"Unknown or unavailable broker account: {brokerAccountId}")
                    : Microsoft.AspNetCore.Http.Results.Ok(payload);
            });
        });

        app.MapPost("/api/live/flatten-all", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // Both emergency actions require a body, and both pass the caller from
                // ResolveUser(context) to the service.
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveFlattenAllRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.FlattenAllAsync(body!, ResolveUser(context), cancellationToken).ConfigureAwait(false));
            });
        });

        app.MapPost("/api/live/kill-switch", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveKillSwitchRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.EngageKillSwitchAsync(body!, ResolveUser(context), cancellationToken).ConfigureAwait(false));
            });
        });

        // The account id and symbol are not in the route template, so they bind from the query
        // string, e.g. ?monitoredBrokerAccountId=A1&symbol=SPY; because both are non-nullable, a
        // missing one is rejected by parameter binding before HandleAsync runs.
        app.MapPost("/api/live/monitored-broker-accounts/stale-quote-override", async (
            string monitoredBrokerAccountId,
            string symbol,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveStaleQuoteOverrideSendRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.SendStaleQuoteOverrideAsync(monitoredBrokerAccountId, symbol, body!, ResolveUser(context), cancellationToken).ConfigureAwait(false));
            });
        });

        // The literal segment takes precedence over the {sessionId} route below, so GET
        // /api/live/sessions/overview always reaches this handler.
        app.MapGet("/api/live/sessions/overview", async (
            LiveTradingService service,
            SentAlertService sentAlerts,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
                Microsoft.AspNetCore.Http.Results.Ok(await BuildSessionOverviewAsync(service, sentAlerts, cancellationToken).ConfigureAwait(false)));
        });

        // A session whose id is literally "overview" cannot be read through this route, because
        // the literal route wins.
        app.MapGet("/api/live/sessions/{sessionId}", async (string sessionId, LiveTradingService service, CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var status = await service.GetSessionAsync(sessionId, cancellationToken);
                return status is null
                    ? Error(404, "session_not_found", $"Unknown or ended live trading session: {sessionId}")
                    : Microsoft.AspNetCore.Http.Results.Ok(status);
            });
        });

        // The alert count defaults to 50 when the query omits it.
        app.MapGet("/api/live/sessions/{sessionId}/alerts", async (string sessionId, int? limit, LiveTradingService service, CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // A null result is treated as an unknown session and gets the same 404 as the
                // session read.
                var alerts = await service.GetAlertsAsync(sessionId, limit ?? 50, cancellationToken);
                return alerts is null
                    ? Error(404, "session_not_found", $"Unknown or ended live trading session: {sessionId}")
                    : Microsoft.AspNetCore.Http.Results.Ok(alerts);
            });
        });

        app.MapGet("/api/live/sessions/{sessionId}/diagnostics", async (string sessionId, LiveTradingService service, CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var diagnostics = await service.GetSessionDiagnosticsAsync(sessionId, cancellationToken);
                return diagnostics is null
                    ? Error(404, "session_not_found", $"Unknown or ended live trading session: {sessionId}")
                    : Microsoft.AspNetCore.Http.Results.Ok(diagnostics);
            });
        });

        app.MapPost("/api/live/sessions/{sessionId}/stop", async (
            string sessionId,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // The stop body is optional, so without one the reason passed on is null.
                var body = await ReadOptionalBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveSessionStopRequest);
                // The stop result is returned as 200 with no null check, unlike pause and resume.
                return Microsoft.AspNetCore.Http.Results.Ok(await service.StopSessionAsync(sessionId, body?.Reason, ResolveUser(context), cancellationToken));
            });
        });

        app.MapPost("/api/live/sessions/{sessionId}/pause", async (
            string sessionId,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // Pause accepts an optional reason; resume takes no body at all.
                var body = await ReadOptionalBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveSessionPauseRequest).ConfigureAwait(false);

                var result = await service.PauseSessionAsync(sessionId, body?.Reason, cancellationToken).ConfigureAwait(false);
                // A null result means the service did not find the session.
                return result is null
                    ? SessionNotFound(sessionId)
                    : Microsoft.AspNetCore.Http.Results.Ok(result);
            });
        });

        app.MapPost("/api/live/sessions/{sessionId}/resume", async (
            string sessionId,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var result = await service.ResumeSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
                return result is null
                    ? SessionNotFound(sessionId)
                    : Microsoft.AspNetCore.Http.Results.Ok(result);
            });
        });

        // The full list is returned with no not-found case.
        app.MapGet("/api/live/monitored-broker-accounts", async (LiveTradingService service, CancellationToken cancellationToken) => 
        { return await HandleAsync(async () => Microsoft.AspNetCore.Http.Results.Ok(await service.GetMonitoredBrokerAccountsAsync(cancellationToken))); });

        app.MapPut("/api/live/monitored-broker-accounts/{monitoredBrokerAccountId}", async (
            string monitoredBrokerAccountId,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // A single account update requires a body, and the bulk PUT below uses its own
                // request type.
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.MonitoredBrokerAccountUpdateRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.SetMonitoredBrokerAccountAsync(monitoredBrokerAccountId, body!, cancellationToken).ConfigureAwait(false));
            });
        });

        app.MapPut("/api/live/monitored-broker-accounts", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.MonitoredBrokerAccountsBulkRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.SetMonitoredBrokerAccountsBulkAsync(body!, cancellationToken).ConfigureAwait(false));
            });
        });

        app.MapGet("/api/live/monitored-broker-accounts/{monitoredBrokerAccountId}/positions", async (string monitoredBrokerAccountId, LiveTradingService service, CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // A null result means the monitored account is unknown, and it is answered with
                // 404.
                var positions = await service.GetCurrentPositionsAsync(monitoredBrokerAccountId, cancellationToken);
                return positions is null ? Error(404, "monitored_broker_account_not_found", $"Unknown monitored broker account: {monitoredBrokerAccountId}") : Microsoft.AspNetCore.Http.Results.Ok(positions);
            });
        });

        app.MapPost("/api/live/monitored-broker-accounts/{monitoredBrokerAccountId}/command", async (
            string monitoredBrokerAccountId,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                // Command and manual override both require a body and both pass the caller from
                // ResolveUser(context).
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveBrokerAccountActionRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.ExecuteBrokerAccountActionAsync(monitoredBrokerAccountId, body!, ResolveUser(context), cancellationToken).ConfigureAwait(false));
            });
        });

        app.MapPost("/api/live/monitored-broker-accounts/{monitoredBrokerAccountId}/manual-override", async (
            string monitoredBrokerAccountId,
            Microsoft.AspNetCore.Http.HttpContext context,
            LiveTradingService service,
            CancellationToken cancellationToken) =>
        {
            return await HandleAsync(async () =>
            {
                var body = await ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.LiveManualOverrideRequest).ConfigureAwait(false);
                return Microsoft.AspNetCore.Http.Results.Ok(await service.ManualOverrideAsync(monitoredBrokerAccountId, body!, ResolveUser(context), cancellationToken).ConfigureAwait(false));
            });
        });

        // The release routes are added to the same builder, so one call to this method maps both
        // sets.
        LiveReleaseEndpoints.MapLiveReleaseEndpoints(app);

        return app;
    }
}
