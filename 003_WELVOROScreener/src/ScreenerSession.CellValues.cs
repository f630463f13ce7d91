/*
 * Turns a screener row's quote and bar data into display cells and keeps a sparkline buffer for
 * each column in step with incoming updates. Numeric cells carry a double raw value and
 * fixed-point text whose precision comes from the column or from decimalsResolver. Timestamp cells
 * carry Unix seconds and invariant-culture text. FillSparkline seeds a buffer from history and
 * records the bucket of the last bar. After that, AdvanceSparkline either overwrites the newest
 * point or appends one when a new timeframe bucket begins. GetRecentBars merges stored bars with a
 * forming bar keyed by timestamp, so the forming bar replaces a stored bar for the same period.
 */
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Screener.Indicators;
using WELVORO.Screener.Models;
using System.Globalization;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private ScreenerCellValue BuildNumericCell(
        ScreenerRowState row,
        ScreenerColumnSpec column,
        decimal? numeric) =>
        new()
        {
            RowId = row.Spec.RowId,
            ColumnId = column.Id,
            Raw = numeric.HasValue ? (double)numeric.Value : null,
            Text = FormatDecimal(row, column, numeric),
        };

    private static ScreenerCellValue BuildTimestampCell(ScreenerRowState row, ScreenerColumnSpec column)
    {
        var timeUtc = row.Quote.LastUpdateUtc;
        // Without an update time the cell keeps only its ids, leaving Raw and Text unset.
        if (!timeUtc.HasValue) return new() { RowId = row.Spec.RowId, ColumnId = column.Id };
        // Normalising the kind first matters because DateTimeOffset treats an Unspecified time as
        // local, which would shift the Unix seconds.
        var cellTime = ToUtcTime(timeUtc.Value);
        return new()
        {
            RowId = row.Spec.RowId,
            ColumnId = column.Id,
            Raw = new DateTimeOffset(cellTime).ToUnixTimeSeconds(),
            Text = cellTime.ToString(DisplayFormats.Instance.IntradayDateTime, CultureInfo.InvariantCulture),
        };
    }

    // Cell text uses the column's Decimals when set, otherwise the per-symbol
    // precision; either way it is kept between 0 and 15 digits.
    private string? FormatDecimal(ScreenerRowState row, ScreenerColumnSpec column, decimal? numeric)
    {
        if (numeric is null) return null;
        // Out-of-range values are clamped: a Decimals of -2 becomes 0, and a resolver result of 20
        // becomes 15.
        var precision = Math.Clamp(column.Decimals ?? ResolveDecimalPlaces(row, column), 0, 15);
        return numeric.Value.ToString(DisplayFormats.Instance.Fixed + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private int ResolveDecimalPlaces(ScreenerRowState row, ScreenerColumnSpec column)
    {
        // Non-quote columns, and quote columns with no field, use the per-symbol precision. Volume
        // and Time show whole numbers, and ChangePercent shows two places.
        if (column.Kind != ScreenerColumnKind.Quote || column.QuoteField is not { } field)
            return decimalsResolver(row.Spec.Symbol, row.Spec.Market);
        return field is ScreenerQuoteField.Volume or ScreenerQuoteField.Time
            ? 0
            : field == ScreenerQuoteField.ChangePercent ? 2 : decimalsResolver(row.Spec.Symbol, row.Spec.Market);
    }

    private static double? ExtractBarValue(ScreenerRowState row, ScreenerColumnSpec column, Bar bar)
    {
        // Matching ignores case and surrounding spaces, and any unrecognised or missing series
        // name falls back to Close.
        var series = (column.SparklineSeries ?? "close").Trim().ToLowerInvariant();
        decimal value = series switch
        {
            "open" => bar.Open,
            "high" => bar.High,
            "low" => bar.Low,
            "volume" => bar.QuantityVolume,
            _ => bar.Close,
        };
        // An indicator registered under the column id takes precedence over the bar field. Its
        // Extract takes no bar, so every bar gets the indicator's current value; the bar field is
        // used only when there is no indicator or it yields null.
        ScreenerIndicatorColumn? indicator = row.Engine.GetColumn(column.Id);
        if (indicator is not null && indicator.Extract() is { } extracted)
            return (double)extracted;
        return (double)value;
    }

    private static void FillSparkline(ScreenerRowState row, ScreenerColumnSpec column, IReadOnlyList<Bar> bars)
    {
        // A new buffer replaces any previous one for this column, so refilling discards old
        // points.
        var buffer = new ScreenerSparklineBuffer(GetSparklineHistoryLength(column));
        row.Sparklines[column.Id] = buffer;
        if (bars.Count > 0)
        {
            // Only the last Capacity bars are read: for example, 200 bars with capacity 64 start
            // at index 136.
            var start = Math.Max(0, bars.Count - buffer.Capacity);
            for (var i = start; i < bars.Count; i++)
            {
                var value = ExtractBarValue(row, column, bars[i]);
                if (value is { } point)
                    buffer.Add(point);
            }
            // Storing the last bar's bucket lets AdvanceSparkline tell whether a live update
            // continues that period or starts a new one.
            row.SparklineBuckets[column.Id] = TruncateToTimeframe(bars[bars.Count - 1].Timestamp, ResolveSparklineTimeframe(column, row.EffectiveTimeframe));
        }
        row.SparklineSequences[column.Id] = 0;
    }

    private static AdvanceOutcome AdvanceSparkline(
        ScreenerRowState row,
        ScreenerColumnSpec column,
        ScreenerSparklineBuffer state,
        double value,
        SparklineAdvance advance,
        DateTime? updateTime = null)
    {
        if (advance == SparklineAdvance.ReplaceLast)
        {
            state.ReplaceLast(value);
            return new AdvanceOutcome(false);
        }

        var timeframe = ResolveSparklineTimeframe(column, row.EffectiveTimeframe);
        // The time comes from updateTime, then the row's last bar time, and only if no bar time
        // was set, the clock.
        var now = updateTime ?? (row.LastBarTime == default ? DateTime.UtcNow : row.LastBarTime);
        var bucket = TruncateToTimeframe(now, timeframe);
        // With a 5-minute timeframe and a stored bucket of 10:05, an update at 10:07 truncates to
        // 10:05 and overwrites the newest point, while 10:10 appends a point and moves the bucket.
        if (row.SparklineBuckets.TryGetValue(column.Id, out var loaded) && loaded == bucket)
        {
            state.ReplaceLast(value);
            return new AdvanceOutcome(false);
        }

        state.Add(value);
        row.SparklineBuckets[column.Id] = bucket;
        return new AdvanceOutcome(true);
    }

    private ScreenerCellValue ApplySparklineCache(
        (string RowId, string ColumnId) key,
        ScreenerColumnSpec column,
        ScreenerCellValue cell)
    {
        if (column.Kind != ScreenerColumnKind.Sparkline) return cell;
        // Within the same sequence, the append flag is ORed with the cached one, so once set it
        // stays set while later points replace the cell.
        if (cellValues.TryGetValue(key, out var previous)
            && previous.SparklineSequence == cell.SparklineSequence
            && cell.SparklinePoint is not null)
            return cell with { SparklineAppend = cell.SparklineAppend || previous.SparklineAppend };

        return cell;
    }

    private static double? ExtractQuoteValue(ScreenerRowState row, ScreenerColumnSpec column, bool trackSparkline)
    {
        decimal? value;
        var indicator = row.Engine.GetColumn(column.Id);
        // When an indicator exists, its value is returned even if null; there is no fallback to
        // quote fields.
        if (indicator is not null)
        {
            value = indicator.Extract();
            return value is null ? null : (double)value.Value;
        }

        var field = (column.SparklineSeries ?? "close").Trim().ToLowerInvariant();
        value = field switch
        {
            "high" => row.Quote.High,
            "low" => row.Quote.Low,
            "open" => row.Quote.Open,
            "volume" => row.Quote.Volume,
            _ => row.Quote.FormingClose,
        };
        return value is null ? null : (double)value.Value;
    }

    private static int GetSparklineHistoryLength(ScreenerColumnSpec column)
    {
        // Zero or a negative count means 64, and the result is clamped to 1..1000.
        var count = column.SparklineHistoryCount;
        if (count <= 0)
            count = 64;
        return Math.Clamp(count, 1, 1000);
    }

    private static Timeframe ResolveSparklineTimeframe(ScreenerColumnSpec column, Timeframe fallback)
    {
        if (string.IsNullOrWhiteSpace(column.SparklineTimeframe)) return fallback;
        // Only an ArgumentException from parsing falls back to the row's timeframe; other
        // exceptions propagate.
        try
        {
            return ScreenerTimeframe.Parse(column.SparklineTimeframe);
        }
        catch (ArgumentException)
        {
            return fallback;
        }
    }

    private static List<Bar> GetRecentBars(ScreenerRowState row, int count)
    {
        var inPlace = new Dictionary<DateTime, Bar>();
        // Keying by timestamp makes later entries replace earlier ones with the same time.
        foreach (var bar in row.RecentBars) inPlace[bar.Timestamp] = bar;
        // Massive-market quotes supply their own forming bar; other markets build one from quote
        // fields.
        var forming = row.Symbol.Market == Market.Massive ? row.Quote.MassiveFormingBar : BuildFormingBar(row);
        if (forming is not null) inPlace[forming.Timestamp] = forming;
        // Bars are sorted ascending, and only the newest count are kept.
        return [.. inPlace.Values.OrderBy(b => b.Timestamp).TakeLast(count)];
    }

    private static Bar? BuildFormingBar(ScreenerRowState row)
    {
        if (row.Quote.LastPriceUpdateUtc is not { } updateUtc) return null;
        if (row.Quote.Open is not { } open || row.Quote.Last is not { } last) return null;
        // High and low are widened to include the last price: High 10 with Last 10.5 gives 10.5,
        // and a missing High or Low uses Last.
        var high = Math.Max(row.Quote.High ?? last, last);
        var low = Math.Min(row.Quote.Low ?? last, last);
        var start = TruncateToTimeframe(updateUtc, row.EffectiveTimeframe);
        try {
            // If the Bar constructor throws an ArgumentException, no forming bar is added.
            return new(row.Symbol, start, open, high, low, last, row.Quote.RawVolume, row.EffectiveTimeframe, 0, null, null, row.Quote.VolumeScale);
        } catch (ArgumentException) { return null; }
    }

    private static DateTime TruncateToTimeframe(DateTime timeUtc, Timeframe timeframe)
    {
        // Daily truncates to midnight. Other timeframes floor the ticks to a multiple of the span,
        // so 10:37:12 on 15 minutes gives 10:30. A non-positive span returns the time unchanged,
        // and the Kind is kept.
        if (timeframe == Timeframe.Daily) return timeUtc.Date;
        var span = timeframe.ToTimeSpan();
        if (span <= TimeSpan.Zero) return timeUtc;
        return new(timeUtc.Ticks - (timeUtc.Ticks % span.Ticks), timeUtc.Kind);
    }

    /// <summary>
    /// An Unspecified kind is taken as already UTC and only relabelled, not converted.
    /// </summary>
    private static DateTime ToUtcTime(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
