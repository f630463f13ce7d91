using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace WELVORO.Api.Services;

/// <summary>
/// The projector's parameter readers and bar shapes: Heikin-Ashi candles, Renko bricks moved to
/// another timestamp, the forming brick at the latest price, and the daily alignment of a stored
/// series (New York equity sessions for equities, the cTrader calendar for cTrader feeds, else UTC).
/// </summary>
public static partial class PriceChartProjector
{
    private sealed record BarGroup(DateTime Timestamp, List<BarDto> Bars);

    public static BarDto ToBarDto(Bar bar) => BarDto.FromBar(bar, bar.Timeframe);

    /// <summary>The named parameter, by exact key first and then ignoring case.</summary>
    private static bool TryGetValue(IReadOnlyDictionary<string, object> parameters, string key, out object? value)
    {
        if (parameters.TryGetValue(key, out value))
            return true;
        foreach (var pair in parameters)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>The named parameter when it reads as a string (a string or a JSON string).</summary>
    private static bool TryGetValue(IReadOnlyDictionary<string, object> parameters, string key, out string? value)
    {
        value = null;
        if (!TryGetValue(parameters, key, out object? raw))
            return false;
        value = raw switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };
        return value is not null;
    }

    /// <summary>Candlestick, HeikinAshi or Renko by name, ignoring case; numbers and other names fail.</summary>
    internal static bool TryParseChartType(string? text, out PriceChartType chartType)
    {
        chartType = default;
        if (string.IsNullOrWhiteSpace(text) || char.IsDigit(text.Trim()[0]) || text.Trim()[0] is '-' or '+')
            return false;
        return Enum.TryParse(text.Trim(), true, out chartType)
            && chartType is PriceChartType.Candlestick or PriceChartType.HeikinAshi or PriceChartType.Renko;
    }

    /// <summary>
    /// Heikin-Ashi candles: close is the mean of the bar's prices, open the mean of the previous
    /// candle's open and close (the first takes the bar's open and close), high and low widened to
    /// both.
    /// </summary>
    private static List<BarDto> ToHeikinAshiBars(List<BarDto> bars)
    {
        var output = new List<BarDto>(bars.Count);
        decimal? previousOpen = null, previousClose = null;
        foreach (var bar in bars)
        {
            var close = (bar.Open + bar.High + bar.Low + bar.Close) / 4m;
            var open = previousOpen is { } o && previousClose is { } c ? (o + c) / 2m : (bar.Open + bar.Close) / 2m;
            output.Add(bar with
            {
                Open = open,
                Close = close,
                High = Math.Max(bar.High, Math.Max(open, close)),
                Low = Math.Min(bar.Low, Math.Min(open, close))
            });
            previousOpen = open;
            previousClose = close;
        }

        return output;
    }

    private static BarDto WithTimestamp(BarDto bar, DateTime timestamp) => bar with { Timestamp = timestamp };

    /// <summary>The forming brick: from the last brick's close to the latest price, at most one brick tall.</summary>
    internal static BarDto WithLatestRenkoPrice(BarDto lastBrick, DateTime timestamp, decimal brickSize, decimal latestPrice)
    {
        var open = lastBrick.Close;
        var close = Math.Clamp(latestPrice, open - brickSize, open + brickSize);
        return lastBrick with
        {
            Timestamp = timestamp,
            Open = open,
            Close = close,
            High = Math.Max(open, close),
            Low = Math.Min(open, close),
            Volume = 0
        };
    }

    private static BarPeriodAlignment ResolveStoredBarAlignment(Symbol symbol, string? dataFeedId)
    {
        if (dataFeedId is not null && dataFeedId.Contains("ctrader", StringComparison.OrdinalIgnoreCase))
            return BarPeriodAlignment.CTraderCalendar;
        return symbol.AssetClass == AssetClass.Equity ? BarPeriodAlignment.NewYorkEquityCalendar : BarPeriodAlignment.Utc;
    }
}
