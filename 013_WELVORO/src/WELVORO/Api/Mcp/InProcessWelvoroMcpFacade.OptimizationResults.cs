/*
 * Serves stored optimization results: a run summary, one backtest, and pages of run or portfolio
 * candidates. The three optimization methods each await an access check for the run before loading
 * from the hosted result store, and turn a null load into KeyNotFoundException. The portfolio
 * method reads persisted pages directly and tells a quarantined run from a missing one.
 */
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    public async Task<OptimizationResultResponse> GetOptimizationAsync(string optimizationRunId)
    {
        // The load only starts after this check completes, so a check that throws keeps the result
        // store from being read at all.
        await _hostedResultAccess.EnsureOptimizationArtifactAccessAsync(optimizationRunId).ConfigureAwait(false);
        return await _hostedOptimizationResults.LoadOptimizationRunSummaryAsync(optimizationRunId).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"Optimization result '{optimizationRunId}' was not found.");
    }

    public async Task<BacktestResultResponse> GetBacktestAsync(string optimizationRunId, string backtestId)
    {
        await _hostedResultAccess.EnsureOptimizationArtifactAccessAsync(optimizationRunId).ConfigureAwait(false);
        return await _hostedOptimizationResults.LoadOptimizationBacktestAsync(optimizationRunId, backtestId).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"Backtest '{backtestId}' was not found on optimization result '{optimizationRunId}'.");
    }

    public async Task<OptimizationCandidatePageResponse> GetOptimizationCandidatesAsync(string optimizationRunId, int offset, int pageSize)
    {
        await _hostedResultAccess.EnsureOptimizationArtifactAccessAsync(optimizationRunId).ConfigureAwait(false);
        // Offset and page size pass through unchanged; a null page is reported as a missing run,
        // not an empty page.
        return await _hostedOptimizationResults.LoadOptimizationCandidatePageAsync(optimizationRunId, offset, pageSize).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"Optimization result '{optimizationRunId}' was not found.");
    }

    public async Task<PortfolioCandidatePageResponse> GetPortfolioCandidatesAsync(string portfolioRunId, int offset, int pageSize)
    {
        var persisted = await _portfolioSearchResultService.GetCandidatesPageAsync(portfolioRunId, offset, pageSize).ConfigureAwait(false);
        if (persisted is not null) return persisted;
        // Quarantine is checked only when no page came back, so a restricted run surfaces as
        // InvalidOperationException instead of not found.
        if (await _portfolioSearchResultService.IsPersistenceQuarantinedAsync(portfolioRunId).ConfigureAwait(false))
            throw new InvalidOperationException($"Portfolio optimization result '{portfolioRunId}' was restricted due to rejected eligible evidence.");
        throw new KeyNotFoundException($"Portfolio optimization result '{portfolioRunId}' was not found.");
    }
}
