/*
 * Maps the market-depth recordings routes. The GET answers the current recordings with an ETag
 * built from their version, and the PUT hands config updates to UpdateConfigAsync.
 */
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class MarketDepthRecordingEndpoints
{
    public static IEndpointRouteBuilder MapMarketDepthRecordingEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/market-depth/recordings", (MarketDepthRecordingService service, HttpResponse response) =>
            {
                var recordings = service.GetRecordings();
                SetETag(response, recordings.Version);
                return Results.Ok(recordings);
            })
            .WithName("GetMarketDepthRecordings");
        endpoints.MapPut("/api/market-depth/recordings/config", UpdateConfigAsync)
            .WithName("UpdateMarketDepthRecordingConfig");
        return endpoints;
    }

    /// <summary>
    /// ETag values are quoted strings, so version abc goes out as "abc".
    /// </summary>
    private static void SetETag(HttpResponse response, string version) => response.Headers.ETag = $"\"{version}\"";
}
