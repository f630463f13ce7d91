/*
 * Exposes HTTP handlers that let a caller restart, deploy, diagnose, add, or read logs from remote
 * workers. Each handler first asks the professional-tier gate, then hands the work to
 * WorkerManagementService and turns its result into a response. A successful result becomes 200
 * and a failed one becomes 400, with the same result object as the body either way. Adding a
 * worker also checks its input first and can answer 409.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    [Serializable]
    private sealed partial class ChartBarsEndpoint
    {
        internal static async Task<IResult> RestartWorkerAsync(
            IProfessionalTierGate tierGate,
            CancellationToken cancelToken,
            WorkerManagementService workerService,
            string workerId)
        {
            // The tier check runs before anything else, so a caller below the professional tier
            // gets the tier-required response and the worker service is never called.
            if (!await tierGate.IsProfessionalAllowedAsync(cancelToken))
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());

            var result = await workerService.RestartWorkerAsync(workerId);
            // The full service result is returned as the body for both outcomes, so the caller
            // sees the details even when the request fails.
            return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
        }

        internal static async Task<IResult> GetWorkerLogsAsync(
            IProfessionalTierGate tierGate,
            CancellationToken token,
            WorkerManagementService workerService,
            string workerName,
            int? limit)
        {
            if (!await tierGate.IsProfessionalAllowedAsync(token))
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());

            // Only a missing limit becomes 100. An explicit 0 or a negative value is passed to the
            // service unchanged.
            var result = await workerService.GetWorkerLogsAsync(workerName, limit ?? 100);
            // The log and diagnose results report success through Success, while the restart,
            // deploy and add results use IsSuccess.
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }

        internal static async Task<IResult> DiagnoseWorkerAsync(
            IProfessionalTierGate tierGate,
            CancellationToken token,
            WorkerManagementService workerService,
            string workerId)
        {
            if (!await tierGate.IsProfessionalAllowedAsync(token))
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());

            var result = await workerService.DiagnoseWorkerAsync(workerId);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }

        internal static async Task<IResult> DeployWorkerAsync(
            IProfessionalTierGate tierGate,
            CancellationToken token,
            WorkerManagementService workerService,
            string workerId)
        {
            if (!await tierGate.IsProfessionalAllowedAsync(token))
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());

            var result = await workerService.DeployToWorkerAsync(workerId, null);
            return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
        }

        internal static async Task<IResult> AddWorkerAsync(
            IProfessionalTierGate tierGate,
            CancellationToken token,
            RemoteWorkerConfiguration configuration,
            WorkerManagementService workerService)
        {
            if (!await tierGate.IsProfessionalAllowedAsync(token))
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());

            // This check rejects null or empty values with 400 before the service runs. A name or
            // URL made only of whitespace still passes.
            if (string.IsNullOrEmpty(configuration.Name) || string.IsNullOrEmpty(configuration.Url))
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.WorkerNameAndUrlRequired() });

            var result = await workerService.AddWorkerAsync(configuration);
            // Conflict is checked before IsSuccess, so a duplicate add returns 409 with the
            // service's message and a localized error code instead of a generic 400.
            if (result.IsConflict)
                return Results.Conflict(new ErrorResponse
                {
                    Error = result.Message,
                    ErrorCode = Localization.Messages.WorkerConflictCode()
                });

            return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
        }
    }
}
