namespace WELVORO.Api.Endpoints;

/// <summary>
/// The release routes' mapping, under the fleet's /api/live prefix, and
/// the loopback check that keeps them to this machine.
/// </summary>
internal static partial class LiveReleaseEndpoints
{
    public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder MapLiveReleaseEndpoints(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        app.MapPost("/api/live/release/prepare", PrepareAsync);
        app.MapPost("/api/live/release/abort", AbortAsync);
        return app;
    }

    private static bool IsLoopback(HttpContext httpContext)
        => httpContext.Connection.RemoteIpAddress is { } address && System.Net.IPAddress.IsLoopback(address);
}
