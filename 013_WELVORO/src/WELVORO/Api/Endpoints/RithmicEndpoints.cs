/*
 * Registers the Rithmic broker HTTP routes. Each route is a thin adapter that forwards to the
 * static RithmicApiService and returns its result as 200 OK. Every handler runs inside
 * HandleAsync, which turns a RithmicApiException into an error response carrying its status and
 * code, and turns an out-of-range InvalidOperationException into a 400. Any other exception
 * propagates to the host.
 */
using System.Text.Json.Nodes;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class RithmicEndpoints
{
    /// <summary>
    /// Extension method that returns the same builder so registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRithmicEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet("/api/v1/brokers/rithmic/configuration", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.GetStatusAsync().ConfigureAwait(false))));

        // The JsonObject parameter is non-nullable, so this PUT requires a body. Login and
        // connectivity declare JsonObject?, so they accept a missing body as null.
        app.MapPut("/api/v1/brokers/rithmic/configuration", (JsonObject payload) => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.UpdateConfigurationAsync(payload).ConfigureAwait(false))));

        app.MapPost("/api/v1/brokers/rithmic/login", (JsonObject? payload) => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.LoginAsync(payload).ConfigureAwait(false))));

        app.MapGet("/api/v1/brokers/rithmic/accounts", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.GetAccountsAsync().ConfigureAwait(false))));

        app.MapPost("/api/v1/brokers/rithmic/relogin", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.ReLoginAsync().ConfigureAwait(false))));

        app.MapPost("/api/v1/brokers/rithmic/logout", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.LogoutAsync().ConfigureAwait(false))));

        app.MapPost("/api/v1/brokers/rithmic/order-submit", (JsonObject payload) => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.SubmitOrderAsync(payload).ConfigureAwait(false))));

        // This is the only route that turns a null service result into a 404; the other routes
        // pass whatever the service returns to Results.Ok.
        app.MapGet("/api/v1/brokers/rithmic/accounts/{selectionId}", (string selectionId) => HandleAsync(async () =>
        {
            var account = await RithmicApiService.GetAccountAsync(selectionId).ConfigureAwait(false);
            return account is null
                ? Error(404, "account_not_found", $"Rithmic account selection '{selectionId}' was not found.")
                : Results.Ok(account);
        }));

        app.MapPost("/api/v1/brokers/rithmic/accounts/{selectionId}/connectivity", (string selectionId, JsonObject? payload) => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.ProbeConnectivityAsync(selectionId, payload).ConfigureAwait(false))));

        app.MapGet("/api/v1/brokers/rithmic/execution-readiness", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.GetExecutionReadinessAsync().ConfigureAwait(false))));

        app.MapGet("/api/v1/brokers/rithmic/order-status", () => HandleAsync(async () =>
            Results.Ok(await RithmicApiService.GetOrderStatusAsync().ConfigureAwait(false))));

        return app;
    }

    private static async Task<IResult> HandleAsync(Func<Task<IResult>> action)
    {
        try
        {
            // Awaiting inside the try catches exceptions raised after the first await, not only
            // those thrown synchronously.
            return await action().ConfigureAwait(false);
        }
        catch (RithmicApiException ex)
        {
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("out of range", StringComparison.Ordinal))
        {
            return Error(400, "invalid_request_shape", ex.Message);
        }
    }
}
