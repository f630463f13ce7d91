/*
 * Exposes HTTP handlers that cancel or adopt worker jobs and that check and push historical market
 * data to remote workers. Cancel and adopt both go through the telemetry service's single
 * cancel-or-adopt call and differ only in the flag and in how the result maps to a status code.
 * The two sync handlers share a pattern. Each first passes the professional-tier gate, then
 * resolves the target workers. It then visits each distinct worker in turn and folds the
 * per-worker results into one response keyed by the sync key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    private sealed partial class ChartBarsEndpoint
    {
        /// <summary>
        /// A NotFound status becomes a 404 carrying the same body. Any other status, including
        /// failures, is returned as 200 so the caller reads the outcome from the body.
        /// </summary>
        internal async Task<IResult> CancelJobAsync(WorkerTelemetryService service, string id, CancellationToken cancellationToken)
        {
            WelvoroOperationResponse welvoroOperationResponse = await service.CancelOrAdoptJobAsync(id, adopt: false, cancellationToken);
            return (welvoroOperationResponse.Status == WelvoroOperationStatus.NotFound) ? Results.NotFound(welvoroOperationResponse) : Results.Ok(welvoroOperationResponse);
        }

        /// <summary>
        /// Unlike cancel, every outcome is wrapped in 200, so a missing job is reported only inside
        /// the response body.
        /// </summary>
        internal async Task<IResult> AdoptJobAsync(WorkerTelemetryService telemetryService, string jobId, CancellationToken stopToken)
        {
            return Results.Ok(await telemetryService.CancelOrAdoptJobAsync(jobId, adopt: true, stopToken));
        }

        /// <summary>
        /// Builds the local manifest once and compares each worker against the same request without
        /// changing anything; the apply handler below performs the actual upload.
        /// </summary>
        internal async Task<IResult> PreflightHistoricalDataSyncAsync(IProfessionalTierGate professionalGate, CancellationToken stopToken, HistoricalDataSyncService syncService, HistoricalDataSyncPreflightRequest request, RemoteWorkerClientFactory clientFactory)
        {
            if (!(await professionalGate.IsProfessionalAllowedAsync(stopToken)))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult("system.admin");
            }
            HistoricalDataSyncManifestResponse manifest = syncService.CreateManifest(request.DataRequest);
            int blockingIssueCount = HistoricalDataSyncService.CountBlockingIssues(manifest);
            // An empty name list means every enabled worker known to the factory; otherwise the
            // caller's names are used as given, even for disabled workers.
            List<string> workerNames = request.WorkerNames.Count == 0
                ? clientFactory.Workers.Where(worker => worker.Enabled).Select(worker => worker.Name).ToList()
                : request.WorkerNames;
            List<HistoricalDataSyncWorkerPreflight> workers = new List<HistoricalDataSyncWorkerPreflight>();
            // Case-insensitive distinct means "W1" and "w1" are checked once, under whichever
            // spelling appears first.
            foreach (string workerName in workerNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                RemoteWorkerClient remoteWorkerClient = clientFactory.CreateClient(workerName, true);
                // A worker without a client is recorded as unreachable rather than aborting the
                // loop. It still reports the full manifest file count as required.
                if (remoteWorkerClient == null)
                {
                    workers.Add(new HistoricalDataSyncWorkerPreflight
                    {
                        WorkerName = workerName,
                        IsReachable = false,
                        CanApply = false,
                        RequiredFileCount = manifest.Files.Count,
                        Errors = new List<string>(1)
                        {
                            Localization.Messages.WorkerClientUnavailablePrefix() + workerName + Localization.Messages.WorkerClientUnavailableSuffix()
                        }
                    });
                    continue;
                }
                // Workers are preflighted one after another, each awaited before the next starts.
                workers.Add(await syncService.PreflightWorkerDataAsync(remoteWorkerClient, request.DataRequest, stopToken));
            }
            return Results.Ok(new HistoricalDataSyncPreflightResponse
            {
                SyncKey = syncService.CreateSyncKey(request.DataRequest),
                LocalManifest = manifest,
                Workers = workers,
                CanApply = blockingIssueCount == 0 && workers.All(w => w.CanApply),
                RequiredFileCount = manifest.Files.Count,
                LocalBlockingIssueCount = blockingIssueCount,
                WorkersNeedingUpload = workers.Count(w => w.HasBlockingIssues),
                TotalUploadBytes = workers.Sum(w => w.PlannedUploadBytes)
            });
        }

        /// <summary>
        /// Uses the same worker resolution and de-duplication as the preflight handler, then
        /// uploads to each worker sequentially in the order the names were given.
        /// </summary>
        internal async Task<IResult> ApplyHistoricalDataSyncAsync(IProfessionalTierGate professionalGate, CancellationToken cancellationToken, HistoricalDataSyncApplyRequest request, RemoteWorkerClientFactory clientFactory, HistoricalDataSyncService syncService)
        {
            if (!(await professionalGate.IsProfessionalAllowedAsync(cancellationToken)))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult("system.admin");
            }
            List<string> workerNames = request.WorkerNames.Count == 0
                ? clientFactory.Workers.Where(worker => worker.Enabled).Select(worker => worker.Name).ToList()
                : request.WorkerNames;
            List<HistoricalDataSyncWorkerApplyResult> applyResults = new List<HistoricalDataSyncWorkerApplyResult>();
            foreach (string currentWorkerName in workerNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                RemoteWorkerClient remoteWorkerClient = clientFactory.CreateClient(currentWorkerName, true);
                // Only the per-worker part of each apply result is kept; the totals below are
                // summed from these entries.
                applyResults.Add((await syncService.ApplyDataToWorkerAsync(remoteWorkerClient, request.DataRequest, cancellationToken)).WorkerResult);
            }
            // Success and ManifestsCompatible use All(), so both are true when no workers were
            // resolved. Counts and bytes are plain sums across workers, so with two workers
            // needing 10 files each, RequiredFileCount is 20.
            return Results.Ok(new HistoricalDataSyncApplyResponse
            {
                SyncKey = syncService.CreateSyncKey(request.DataRequest),
                Workers = applyResults,
                Success = applyResults.All(w => w.Success),
                AppliedFileCount = applyResults.Sum(w => w.AppliedFileCount),
                AppliedBytes = applyResults.Sum(w => w.AppliedBytes),
                ManifestsCompatible = applyResults.All(w => w.ManifestsCompatible),
                ManifestVerificationSkippedFileCount = applyResults.Sum(w => w.ManifestVerificationSkippedFileCount),
                RequiredFileCount = applyResults.Sum(w => w.RequiredFileCount),
                VerifiedAfterUploadFileCount = applyResults.Sum(w => w.VerifiedAfterUploadFileCount),
                VerifiedAfterUploadCount = applyResults.Sum(w => w.VerifiedAfterUploadCount)
            });
        }
    }
}
