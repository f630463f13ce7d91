/*
 * Exposes the walk-forward batch, portfolio optimization and batch runtime-update entry points of
 * the facade. Each method runs its license or release-mode checks first and only then delegates to
 * an injected service (_walkForwardBatches, _portfolioOptimization or _batchRuns). The portfolio
 * method also validates the request before starting a job and maps the returned job into a start
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Execution;
using WELVORO.Optimization.Core.Experiments;
using WELVORO.Optimization.Monitoring;
using WELVORO.Optimization.Portfolio;
using WELVORO.Optimization.Types;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    #region Batch

    /// <inheritdoc />
    public async Task<WalkForwardBatchStartResponse> WalkForwardBatchAsync(WalkForwardBatchRequest request)
    {
        // The release-mode check runs only if at least one batch item targets a remote worker;
        // batches whose items all run locally go straight to StartBatch.
        if (request.Items.Any(item => CustomerReleaseMode.IsRemoteWorkerTarget(item.RunOn)))
            await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_licenseGuard, LicenseTier.Free).ConfigureAwait(false);
        return _walkForwardBatches.StartBatch(request);
    }

    /// <inheritdoc />
    public async Task<WalkForwardBatchStartResponse> WalkForwardFromOptimizationAsync(
        WalkForwardBatchFromOptimizationRequest request)
    {
        // Unlike WalkForwardBatchAsync, this path runs no release-mode check before delegating.
        return await _walkForwardBatches.StartFromOptimizationAsync(request, default).ConfigureAwait(false);
    }

    #endregion

    #region Portfolio

    /// <inheritdoc />
    public async Task<PortfolioOptimizationStartResponse> StartPortfolioOptimizationAsync(
        PortfolioOptimizationRequest request)
    {
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn))
            await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_licenseGuard, LicenseTier.Free).ConfigureAwait(false);

        // The distributed-optimization entitlement is checked for every portfolio request, whether
        // local or remote, and before any request validation.
        var license = await _featureLicenseGuard
            .CheckStatusAsync(LicenseFeatureCodes.DistributedOptimization, "Distributed optimization", false)
            .ConfigureAwait(false);
        _featureLicenseGuard.EnsureFeatureEntitled(license, LicenseFeatureCodes.DistributedOptimization, "Distributed optimization");

        // A null Strategies list is rejected the same way as an empty one.
        if (request.Strategies is null || request.Strategies.Count == 0)
            throw new InvalidOperationException("Portfolio optimization requires at least one strategy.");

        // Equal dates also fail, so the window must span a positive interval.
        if (request.EndDate <= request.StartDate)
            throw new InvalidOperationException("EndDate must be greater than StartDate.");

        // Ordinal comparison treats "Alpha" and "alpha" as different names; only the first
        // duplicated name is reported.
        var duplicate = request.Strategies
            .GroupBy(s => s.StrategyName, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException($"Duplicate StrategyName '{duplicate.Key}' in portfolio request.");

        var job = await _portfolioOptimization.StartOptimizationAsync(request).ConfigureAwait(false);
        return new PortfolioOptimizationStartResponse
        {
            Id = job.Id,
            Status = job.Status,
            StartedAtUtc = job.StartedAtUtc,
            TotalCandidates = job.TotalCandidates,
            RunningOn = job.RunningOn
        };
    }

    /// <inheritdoc />
    public async Task<BatchOptimizationRuntimeSettingsResponse> UpdateBatchOptimizationRuntime(
        string studyId,
        BatchOptimizationRuntimeUpdateRequest request)
    {
        // The comparison with true makes a null DistributeAcrossWorkers count as false.
        if (CustomerReleaseMode.RequiresRemoteWorkersForBatch(
                request.DistributeAcrossWorkers == true,
                workerPool: request.WorkerPool,
                machineId: null))
        {
            await CustomerReleaseMode
                .EnsureProfessionalAllowedAsync(_licenseGuard, LicenseTier.Free)
                .ConfigureAwait(false);
        }

        // A null result from UpdateRuntimeSettings means the study id is unknown, and it surfaces
        // as KeyNotFoundException.
        return _batchRuns.UpdateRuntimeSettings(studyId, request) ??
               throw new KeyNotFoundException("Batch study not found: " + studyId + ".");
    }

    #endregion
}
