/*
 * Serves the HTTP endpoints for optimization artifacts and portfolio optimization jobs. A backtest
 * artifact is loaded only after an access check and returned only if its instruments are
 * consistent. Starting a job passes through a tier check, a license entitlement check and request
 * validation before the service is asked to run it. Status and result lookups try the optimization
 * service first and then fall back to the serializer's stored status or to a quarantine check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    private static async Task<IResult> GetOptimizationBacktestAsync(
        string jobId,
        string artifactId,
        JobHistoryCatalogService catalogService,
        OptimizationResultSerializer serializer)
    {
        // Access is checked before the artifact is loaded, so a denied caller gets the mapped
        // access error and the serializer is never called.
        var access = await catalogService.CheckOptimizationArtifactAccessAsync(jobId);
        if (!access.Allowed)
            return ToArtifactAccessResult(access.Error);

        var result = await serializer.LoadOptimizationBacktestAsync(jobId, artifactId);
        if (result == null)
        {
            return Results.NotFound(new ErrorResponse
            {
                Error = Localization.Messages.dI() + artifactId + Localization.Messages.eEO() + jobId
            });
        }

        // A backtest is served only if exactly one instrument's id matches PrimaryInstrumentId
        // under ordinal, case-sensitive comparison. For example, two instruments both with id "A"
        // and primary "A" give a count of 2, which returns 409. Ids "a" and "A" do not match,
        // which gives a count of 0.
        if (result.Instruments.Count == 0
            || string.IsNullOrWhiteSpace(result.PrimaryInstrumentId)
            || result.Instruments.Count(instrument => string.Equals(instrument.InstrumentId, result.PrimaryInstrumentId, StringComparison.Ordinal)) != 1)
        {
            return Results.Conflict(new ErrorResponse
            {
                Error = Localization.Messages.eEN() + artifactId + Localization.Messages.eEn()
            });
        }

        return Results.Ok(result);
    }

    private static async Task<IResult> StartPortfolioOptimizationAsync(
        PortfolioOptimizationRequest request,
        IProfessionalTierGate professionalGate,
        CancellationToken cancellationToken,
        NativeWorkloadProtectionService workloadProtection,
        PortfolioOptimizationService optimizationService)
    {
        try
        {
            // Only requests whose RunOn targets a remote worker need the professional tier; other
            // targets skip this check.
            if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn)
                && !await professionalGate.IsProfessionalAllowedAsync(cancellationToken))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());
            }

            // Licensing is handled before the request is validated, so an unentitled caller is
            // stopped before validation and before any job starts.
            var licenseStatus = await workloadProtection.CheckStatusAsync(
                Localization.Messages.Bbh(), Localization.Messages.eEu(), false, default);
            workloadProtection.EnsureFeatureEntitled(licenseStatus, Localization.Messages.Bbh(), Localization.Messages.eEu());

            var validationError = ValidatePortfolioOptimizationRequest(request);
            if (validationError != null)
                return validationError;

            var job = await optimizationService.StartOptimizationAsync(request);
            // The 202 response holds the job's fields as they were when it was started, and its
            // location is built from a message prefix and the job id.
            return Results.Accepted(Localization.Messages.eBi() + job.Id, new PortfolioOptimizationStartResponse
            {
                Id = job.Id,
                Status = job.Status,
                StartedAtUtc = job.StartedAtUtc,
                TotalCandidates = job.TotalCandidates,
                RunningOn = job.RunningOn
            });
        }
        catch (ProfessionalTierRequiredException ex)
        {
            // A tier exception thrown anywhere in the try block gets the same response as the
            // upfront tier check.
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the license calls or from starting the job,
            // becomes a 400.
            return Results.BadRequest(ToErrorResponse(ex));
        }
    }

    private static async Task<IResult> GetPortfolioOptimizationStatusAsync(
        PortfolioOptimizationService optimizationService,
        string jobId,
        PortfolioOptimizationResultSerializer serializer)
    {
        // The service's own job record takes precedence, and the stored status is consulted only
        // when the service has no job with this id.
        var job = optimizationService.GetJob(jobId);
        if (job != null)
        {
            return Results.Ok(new PortfolioOptimizationStatusResponse
            {
                Id = job.Id,
                Status = job.Status,
                StartedAtUtc = job.StartedAtUtc,
                CompletedAtUtc = job.CompletedAtUtc,
                ProgressPercent = job.ProgressPercent,
                CompletedCandidates = job.CompletedCandidates,
                TotalCandidates = job.TotalCandidates,
                Error = job.Error,
                RunningOn = job.RunningOn
            });
        }

        var status = await serializer.LoadStatusAsync(jobId, default);
        return status != null
            ? Results.Ok(status)
            : Results.NotFound(new ErrorResponse
            {
                Error = Localization.Messages.azU() + jobId + Localization.Messages.DUP()
            });
    }

    private static async Task<IResult> GetPortfolioOptimizationResultAsync(
        PortfolioOptimizationService optimizationService,
        string resultId)
    {
        var result = await optimizationService.GetResultAsync(resultId, default);
        if (result != null)
            return Results.Ok(result);

        // When no result is found, a quarantined id returns 409 instead of 404, so callers can
        // tell a quarantined result from an unknown one.
        if (await optimizationService.IsPersistenceQuarantinedAsync(resultId, default))
        {
            return Results.Conflict(new ErrorResponse
            {
                Error = Localization.Messages.azU() + resultId + Localization.Messages.EJe()
            });
        }

        return Results.NotFound(new ErrorResponse
        {
            Error = Localization.Messages.azU() + resultId + Localization.Messages.DUP()
        });
    }
}
