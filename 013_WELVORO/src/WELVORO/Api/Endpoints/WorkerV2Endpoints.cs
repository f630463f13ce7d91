/*
 * Checks, in order, the professional tier gate, the request body, the job's existence, the
 * worker's registration, the job's state and its current worker before answering a remote job
 * assignment request. Each failed check returns an error result at once, so later checks can
 * assume the earlier ones passed. The tier check resolves an optional gate from request services
 * on every call.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace WELVORO.Api.Endpoints;

public static partial class WorkerV2Endpoints
{
    public static async Task<IResult> HandleAssignAsync(HttpContext httpContext, WorkerJobAssignRequest? request, RemoteJobTracker jobTracker, string jobId, RemoteWorkerClientFactory remoteWorkerClientFactory, CancellationToken cancellationToken)
    {
        // The tier check runs first, so a caller without the tier gets the tier result even for a
        // malformed body or an unknown job.
        if (!await IsProfessionalAllowedAsync(httpContext, cancellationToken).ConfigureAwait(false))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult("Remote worker job assignment");
        }

        if (request == null || string.IsNullOrWhiteSpace(request.WorkerName))
        {
            return Error(400, "invalid_body", "Expected JSON object with jobId, workerName, methodName.");
        }

        var job = jobTracker.GetJobInfo(jobId);
        if (job == null)
        {
            return Error(404, "job_not_found", "Job " + jobId + " not found.");
        }

        // The trimmed name is used for lookup and comparison, while the error message echoes the
        // name exactly as sent.
        if (!remoteWorkerClientFactory.IsWorkerAvailable(request.WorkerName.Trim()))
        {
            return Error(404, "worker_not_found", "Worker " + request.WorkerName + " is not registered.");
        }

        if (job.Status != RemoteJobStatus.Pending && job.Status != RemoteJobStatus.Running)
        {
            return Error(409, "invalid_job_state", $"Job {jobId} is not assignable from state {job.Status}.");
        }

        // For a pending or running job, a matching worker yields already_assigned and any other
        // worker falls through to worker_mismatch, and both are 409.
        if (Same(job.WorkerName, request.WorkerName.Trim()))
        {
            return Error(409, "already_assigned", $"Job {jobId} is already assigned to worker {job.WorkerName}.");
        }

        return Error(409, "worker_mismatch", "Job belongs to a different worker.");
    }

    private static async Task<bool> IsProfessionalAllowedAsync(HttpContext httpContext, CancellationToken cancellationToken)
    {
        var gate = httpContext.RequestServices.GetService<IProfessionalTierGate>();
        // With no gate registered, the tier check passes.
        if (gate == null)
        {
            return true;
        }

        return await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false);
    }
}
