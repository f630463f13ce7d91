/*
 * Maps the walk-forward result GET: the job id comes from the route, the service from dependency
 * injection, and GetResultCoreAsync builds the answer.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class WalkForwardEndpoints
{
    /// <summary>The walk-forward result route.</summary>
    public static IEndpointRouteBuilder MapWalkForwardEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/walk-forward/{jobId}/result", (string jobId, WalkForwardService service) => GetResultCoreAsync(jobId, service));
        return app;
    }
}
