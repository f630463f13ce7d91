/*
 * Exposes one anonymous GET endpoint that reads platform market commentary from an in-memory cache
 * for chart display. The handler fills in default time bounds, validates the window and minImpact,
 * and turns the comma-separated kinds into a set. It resolves chart keys for the symbol through
 * MarketCommentaryChartTags, then hands all filters and a bounded limit to
 * PlatformMarketCommentaryCache.Query.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Platform.Contracts.MarketCommentary;

namespace WELVORO.Api.Endpoints;

public static class MarketCommentaryEndpoints
{
    public static IEndpointRouteBuilder MapMarketCommentaryEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/market-commentary")
            .WithTags("Market Commentary");

        group.MapGet("/chart-items", async (
            PlatformMarketCommentaryCache cache,
            MarketCommentaryChartTags chartTags,
            string symbol,
            string? dataFeedId,
            DateTimeOffset? fromUtc,
            DateTimeOffset? toUtc,
            string? kinds,
            string? minImpact,
            int? limit,
            CancellationToken cancellationToken) =>
        {
            var now = DateTimeOffset.UtcNow;
            // With no bounds, a request at 12:00 covers from 12:00 seven days earlier to 13:00
            // today.
            var from = fromUtc ?? now.AddDays(-7);
            var to = toUtc ?? now.AddHours(1);
            // The check runs after defaults apply, so a fromUtc later than now plus one hour fails
            // even when toUtc is omitted.
            if (from > to)
                return Results.BadRequest(new ErrorResponse { Error = "fromUtc must be on or before toUtc." });
            if (minImpact is not null && !MarketCommentaryImpact.All.Contains(minImpact))
                return Results.BadRequest(new ErrorResponse { Error = $"minImpact must be one of: {string.Join(", ", MarketCommentaryImpact.All)}." });

            // Empty entries are dropped and spaces trimmed, so " news, ,alert" becomes
            // {"news","alert"}; matching is ordinal, so case-sensitive.
            var kindSet = string.IsNullOrWhiteSpace(kinds)
                ? new HashSet<string>(StringComparer.Ordinal)
                : kinds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

            // A blank symbol skips resolution and passes null chart keys to the query.
            IReadOnlySet<string>? chartKeys = string.IsNullOrWhiteSpace(symbol)
                ? null
                : await chartTags.ResolveAsync(symbol, dataFeedId, cancellationToken);

            // The limit defaults to 500 and is clamped, so 0 becomes 1 and 10000 becomes 5000.
            return Results.Ok(cache.Query(from, to, kindSet, minImpact, symbol, chartKeys, Math.Clamp(limit ?? 500, 1, 5000)));
        })
        .WithName("GetPlatformMarketCommentaryChartItems")
        .AllowAnonymous();

        return routes;
    }
}
