/*
 * Warmup coverage states for manual chart indicators: covered, not loaded, or partial.
 */
namespace WELVORO.Api.Services;

public enum ManualChartIndicatorWarmupCoverage
{
    Covered,

    NotLoaded,

    PartiallyCovered
}
