/*
 * Turns a backtest's trade list into summary statistics. Compute splits trades into closed records
 * and an open count, folding roll-group legs into single records. It sorts the closed records by
 * exit time and hands that same list to every builder: periods, entry-hour buckets, P&L
 * distribution, streaks, hold times and cumulative net.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Builds the trade statistics of a finished backtest. Open trades, closed trades without an exit
/// time and closed trades without a known profit are counted as open; the legs of a roll group
/// are folded into one closed trade unless any leg is still open.
/// </summary>
public static partial class BacktestTradeStatsCalculator
{
    public const string PnlHistogramMethod = "equal_width_20_min_to_max";
    public const string HoldTimeHistogramMethod = "fixed_seconds_v1";
    private const int MaxCumulativePoints = 1000;

    public static BacktestTradeStatsResponse Compute(string backtestId, string reportingCurrency, IReadOnlyList<TradeDto> trades)
    {
        ArgumentNullException.ThrowIfNull(trades, Resources.ProviderCatalog.gn());

        // Each trade or roll group adds at most one record, so the input count bounds the list's
        // capacity.
        var closed = new List<TradeRecord>(trades.Count);
        var rollGroups = new Dictionary<long, List<TradeDto>>();
        var openTrades = 0;

        foreach (var trade in trades)
        {
            // Legs are set aside whatever their own state; the group as a whole decides open or
            // closed below.
            if (trade.RollGroupId is { } rollGroupId)
            {
                if (!rollGroups.TryGetValue(rollGroupId, out var legs))
                {
                    rollGroups[rollGroupId] = legs = new List<TradeDto>();
                }
                legs.Add(trade);
                continue;
            }

            // Reporting-currency profit is preferred, with account currency as the fallback; a
            // trade with neither is counted as open.
            var net = trade.NetProfitReportingCurrency ?? trade.NetProfitAccountCurrency;
            if (trade.IsOpen || !trade.ExitTime.HasValue || !net.HasValue)
            {
                openTrades++;
                continue;
            }

            closed.Add(new TradeRecord(trade.Id, ToUtc(trade.EntryTime), ToUtc(trade.ExitTime.Value), net.Value));
        }

        foreach (var legs in rollGroups.Values)
        {
            // Unlike standalone trades, a leg without profit does not make the group open; the sum
            // below treats it as 0, so legs of +5, none and -2 give a net of 3.
            if (legs.Any(t => t.IsOpen || !t.ExitTime.HasValue))
            {
                openTrades++;
                continue;
            }

            // The folded record takes the smallest leg Id, the earliest entry and the latest exit.
            // The null-forgiving ExitTime relies on the check above.
            closed.Add(new TradeRecord(
                legs.Min(t => t.Id),
                legs.Min(t => ToUtc(t.EntryTime)),
                legs.Max(t => ToUtc(t.ExitTime!.Value)),
                legs.Sum(t => t.NetProfitReportingCurrency ?? t.NetProfitAccountCurrency ?? 0m)));
        }

        // List.Sort is not stable, so records with equal exit times may come out in any order.
        closed.Sort((x, y) => x.ExitTime.CompareTo(y.ExitTime));

        // Breakeven trades are the remainder: 10 closed with 6 wins and 3 losses leaves 1.
        var winningTrades = closed.Count(r => r.Net > 0m);
        var losingTrades = closed.Count(r => r.Net < 0m);

        // GrossLoss sums only negative nets, so it is zero or negative. Period keys use invariant
        // culture, so they do not follow the machine's locale.
        return new BacktestTradeStatsResponse
        {
            BacktestId = backtestId,
            ReportingCurrency = reportingCurrency,
            TotalTrades = closed.Count + openTrades,
            ClosedTrades = closed.Count,
            OpenTrades = openTrades,
            WinningTrades = winningTrades,
            LosingTrades = losingTrades,
            BreakevenTrades = closed.Count - winningTrades - losingTrades,
            NetProfit = closed.Sum(r => r.Net),
            GrossWin = closed.Where(r => r.Net > 0m).Sum(r => r.Net),
            GrossLoss = closed.Where(r => r.Net < 0m).Sum(r => r.Net),
            Daily = BuildPeriods(closed, r => r.ExitTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            Monthly = BuildPeriods(closed, r => r.ExitTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)),
            ByEntryHourUtc = BuildHourBuckets(closed),
            PnlDistribution = BuildPnlDistribution((IReadOnlyList<TradeRecord>)closed),
            Streaks = BuildStreaks(closed),
            HoldTimes = BuildHoldTimes(closed),
            CumulativeNet = BuildCumulativeNet(closed, out var downsampled),
            CumulativeNetDownsampled = downsampled,
        };
    }

    private static List<TradeStatsHourPnl> BuildHourBuckets(List<TradeRecord> closed)
    {
        // Always returns all 24 hours, keyed by entry hour; hours with no trades report zeros.
        var buckets = new List<TradeStatsHourPnl>(24);
        for (var hour = 0; hour < 24; hour++)
        {
            var inHour = closed.Where(r => r.EntryTime.Hour == hour).ToList();
            buckets.Add(new TradeStatsHourPnl
            {
                HourUtc = hour,
                Net = inHour.Sum(r => r.Net),
                Trades = inHour.Count,
                Wins = inHour.Count(r => r.Net > 0m),
                Losses = inHour.Count(r => r.Net < 0m),
            });
        }
        return buckets;
    }

    private static TradeStatsHoldTimes BuildHoldTimes(List<TradeRecord> closed)
    {
        IReadOnlyList<decimal> edges = BacktestTradeStatsDefaults.HoldTimeEdgesSeconds;
        var counts = new int[edges.Count];
        // With no closed trades, only the zero-count histogram is filled in; the min, median, mean
        // and max fields are left unset.
        if (closed.Count == 0)
        {
            return new TradeStatsHoldTimes
            {
                Histogram = new TradeStatsHistogram
                {
                    Method = Resources.ProviderCatalog.gp(),
                    Edges = edges.ToList(),
                    Counts = counts.ToList(),
                    LastBucketOpenEnded = true,
                },
            };
        }

        var seconds = closed
            .Select(r => (r.ExitTime - r.EntryTime).TotalSeconds)
            .OrderBy(s => s)
            .ToArray();

        // Four sorted values 10, 20, 30, 40 give middle 2 and median (20+30)/2 = 25; three values
        // take seconds[1].
        var middle = seconds.Length / 2;
        var median = seconds.Length % 2 == 1
            ? seconds[middle]
            : (seconds[middle - 1] + seconds[middle]) / 2d;

        foreach (var value in seconds)
        {
            var bucket = 0;
            // Scans downward for the highest edge at or below the value. With edges 0, 60 and 300,
            // a 120 s hold goes to bucket 1 and a 500 s hold to the open-ended last bucket. Values
            // below the first edge fall into bucket 0.
            for (var edge = edges.Count - 1; edge >= 0; edge--)
            {
                if ((decimal)value >= edges[edge])
                {
                    bucket = edge;
                    break;
                }
            }
            counts[bucket]++;
        }

        // Min and max come from the ends of the sorted array.
        return new TradeStatsHoldTimes
        {
            MinSeconds = seconds[0],
            MedianSeconds = median,
            MeanSeconds = seconds.Average(),
            MaxSeconds = seconds[seconds.Length - 1],
            Histogram = new TradeStatsHistogram
            {
                Method = Resources.ProviderCatalog.gp(),
                Edges = edges.ToList(),
                Counts = counts.ToList(),
                LastBucketOpenEnded = true,
            },
        };
    }
}
