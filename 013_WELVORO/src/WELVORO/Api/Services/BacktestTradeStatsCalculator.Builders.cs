using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The hold-time buckets: a minute, five, fifteen, an hour, four, a day and a week.</summary>
public static class BacktestTradeStatsDefaults
{
    public static readonly IReadOnlyList<decimal> HoldTimeEdgesSeconds = [0m, 60m, 300m, 900m, 3600m, 14400m, 86400m, 604800m];
}

public static partial class BacktestTradeStatsCalculator
{
    private sealed record TradeRecord(long Id, DateTime EntryTime, DateTime ExitTime, decimal Net);

    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private static List<TradeStatsPeriodPnl> BuildPeriods(List<TradeRecord> closed, Func<TradeRecord, string> period) =>
        closed.GroupBy(period, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new TradeStatsPeriodPnl
            {
                Period = group.Key,
                Net = group.Sum(r => r.Net),
                Trades = group.Count(),
                Wins = group.Count(r => r.Net > 0m),
                Losses = group.Count(r => r.Net < 0m),
            })
            .ToList();

    /// <summary>Twenty equal-width buckets from the smallest to the largest net; all in one when they are equal.</summary>
    private static TradeStatsHistogram BuildPnlDistribution(IReadOnlyList<TradeRecord> closed)
    {
        const int buckets = 20;
        if (closed.Count == 0)
            return new TradeStatsHistogram { Method = PnlHistogramMethod };
        var min = closed.Min(r => r.Net);
        var max = closed.Max(r => r.Net);
        var width = (max - min) / buckets;
        var edges = Enumerable.Range(0, buckets + 1).Select(i => min + width * i).ToList();
        var counts = new int[buckets];
        foreach (var record in closed)
            counts[width == 0m ? 0 : Math.Min(buckets - 1, (int)((record.Net - min) / width))]++;
        return new TradeStatsHistogram { Method = PnlHistogramMethod, Edges = edges, Counts = counts.ToList() };
    }

    /// <summary>Runs by exit order; a breakeven trade ends a run. The current streak is positive for wins, negative for losses.</summary>
    private static TradeStatsStreaks BuildStreaks(List<TradeRecord> closed)
    {
        int longestWin = 0, longestLoss = 0, current = 0;
        foreach (var record in closed)
        {
            current = record.Net > 0m ? Math.Max(current, 0) + 1 : record.Net < 0m ? Math.Min(current, 0) - 1 : 0;
            longestWin = Math.Max(longestWin, current);
            longestLoss = Math.Max(longestLoss, -current);
        }

        return new TradeStatsStreaks { LongestWinStreak = longestWin, LongestLossStreak = longestLoss, CurrentStreak = current };
    }

    /// <summary>
    /// The running net after each closed trade; above MaxCumulativePoints, evenly spaced points
    /// are kept, always with the last.
    /// </summary>
    private static List<TradeStatsCumulativePoint> BuildCumulativeNet(List<TradeRecord> closed, out bool downsampled)
    {
        var running = 0m;
        var points = closed.Select(r => new TradeStatsCumulativePoint { TimeUtc = r.ExitTime, Net = running += r.Net }).ToList();
        downsampled = points.Count > MaxCumulativePoints;
        if (!downsampled)
            return points;
        var step = (double)(points.Count - 1) / (MaxCumulativePoints - 1);
        return Enumerable.Range(0, MaxCumulativePoints).Select(i => points[(int)Math.Round(i * step, MidpointRounding.AwayFromZero)]).ToList();
    }
}
