/*
 * Default interface method maps the boolean from CoversAsync to Covered or NotLoaded, so it never
 * returns PartiallyCovered.
 */
using WELVORO.Api.Services;

namespace Backtesting;

internal partial interface IWarmupCoverage
{
    async Task<ManualChartIndicatorWarmupCoverage> GetCoverageAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct)
    {
        return await CoversAsync(startUtc, endUtc, ct).ConfigureAwait(false)
            ? ManualChartIndicatorWarmupCoverage.Covered
            : ManualChartIndicatorWarmupCoverage.NotLoaded;
    }
}
