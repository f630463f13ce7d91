/*
 * Rebuilds a comparison request from stored optimization summaries and runs queued comparisons
 * through the execution queue. A top-level optimization ID takes precedence over candidate IDs,
 * and when several optimizations are named they must all resolve to equivalent settings.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    private sealed record ParameterRange2(
        IReadOnlyList<TradeRecord> Series,
        decimal Step,
        decimal MinValue,
        decimal MaxValue,
        int Steps,
        int Precision);

    private async Task RunExclusiveAsync()
    {
        // Queued comparisons are processed only through _executionQueue, not called directly.
        await _executionQueue.RunAsync(ProcessQueuedComparisons).ConfigureAwait(false);
    }

    public async Task<CTraderComparisonRequest> ResolveOptimizationIdsAsync(
        CTraderComparisonRequest request,
        CancellationToken ct = default)
    {
        String[] ids;
        if (!String.IsNullOrWhiteSpace(request.OptimizationId))
        {
            ids = [request.OptimizationId];
        }
        else
        {
            // Case-insensitive Distinct means candidates naming "A" and "a" load one optimization,
            // not two.
            ids = (request.Candidates ?? new List<CTraderComparisonCandidate>())
                .Where(c => !String.IsNullOrWhiteSpace(c.OptimizationId))
                .Select(c => c.OptimizationId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        if (ids.Length == 0)
            return request;

        // This throws only on a mix: if no candidate had an ID, ids would be empty and the request
        // was already returned.
        if (String.IsNullOrWhiteSpace(request.OptimizationId)
            && (request.Candidates ?? new List<CTraderComparisonCandidate>()).Any(c => String.IsNullOrWhiteSpace(c.OptimizationId)))
            throw new ArgumentException("No optimization result matches the selected cTrader source/window. Use explicit backtest IDs.", nameof(request));

        CTraderComparisonRequest? resolved = null;
        for (Int32 i = 0; i < ids.Length; i++)
        {
            String optId = ids[i];
            ct.ThrowIfCancellationRequested();
            OptimizationResultResponse optResult = await optimizationResultSerializer.LoadOptimizationRunSummaryAsync(optId).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Optimization '{optId}' was not found.");
            // Only the first rebuilt request is kept; later ones serve just to check equivalence.
            CTraderComparisonRequest fromOptimization = BuildRequestFromOptimization(request, optResult, optId);
            if (resolved == null)
                resolved = fromOptimization;
            else if (!AreRequestsEquivalent(resolved, fromOptimization))
                throw new InvalidOperationException("The selected optimizations resolve to different comparison settings.");
        }

        // Non-null here, because ids is non-empty and each pass either assigns resolved or throws.
        return resolved!;
    }
}
