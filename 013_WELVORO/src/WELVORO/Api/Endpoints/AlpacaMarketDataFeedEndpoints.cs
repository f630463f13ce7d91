/*
 * Serves reads and updates of the Alpaca market-data feed settings over HTTP. A read returns
 * either the stored settings or, when asked, a view with effective access. An update parses a JSON
 * body and passes its feed and source to the settings service.
 */
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>Alpaca market-data feed settings.</summary>
public static class AlpacaMarketDataFeedEndpoints
{
    public static async Task<IResult> GetAsync(
        AlpacaMarketDataFeedSettings settings, bool? includeEffective = null, bool? allowStale = null, CancellationToken ct = default)
    {
        // allowStale only matters on this path, and a missing value counts as false.
        if (includeEffective == true) return Results.Ok(await settings.GetWithAccessAsync(allowStale.GetValueOrDefault(), ct).ConfigureAwait(false));
        return Results.Ok(settings.Get());
    }

    public static async Task<IResult> UpdateAsync(HttpContext context, AlpacaMarketDataFeedSettings settings)
    {
        var body = await LiveFleetEndpoints.ReadBodyAsync(context.Request, Serialization.WelvoroJsonSerializerContext.Default.AlpacaMarketDataFeedUpdateRequest)
            .ConfigureAwait(false);
        try
        {
            return Results.Ok(settings.Save(body.Feed, body.Source));
        }
        catch (AlpacaMarketDataFeedValidationException ex)
        {
            // Validation failures become a 400 carrying the exception message, and any other
            // exception propagates.
            return LiveFleetEndpoints.Error(400, Localization.Messages.amk(), ex.Message);
        }
    }
}
