/*
 * Builds two sample indicator series for a notification chart from a list of bars: an exponential
 * moving average of closing prices and a 14-period relative strength index. Each series has one
 * point per bar, stamped with that bar's time and rounded to six decimals. The RSI series is
 * excluded from the price scale.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Data.Repositories;

namespace WELVORO.Api.Endpoints;

public static partial class NotificationEndpoints
{
    private static IReadOnlyList<ChartIndicatorSeriesDto> CreateSampleIndicatorSeries(
        IReadOnlyList<NotificationChartBar> bars)
    {
        // Seeding with the first close makes the first EMA point equal that close. An empty list
        // throws here.
        var ema = bars[0].Close;
        List<ChartIndicatorPointDto> fastEma = new(bars.Count);
        const decimal alpha = 0.2m;
        foreach (var bar in bars)
        {
            // With a previous EMA of 100 and a close of 110, the EMA moves by a fifth of the gap:
            // 100 + 10 * 0.2 = 102.
            ema += (bar.Close - ema) * alpha;
            fastEma.Add(new ChartIndicatorPointDto
            {
                Timestamp = bar.TimestampUtc,
                Value = decimal.Round(ema, 6),
            });
        }

        decimal averageGain = 0, averageLoss = 0;
        List<ChartIndicatorPointDto> relativeStrengthIndex = new(bars.Count);
        for (var index = 0; index < bars.Count; index++)
        {
            if (index == 0)
            {
                // The first bar has no previous close, so it gets the neutral value 50.
                relativeStrengthIndex.Add(CreatePoint(bars[index], 50m));
                continue;
            }
            var change = bars[index].Close - bars[index - 1].Close;
            var gain = Math.Max(0, change);
            var loss = Math.Max(0, -change);
            // The first 14 changes are summed in fourteenths to form a simple average. After that,
            // each new value weights the old average 13/14 and the new gain 1/14.
            averageGain = index <= 14 ? averageGain + gain / 14 : (averageGain * 13 + gain) / 14;
            averageLoss = index <= 14 ? averageLoss + loss / 14 : (averageLoss * 13 + loss) / 14;
            // With an average gain of 2 and an average loss of 1, RSI = 100 - 100 / 3 ≈ 66.67. A
            // zero average loss gives 100.
            var relativeStrength = index < 14
                ? 50m
                : averageLoss == 0 ? 100m : 100 - (100 / (1 + averageGain / averageLoss));
            relativeStrengthIndex.Add(CreatePoint(bars[index], decimal.Round(relativeStrength, 6)));
        }

        return
        [
            new ChartIndicatorSeriesDto
            {
                IndicatorId = NotificationIndicatorIds.FastEma,
                Type = NotificationIndicatorTypes.MovingAverage,
                ValueLabel = NotificationThresholdIndicatorMetadata.Current.Field,
                Values = fastEma,
            },
            new ChartIndicatorSeriesDto
            {
                IndicatorId = NotificationIndicatorIds.RelativeStrengthIndex,
                Type = NotificationIndicatorTypes.Oscillator,
                ValueLabel = NotificationIndicatorIds.RelativeStrengthIndex,
                IncludeInPriceScale = false,
                Values = relativeStrengthIndex,
            },
        ];
    }
}
