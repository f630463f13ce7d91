/*
 * Handlers for the batch optimization routes that change runtime settings, add a worker slot or
 * cancel a batch, turning each BatchOptimizationService answer into an HTTP result. The first two
 * pass the professional tier gate and a remote-worker check before calling the service. A null
 * service answer becomes 404.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api.Endpoints;

public static partial class BatchOptimizationEndpoints
{
    private static async Task<Microsoft.AspNetCore.Http.IResult> UpdateRuntimeSettingsCoreAsync(
        string batchId,
        BatchOptimizationRuntimeUpdateRequest request,
        IProfessionalTierGate professionalGate,
        CancellationToken ct,
        BatchOptimizationService batchService)
    {
        // Checked first, so callers without the professional tier never reach the service.
        if (!await professionalGate.IsProfessionalAllowedAsync(ct))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult();
        }

        // Applies even after the gate passes: a request that CustomerReleaseMode says needs remote
        // workers gets the same tier result. A null DistributeAcrossWorkers counts as false, and
        // no compute mode is passed.
        if (CustomerReleaseMode.RequiresRemoteWorkersForBatch(
                request.DistributeAcrossWorkers == true,
                request.WorkerPool,
                null))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult();
        }

        try
        {
            var settings = batchService.UpdateRuntimeSettings(batchId, request);
            return settings is null
                ? Results.NotFound(new ErrorResponse { Error = "Batch " + batchId + " not found" })
                : Results.Ok(settings);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            // Caught before the general handler, so a tier failure raised inside the service keeps
            // the tier response instead of becoming a problem result.
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (ArgumentException ex)
        {
            // Settings the service rejects with ArgumentException become 400 with the exception
            // message.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the batch id and returned as a problem result
            // that carries the exception message.
            Serilog.Log.Error(ex, "Failed to update batch runtime settings for {BatchId}", batchId);
            return Results.Problem("Failed to update batch runtime settings: " + ex.Message);
        }
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> AddWorkerSlotCoreAsync(
        string batchId,
        BatchWorkerSlotAddRequest request,
        IProfessionalTierGate professionalGate,
        CancellationToken ct,
        BatchOptimizationService batchService)
    {
        if (!await professionalGate.IsProfessionalAllowedAsync(ct))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult();
        }

        // A worker name that CustomerReleaseMode treats as remote is refused, even when the gate
        // allowed the call.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.WorkerName))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult();
        }

        try
        {
            var response = batchService.AddWorkerSlot(batchId, request);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "Batch " + batchId + " not found" })
                : Results.Ok(response);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // This handler has no ArgumentException branch, so every non-tier failure ends here.
            Serilog.Log.Error(ex, "Failed to add worker slot for {BatchId}", batchId);
            return Results.Problem("Failed to add worker slot: " + ex.Message);
        }
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> CancelBatchCoreAsync(
        string batchId,
        BatchOptimizationService batchService)
    {
        var cancelled = await batchService.CancelBatchAsync(batchId);
        if (cancelled is null)
        {
            return Results.NotFound(new ErrorResponse { Error = "Batch " + batchId + " not found" });
        }

        // Status is compared with the enum name as a string. Any status other than Cancelled is
        // returned as 409 Conflict, with the batch's current state as the body.
        return cancelled.Status == BatchOptimizationStatus.Cancelled.ToString()
            ? Results.Ok(cancelled)
            : Results.Conflict(cancelled);
    }
}
