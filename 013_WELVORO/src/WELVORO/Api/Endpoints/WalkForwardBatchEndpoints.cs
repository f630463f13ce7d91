/*
 * Starts walk-forward batches through WalkForwardBatchService, either from a list of items or from
 * an optimization request. Both handlers answer 202 Accepted with a location under /api/wfo/batch/
 * built from the returned batch id, and the batch result as the body. They differ in the tier
 * check and in how they map failures.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Serilog;

namespace WELVORO.Api.Endpoints;

public static partial class WalkForwardBatchEndpoints
{
    private static async Task<Microsoft.AspNetCore.Http.IResult> StartBatchCoreAsync(
        WalkForwardBatchRequest request,
        IProfessionalTierGate professionalGate,
        CancellationToken ct,
        WalkForwardBatchService batchService)
    {
        // The gate is awaited only when some item needs remote workers. Any stops at the first
        // such item, and && skips the gate otherwise. So an empty item list, or one with only
        // local items, starts without a tier check.
        if (request.Items.Any(item => CustomerReleaseMode.RequiresRemoteWorkersForBatch(
                item.DistributeAcrossWorkers == true,
                item.WorkerPool,
                item.ComputeMode))
            && !await professionalGate.IsProfessionalAllowedAsync(ct))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult();
        }

        try
        {
            var result = batchService.StartBatch(request);

            // For example, BatchId abc gives the location /api/wfo/batch/abc.
            return Results.Accepted(
                "/api/wfo/batch/" + result.BatchId,
                result);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to start batch WF");
            return Results.Problem("Failed to start batch: " + ex.Message);
        }
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> StartFromOptimizationCoreAsync(
        WalkForwardBatchFromOptimizationRequest request,
        CancellationToken ct,
        WalkForwardBatchService batchService)
    {
        try
        {
            // No tier check is made here. Every exception, including cancellation through ct,
            // becomes 400 with its message and is not logged.
            var result = await batchService.StartFromOptimizationAsync(request, ct);

            return Results.Accepted(
                "/api/wfo/batch/" + result.BatchId,
                result);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
