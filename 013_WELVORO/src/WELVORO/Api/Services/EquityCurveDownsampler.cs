using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// Thins an equity curve to a preview of at most a given number of points: the first and last
/// points and the points at which trades closed are kept first, the rest is filled evenly.
/// </summary>
internal static class EquityCurveDownsampler
{
    internal static IReadOnlyList<EquityPoint> DownsamplePreview(
        IReadOnlyList<EquityPoint> curve,
        IReadOnlyList<Trade> trades,
        int maxPoints)
    {
        if (curve.Count <= maxPoints || maxPoints < 2)
            return curve.ToList();

        var kept = new SortedSet<int> { 0, curve.Count - 1 };
        foreach (var exit in trades.Where(trade => trade.ExitTime.HasValue).Select(trade => trade.ExitTime!.Value).OrderBy(time => time))
        {
            if (kept.Count >= maxPoints)
                break;
            kept.Add(IndexAtOrBefore(curve, exit));
        }

        // Even spacing over the whole curve fills what the trade points leave.
        var step = (curve.Count - 1) / (double)(maxPoints - 1);
        for (var slot = 1; slot < maxPoints - 1 && kept.Count < maxPoints; slot++)
            kept.Add((int)Math.Round(slot * step));

        return kept.Select(index => curve[index]).ToList();
    }

    /// <summary>
    /// A stored curve is read only under a contract its readers know: none (the curve kept whole)
    /// or the one anchored at the backtest start.
    /// </summary>
    internal static bool IsSupportedPersistenceContract(string? contract) =>
        contract is null || contract == Localization.Messages.eX();

    private static int IndexAtOrBefore(IReadOnlyList<EquityPoint> curve, DateTime time)
    {
        int low = 0, high = curve.Count - 1;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (curve[mid].Timestamp <= time)
                low = mid;
            else
                high = mid - 1;
        }
        return low;
    }
}
