/*
 * Registers two GET routes that return the same account-figures snapshot from AccountFiguresStore.
 * One sits in a route group tagged "Figures" and the other is a standalone alias under the risk
 * path. Each handler returns the store's current figures by default and awaits a store refresh
 * only when the refresh query value is true. Both declare a 200 response of
 * AccountFiguresListResponse.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static class AccountFiguresEndpoints
{
    public static void MapAccountFiguresEndpoints(this IEndpointRouteBuilder app)
    {
        // The group prefix combined with the empty template passed to MapGet below gives exactly
        // /api/account-figures. Tags set on the group apply to every route mapped through it.
        var morpheme = app.MapGroup("/api/account-figures")
            .WithTags("Figures");

        morpheme.MapGet("", async (
            HttpContext _,
            AccountFiguresStore store,
            bool? refresh,
            CancellationToken ct) =>
        {
            // The nullable refresh means that a missing value or false both return GetFigures
            // without awaiting anything. Only an explicit true calls RefreshAsync, which receives
            // the request's cancellation token.
            var response = refresh == true
                ? await store.RefreshAsync(ct).ConfigureAwait(false)
                : store.GetFigures();

            return Results.Ok(response);
        })
        .WithName("GetAccountFigures")
        .WithSummary("Get persisted account numbers used by risk fitting")
        .WithDescription(
            "Returns the shared account-number snapshot refreshed by the API host. " +
            "The desktop host caches its latest pushed snapshot through the trusted realtime lane, " +
            "keeping OS-specific broker/account discovery in the host while reusing the same endpoint." +
            "\n\n**Endpoint:** `GET /api/account-figures`" +
            "\n\n**Query parameters:** `refresh` optionally asks the host to re-read its configured accounts." +
            "\n\n**Credentials:** none required; credentials stay behind the host's native broker code." +
            "\n\n**Body:** none for `GET`; the response contains one normalized object per visible broker/account.")
        .Produces<AccountFiguresListResponse>(StatusCodes.Status200OK);

        // This route is mapped on app and not on the group, so it does not get the "Figures" tag.
        // Its handler duplicates the group route's logic, so both must change together for the two
        // paths to keep returning identical data.
        app.MapGet("/api/risk/account-figures", async (
            HttpContext _,
            AccountFiguresStore store,
            bool? refresh,
            CancellationToken ct) =>
        {
            var response = refresh == true
                ? await store.RefreshAsync(ct).ConfigureAwait(false)
                : store.GetFigures();

            return Results.Ok(response);
        })
        .WithName("GetRiskAccountFigures")
        .WithSummary("Get persisted account figures for risk/sizing surfaces")
        .WithDescription(
            "Convenience alias for the shared account figure snapshot. Client risk controls auto-fit " +
            "to API-host account numbers using the same data exposed on account-figure cards." +
            "\n\n**Endpoint:** `GET /api/risk/account-figures`" +
            "\n\n**Query parameters:** `refresh` optionally asks the host to re-read configured accounts first." +
            "\n\n**Credentials:** none required; this is a server-held snapshot." +
            "\n\n**Body:** none for `GET`.")
        .Produces<AccountFiguresListResponse>(StatusCodes.Status200OK);
    }
}
