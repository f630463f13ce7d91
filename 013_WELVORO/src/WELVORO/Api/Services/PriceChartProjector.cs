/*
 * Turns run parameters into validated price chart settings and reshapes stored bars for display.
 * FromParameters and ApplyOverrides check the same rule: a Renko chart needs a positive brick
 * size, and a brick size given for any other chart type is rejected. ProjectStoredSignalBars sorts
 * stored bars by time and then returns them unchanged, as Heikin-Ashi bars, or as Renko bricks
 * with shifted timestamps. GetStoredCandleSourceWindow works out the time range of source data
 * behind one stored candle, using the alignment rules for its symbol and feed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace WELVORO.Api.Services;

public static partial class PriceChartProjector
{
    /// <summary>
    /// Keys looked up in the parameter dictionary; FromParameters and TryGetDecimal both read
    /// values through these names.
    /// </summary>
    public const string ChartTypeParameter    = "WelvoroPriceChartType";
    public const string RenkoBrickSizeParameter = "WelvoroRenkoBrickSize";

    /// <param name="parameters">Effective parameter dictionary.</param>
    /// <param name="fallback">
    ///   Default chart settings used when the corresponding parameter is absent from
    ///   <paramref name="parameters"/>. When null the method falls back to
    ///   <see cref="PriceChartSettings.Candlestick"/>.
    /// </param>
    public static PriceChartSettings FromParameters(
        IReadOnlyDictionary<string, object> parameters,
        PriceChartSettings? fallback = null)
    {
        // Hoist the hardcoded defaults once so every absent-parameter path can fall back gracefully.
        var hardcodedDefaults = fallback ?? PriceChartSettings.Candlestick;

        // A null or empty dictionary returns the defaults without any checks, even if those
        // defaults are Renko.
        if (parameters is null || parameters.Count == 0)
            return hardcodedDefaults;

        PriceChartType chartType;

        var hasChartType = TryGetValue(parameters, ChartTypeParameter, out object? chartTypeValue);
        // Start from the default type; the parse below overwrites it only when the key is present.
        chartType = hardcodedDefaults.ChartType;

        // A key that is present but not readable as text, or not a known chart type name, fails
        // instead of falling back.
        if (hasChartType
            && (!TryGetValue(parameters, ChartTypeParameter, out string? chartTypeText)
                || !TryParseChartType(chartTypeText, out chartType)))
        {
            throw new ArgumentException($"{ChartTypeParameter} must be Candlestick, HeikinAshi, or Renko.", nameof(parameters));
        }

        var hasBrick = TryGetValue(parameters, RenkoBrickSizeParameter, out object? brickValue);
        // When the chart type is given explicitly, the default brick is not inherited. For
        // example, a Renko fallback with brick 0.5 plus only the type "Renko" leaves the brick
        // null, which throws below.
        decimal? brickSize = hasChartType ? null : hardcodedDefaults.RenkoBrickSize;
        if (hasBrick)
        {
            // Any value TryGetDecimal cannot convert, including zero and negatives, is rejected
            // here.
            if (!TryGetDecimal(parameters, RenkoBrickSizeParameter, out decimal parsedBrick) || parsedBrick <= 0m)
                throw new ArgumentException($"{RenkoBrickSizeParameter} must be a positive decimal.", nameof(parameters));

            brickSize = parsedBrick;
        }

        if (chartType == PriceChartType.Renko
            && (brickSize is null || brickSize.Value <= 0m))
        {
            throw new ArgumentException($"{RenkoBrickSizeParameter} is required and must be positive for Renko charts.", nameof(parameters));
        }

        // An explicit brick with a non-Renko type throws. For example, only a brick of 2 with a
        // Candlestick fallback fails.
        if (chartType != PriceChartType.Renko && hasBrick)
            throw new ArgumentException($"{RenkoBrickSizeParameter} is only valid when {ChartTypeParameter} is Renko.", nameof(parameters));

        var resultBrickSize = chartType == PriceChartType.Renko
            ? brickSize
            : null;

        return new PriceChartSettings(chartType, resultBrickSize);
    }

    /// <summary>
    /// Unlike FromParameters, the current brick size carries over when only the chart type changes.
    /// Switching from Renko to Candlestick drops it instead of throwing, because only an explicit
    /// renkoBrickSize triggers the later check.
    /// </summary>
    public static PriceChartSettings ApplyOverrides(PriceChartSettings current, string? chartType, decimal? renkoBrickSize)
    {
        var chartTypeText = chartType;
        var chartTypeValue = current.ChartType;
        decimal? brickSize = current.RenkoBrickSize;

        if (chartTypeText is not null)
        {
            if (!TryParseChartType(chartTypeText, out var parsedChartType))
                throw new ArgumentException($"{nameof(chartType)} must be Candlestick, HeikinAshi, or Renko.", nameof(chartType));

            chartTypeValue = parsedChartType;
        }

        if (renkoBrickSize.HasValue)
        {
            if (renkoBrickSize.Value <= 0m)
                throw new ArgumentOutOfRangeException(nameof(renkoBrickSize), "Renko brick size must be bigger than 0.");

            brickSize = renkoBrickSize.Value;
        }

        // Switching a brick-less chart to Renko without also passing a brick size fails here.
        if (chartTypeValue == PriceChartType.Renko && (brickSize is null || brickSize.Value <= 0m))
        {
            throw new ArgumentException("Renko chart requires RenkoBrickSize > 0. Set the brick size in the run parameters.", nameof(renkoBrickSize));
        }

        if (chartTypeValue != PriceChartType.Renko && renkoBrickSize.HasValue)
            throw new ArgumentException("Renko brick size can only be set for Renko charts.", nameof(renkoBrickSize));

        var resultBrickSize = chartTypeValue == PriceChartType.Renko ? brickSize : null;
        return new PriceChartSettings(chartTypeValue, resultBrickSize);
    }

    /// <summary>
    /// Builds the DTO from the other ToBarDto overload, then puts in the persisted symbol text and
    /// an empty InstrumentId. The persisted text must parse to the bar's own symbol.
    /// </summary>
    public static BarDto ToBarDto(Bar bar, string persistedSymbol)
    {
        var parsedSymbol = Symbol.Parse(persistedSymbol);
        if (parsedSymbol != bar.Symbol)
            throw new InvalidDataException($"Bar persist map resolved {bar.Symbol} to {persistedSymbol}.");

        var candle = ToBarDto(bar);

        return new BarDto
        {
            InstrumentId = string.Empty,
            Symbol = persistedSymbol,
            Timeframe = candle.Timeframe,
            Timestamp = candle.Timestamp,
            Open = candle.Open,
            High = candle.High,
            Low = candle.Low,
            Close = candle.Close,
            VolumeKind = candle.VolumeKind,
            VolumeWeightedAveragePrice = candle.VolumeWeightedAveragePrice,
            SourceTickCount = candle.SourceTickCount,
            VolumeScale = candle.VolumeScale,
            Volume = candle.Volume
        };
    }

    /// <summary>
    /// Input order does not matter; everything is sorted by timestamp first, and an empty input
    /// returns an empty list.
    /// </summary>
    public static List<BarDto> ProjectStoredSignalBars(
        IEnumerable<BarDto> signalBars,
        PriceChartSettings settings,
        decimal? latestPrice = null)
    {
        var signals = signalBars.OrderBy(static b => b.Timestamp).ToList();
        if (signals.Count == 0)
            return signals;

        if (settings.IsHeikinAshi)
            return ToHeikinAshiBars(signals);

        if (!settings.IsRenko)
            return signals;

        // Renko: each group of bricks is shown at the timestamp of the preceding group.
        var groups = signals.GroupBy(static b => b.Timestamp).Select(static g => new BarGroup(g.Key, g.ToList())).ToList();
        // One extra slot for the brick that latestPrice may add.
        var output = new List<BarDto>(signals.Count + 1);
        if (groups.Count > 0)
        {
            foreach (var bar in groups[0].Bars)
                output.Add(WithTimestamp(bar, groups[0].Timestamp));
        }

        // Each later group moves back to the previous group's time. Groups at 10:00 (A), 10:05 (B,
        // C) and 10:10 (D) give A and B, C at 10:00, then D at 10:05.
        for (var i = 1; i < groups.Count; i++)
        {
            var ts = groups[i - 1].Timestamp;
            foreach (var bar in groups[i].Bars)
                output.Add(WithTimestamp(bar, ts));
        }

        // Latest price applied to the final brick.
        if (latestPrice.HasValue && settings.RenkoBrickSize.HasValue)
        {
            // Signals are non-empty here, so there is always a last group. The extra brick is
            // built from its last bar and keeps that group's own timestamp, unlike the shifted
            // bars.
            var lastGroup = groups[^1];
            var lastBar   = lastGroup.Bars[^1];
            output.Add(WithLatestRenkoPrice(lastBar, lastGroup.Timestamp, settings.RenkoBrickSize.Value, latestPrice.Value));
        }

        // OrderBy is a stable sort, so bricks sharing a timestamp keep the order they were added
        // in.
        return output.OrderBy(static b => b.Timestamp).ToList();
    }

    public static (DateTime Start, DateTime End) GetStoredCandleSourceWindow(
        BarDto candle,
        string? dataFeedId,
        Timeframe sourceTimeframe)
    {
        ArgumentNullException.ThrowIfNull(candle);
        var barTimeframe = Timeframe.Parse(candle.Timeframe);
        // SpecifyKind only relabels the value as UTC; it does not shift the clock time.
        var candleTimestamp = DateTime.SpecifyKind(candle.Timestamp, DateTimeKind.Utc);

        // Intraday and tick candles span exactly one timeframe step from their own timestamp,
        // whatever the alignment.
        if (barTimeframe.IsIntraday || barTimeframe.IsTick)
            return (candle.Timestamp, barTimeframe.AddTo(candle.Timestamp));

        var alignment = ResolveStoredBarAlignment(Symbol.Parse(candle.Symbol), dataFeedId);

        if (alignment.Mode == BarPeriodAlignmentMode.NewYorkEquityCalendar)
        {
            var periodEnd = alignment.GetPeriodEnd(barTimeframe, candleTimestamp);
            // An intraday source needs exact instants. A daily or longer source is matched by
            // calendar date, so both ends are cut to midnight.
            if (sourceTimeframe.IsIntraday || sourceTimeframe.IsTick)
                return (candleTimestamp, periodEnd);

            return (candleTimestamp.Date, periodEnd.Date);
        }

        // The cTrader path applies only when the candle's trading date is open; otherwise this
        // falls through to the plain one-step window.
        if (alignment.Mode == BarPeriodAlignmentMode.CTraderTradingCalendar
            && CTraderTradingCalendarRules.IsTradingDateOpen(candleTimestamp))
        {
            var sourceEnd = CTraderTradingCalendarRules.GetPeriodEndUtc(barTimeframe, candleTimestamp);
            if (sourceTimeframe.IsIntraday || sourceTimeframe.IsTick)
                return (candleTimestamp, sourceEnd);

            // Daily sources are keyed by the cTrader daily key, not the raw instant.
            return (BarPeriodAlignment.GetCTraderDailyKeyUtc(candleTimestamp), BarPeriodAlignment.GetCTraderDailyKeyUtc(sourceEnd));
        }

        return (candle.Timestamp, barTimeframe.AddTo(candle.Timestamp));
    }

    /// <summary>
    /// Accepts only decimal, double, long, int, float and JsonElement values, so a number stored as
    /// a string returns false.
    /// </summary>
    private static bool TryGetDecimal(IReadOnlyDictionary<string, object> parameters, string key, out decimal value)
    {
        value = 0m;
        if (!TryGetValue(parameters, key, out object? raw))
            return false;

        try
        {
            if (raw is decimal d)
            {
                value = d;
                return true;
            }

            if (raw is double db)
            {
                // Convert.ToDecimal throws for NaN, infinity or values beyond decimal range; the
                // catch below turns that into false.
                value = Convert.ToDecimal(db, CultureInfo.InvariantCulture);
                return true;
            }

            if (raw is long l)
            {
                value = l;
                return true;
            }

            if (raw is int i)
            {
                value = i;
                return true;
            }

            if (raw is float f)
            {
                value = Convert.ToDecimal(f, CultureInfo.InvariantCulture);
                return true;
            }

            // GetDecimal throws when the element is not a number that fits in a decimal, and that
            // also ends in the catch.
            if (raw is JsonElement json) { value = json.GetDecimal(); return true; }

            return false;
        }
        catch
        {
            // Reset so a failed conversion never leaves a partial value behind.
            value = 0m;
            return false;
        }
    }
}
