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

    /// <summary>
    /// A stored backtest's headline figures; the win rate and profit factor only with the trade
    /// ratios asked for, and the trade count given when the header counts its trades apart.
    /// </summary>
    public static WalkForwardBacktestSummary FromResult(BacktestResultResponse result, bool includeTradeRatios, int? totalTrades)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new WalkForwardBacktestSummary
        {
            TotalReturnPct = result.TotalReturnPct,
            MaxDrawdownPct = result.MaxDrawdownPct,
            TotalTrades = totalTrades ?? result.TotalTrades,
            WinRate = includeTradeRatios ? (double)result.WinRate : null,
            ProfitFactor = includeTradeRatios ? (double)result.ProfitFactor : null
        };
    }
}
