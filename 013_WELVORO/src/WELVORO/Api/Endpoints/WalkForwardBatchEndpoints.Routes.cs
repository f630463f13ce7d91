using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class WalkForwardBatchEndpoints
{
    /// <summary>
    /// The batch start, under /api/wfo/batch where the start's answer places each new batch, and the
    /// batch status at the location that answer gives. The start from stored optimizations has its
    /// path only in the REST catalogue's hidden table, so it is not mapped.
    /// </summary>
    public static IEndpointRouteBuilder MapWalkForwardBatchEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/wfo/batch", (WalkForwardBatchRequest request, IProfessionalTierGate professionalGate, CancellationToken ct, WalkForwardBatchService batchService) =>
            StartBatchCoreAsync(request, professionalGate, ct, batchService));
        app.MapGet("/api/wfo/batch/{batchId}", (string batchId, WalkForwardBatchService batchService) =>
            batchService.GetStatus(batchId) is { } status
                ? Results.Ok(status)
                : Results.NotFound(new ErrorResponse { Error = "Walk-forward batch " + batchId + " not found." }));
        return app;
    }
}
