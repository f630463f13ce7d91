/*
 * Builds the historical-data request an optimization needs, from its normalized instruments,
 * warmup period and date range.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class OptimizationService
{
    /// <summary>The local data an optimization reads: its instruments' symbols over its dates.</summary>
    public HistoricalDataSyncRequest PrepareDataSyncRequest(OptimizationRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalized = NormalizeRequest(request);
        return new HistoricalDataSyncRequest
        {
            Symbols = normalized.Instruments.Select(instrument => instrument.Symbol).OfType<string>().ToList(),
            StartDate = normalized.StartDate.AddDays(-normalized.WarmupDays),
            EndDate = normalized.EndDate
        };
    }
}
