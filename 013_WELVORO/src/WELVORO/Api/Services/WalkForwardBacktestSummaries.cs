using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static class WalkForwardBacktestSummaries
{
    public static double? StitchedOutOfSampleReturnPct(IEnumerable<WalkForwardWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);

        // Returns are compounded, not summed: +10% then -10% gives 1.1 × 0.9 = 0.99, a stitched
        // return of -1%.
        var equity = 1.0;
        var sawSummary = false;
        foreach (var window in windows.Where(static window => window.Index is >= 0 and < int.MaxValue).OrderBy(static window => window.Index))
        {
            var summary = window.ValidationSummary;
            // One window without a validation summary voids the whole result.
            if (summary is null)
                return null;

            sawSummary = true;
            equity *= 1.0 + ((double)summary.TotalReturnPct / 100.0);
        }

        var stitchedReturnPct = (equity - 1.0) * 100.0;
        return sawSummary && double.IsFinite(stitchedReturnPct) ? stitchedReturnPct : null;
    }
}
