/*
 * Looks up portfolio-optimization and walk-forward jobs by id and returns their results or status.
 * Each lookup first consults the in-memory job service and falls back to persisted data where the
 * method allows it. A job that has no data becomes a KeyNotFoundException. A portfolio job whose
 * persistence is quarantined, or a walk-forward job that is still known and not yet in a terminal
 * state, becomes an InvalidOperationException.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Optimization.Wfo;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    public async Task<PortfolioOptimizationResult> GetPortfolioOptimizationResultAsync(
        string id,
        ClaimsPrincipal? user,
        CancellationToken ct)
    {
        // The quarantine check runs before the load, so a quarantined job never hands back its
        // stored result, even when one exists.
        var quarantined = await portfolioOptimizationJobService
            .IsPersistenceQuarantinedAsync(id)
            .ConfigureAwait(false);
        if (quarantined)
            throw new InvalidOperationException($"Portfolio optimization job {id} persistence is quarantined.");
        var result = await portfolioOptimizationJobService
            .GetResultAsync(id)
            .ConfigureAwait(false);
        // A null from the service means the id is unknown, so callers get an exception here and
        // never a null.
        if (result == null)
            throw new KeyNotFoundException($"Portfolio optimization job {id} was not found.");

        return result;
    }

    public async Task<PortfolioOptimizationResult?> GetPortfolioOptimizationResultSummaryAsync(
        string id,
        ClaimsPrincipal? user,
        CancellationToken ct)
    {
        // Same guard order as the full-result method, but this one fetches the summary form of the
        // result.
        var quarantined = await portfolioOptimizationJobService
            .IsPersistenceQuarantinedAsync(id)
            .ConfigureAwait(false);
        if (quarantined)
            throw new InvalidOperationException($"Portfolio optimization job {id} persistence is quarantined.");
        var result = await portfolioOptimizationJobService
            .GetResultSummaryAsync(id)
            .ConfigureAwait(false);
        if (result == null)
            throw new KeyNotFoundException($"Portfolio optimization job {id} was not found.");

        return result;
    }

    public async Task<PortfolioOptimizationStatusResponse?> GetPortfolioOptimizationStatusAsync(
        string id,
        ClaimsPrincipal? user,
        CancellationToken ct)
    {
        // A job still held by the service wins, so its live progress and candidate counts are
        // reported. Only ids it no longer holds go to the result store.
        var job = portfolioOptimizationJobService.GetJob(id);
        if (job != null)
        {
            return new PortfolioOptimizationStatusResponse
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
            };
        }

        // If the store also has no status for the id, the lookup ends in KeyNotFoundException.
        return await portfolioOptimizationResultStore.LoadStatusAsync(id).ConfigureAwait(false) ??
               throw new KeyNotFoundException($"Portfolio optimization job {id} was not found.");
    }

    public async Task<WalkForwardResultResponse?> GetWalkForwardResultAsync(
        string id,
        ClaimsPrincipal? user,
        CancellationToken ct)
    {
        var job = wfoJobService.GetJob(id);
        // Only Completed, Failed and Cancelled let the read go ahead, so a job in any other status
        // is refused. An id the service no longer holds (null) skips this guard and goes straight
        // to the stored result.
        if (job != null &&
            job.Status != WalkForwardJobStatus.Completed &&
            job.Status != WalkForwardJobStatus.Failed &&
            job.Status != WalkForwardJobStatus.Cancelled)
            throw new InvalidOperationException($"Walk-forward optimization job {id} persistence is quarantined.");

        return await wfoJobService.GetResultAsync(id).ConfigureAwait(false) ??
               throw new KeyNotFoundException($"Walk-forward optimization job {id} was not found.");
    }

    public async Task<WalkForwardStatusResponse?> GetWalkForwardStatusAsync(
        string id,
        ClaimsPrincipal? user,
        CancellationToken ct)
    {
        var job = wfoJobService.GetJob(id);
        // A live job is turned into a response by the service instance. Otherwise the static
        // WalkForwardService builder works from the stored result.
        if (job != null)
            return wfoJobService.CreateStatusResponse(job);
        var result = await wfoJobService.GetResultAsync(id).ConfigureAwait(false);
        return WalkForwardService.CreateStatusResponse(
            result ?? throw new KeyNotFoundException($"Walk-forward optimization job {id} was not found."));
    }
}
