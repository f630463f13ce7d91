/*
 * Validates a list of price bars and serializes them into a binary AMMB trade-bar file through
 * AmmbAtomicFileWriter. WriteAsync checks the timeframe and every bar, then MaxScaleOfBars picks
 * one shared decimal-place count, at least 2, for all prices. That count decides the record
 * layout: if every scaled price and the volume fit in Int32, records are 28 bytes of Int32 fields,
 * otherwise 48 bytes of Int64 fields. A header carrying the count, scale factor, layout flag and
 * description precedes the records, which are written in timestamp order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Writes trade-bar companions in the <c>AMMB</c> binary format.
/// </summary>
public static class AmmbTradeBarWriter
{
    private const int NarrowRecordSize = 28;
    private const int WideRecordSize = 48;
    private const int MinimumPriceScaleExponent = 2;
    private const int MaxSupportedScaleExponent = 9;

    public static Task WriteAsync(string filePath, IReadOnlyList<Bar> bars, AmmbBarFileTimeframe timeframe,
        string? dataBasisId = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(bars);

        if (!Enum.IsDefined(timeframe))
            throw new ArgumentOutOfRangeException(nameof(timeframe));

        // Only the 15-minute and hour file timeframes are checked against each bar's own
        // timeframe; other defined values are written without that check.
        if (timeframe is AmmbBarFileTimeframe.FifteenMinute or AmmbBarFileTimeframe.Hour)
        {
            var expectedTimeframe = timeframe == AmmbBarFileTimeframe.Hour ? Timeframe.Hour : Timeframe.Minutes(15);
            if (bars.Any(b => b.Timeframe != expectedTimeframe))
                throw new InvalidDataException(
                    $"AMMB trade-bar companion requires all bars to be {expectedTimeframe}.");
        }

        // Sorting first puts equal timestamps next to each other, so comparing each bar with the
        // one before it finds every duplicate.
        var ordered = bars.OrderBy(b => b.Timestamp).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var bar = ordered[i];
            if (bar.Timestamp.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(
                    $"AMMB trade-bar companion requires UTC timestamps; bar at {bar.Timestamp:O} is {bar.Timestamp.Kind}.");
            if (i > 0 && ordered[i - 1].Timestamp == bar.Timestamp)
                throw new InvalidDataException(
                    $"AMMB trade-bar companion for '{filePath}' requires unique timestamps; duplicate at {bar.Timestamp:O}.");
            // Prices must be positive and the high and low must bound the open and close. Because
            // of this, the scaled values are never negative and FitsScaledInt32 only needs an
            // upper bound.
            if (bar.Open <= 0m || bar.High <= 0m || bar.Low <= 0m || bar.Close <= 0m ||
                bar.High < Math.Max(bar.Open, bar.Close) || bar.Low > Math.Min(bar.Open, bar.Close) ||
                bar.Volume < 0)
                throw new InvalidDataException(
                    $"AMMB trade bar at {bar.Timestamp:O} is invalid: O={bar.Open} H={bar.High} L={bar.Low} C={bar.Close} V={bar.Volume}.");
        }

        // The largest scale across all four prices of every bar is used for the whole file. For
        // example, bars with 1.5 and 101.125 give exponent 3 and factor 1000, so 101.125 is stored
        // as 101125.
        var priceScaleExponent = MaxScaleOfBars(ordered);

        var fitsNativeScaledFields = ordered.All(b =>
            FitsScaledInt32(b.Open, priceScaleExponent) &&
            FitsScaledInt32(b.High, priceScaleExponent) &&
            FitsScaledInt32(b.Low, priceScaleExponent) &&
            FitsScaledInt32(b.Close, priceScaleExponent) &&
            b.Volume <= int.MaxValue);

        // 28 bytes is date, time and five Int32 values; 48 bytes is date, time and five Int64
        // values.
        var recordSize = fitsNativeScaledFields ? NarrowRecordSize : WideRecordSize;
        var descriptionBytes = Encoding.UTF8.GetBytes(StringTable.GetCachedString383());

        return AmmbAtomicFileWriter.WriteAsync(filePath, (output, _) =>
        {
            using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
            writer.Write("AMMB"u8.ToArray());
            writer.Write((ushort)2);
            writer.Write(checked((uint)ordered.Count));
            writer.Write(checked((uint)ScaleFor(priceScaleExponent)));
            writer.Write((ushort)descriptionBytes.Length);
            // The layout flag is 0 for 28-byte records and 6 for 48-byte records, so a reader can
            // tell the two apart.
            writer.Write(fitsNativeScaledFields ? (byte)0 : (byte)6);
            writer.Write((byte)timeframe);
            // Without a data basis id, the 14-byte slot is zero-filled.
            if (!string.IsNullOrWhiteSpace(dataBasisId))
                AmmbEmbeddedDataBasis.Write(writer, dataBasisId, 14);
            else
                writer.Write(new byte[14]);
            writer.Write(descriptionBytes);

            // One buffer is reused for every record; each branch overwrites all the bytes of its
            // record size.
            var buffer = new byte[recordSize];
            foreach (var bar in ordered)
            {
                var timestamp = bar.Timestamp;
                // The date is packed as a yyyymmdd integer.
                var date = timestamp.Year * 10000 + timestamp.Month * 100 + timestamp.Day;
                // The time is milliseconds since midnight, so 09:30:00 becomes 34,200,000.
                var time = (int)(timestamp.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond);

                BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), date);
                BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), time);
                if (fitsNativeScaledFields)
                {
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), ConvertScaled(bar.Open, priceScaleExponent));
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), ConvertScaled(bar.High, priceScaleExponent));
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16), ConvertScaled(bar.Low, priceScaleExponent));
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(20), ConvertScaled(bar.Close, priceScaleExponent));
                    // The checked cast cannot fail here because fitsNativeScaledFields already
                    // required a volume of at most int.MaxValue.
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(24), checked((int)bar.Volume));
                }
                else
                {
                    BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), ConvertScaledLong(bar.Open, priceScaleExponent));
                    BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16), ConvertScaledLong(bar.High, priceScaleExponent));
                    BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24), ConvertScaledLong(bar.Low, priceScaleExponent));
                    BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(32), ConvertScaledLong(bar.Close, priceScaleExponent));
                    BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40), bar.Volume);
                }
                writer.Write(buffer);
            }

            return Task.CompletedTask;
        }, cancellationToken);
    }

    internal static int MaxScaleOfBars(IEnumerable<Bar> bars)
    {
        // Starting at 2 means whole-number prices still get two places; 100 is stored as 10000.
        var scale = MinimumPriceScaleExponent;
        foreach (var bar in bars)
        {
            scale = Math.Max(scale, ValidateScale(bar.Open));
            scale = Math.Max(scale, ValidateScale(bar.High));
            scale = Math.Max(scale, ValidateScale(bar.Low));
            scale = Math.Max(scale, ValidateScale(bar.Close));
        }
        return scale;
    }

    /// <summary>
    /// The result is 10^places. ValidateScale caps places at 9, so the factor stays within
    /// 1,000,000,000.
    /// </summary>
    private static long ScaleFor(int places)
    {
        long scale = 1;
        for (var i = 0; i < places; i++)
            scale *= 10;
        return scale;
    }

    private static bool FitsScaledInt32(decimal value, int places) =>
        value * ScaleFor(places) <= int.MaxValue;

    /// <summary>
    /// The cast truncates, but since places is the maximum scale of all prices, every product is
    /// already a whole number.
    /// </summary>
    private static int ConvertScaled(decimal value, int places) =>
        (int)(value * ScaleFor(places));

    private static long ConvertScaledLong(decimal value, int places) =>
        (long)(value * ScaleFor(places));

    internal static int ValidateScale(decimal value)
    {
        // Dividing by 1 written with 28 decimal places strips trailing zeros. Bits 16–23 of the
        // fourth GetBits element then hold the real decimal count, so 1.2300m yields 2.
        var places = (decimal.GetBits(value / 1.0000000000000000000000000000m)[3] >> 16) & 0xFF;
        if (places > MaxSupportedScaleExponent)
            throw new InvalidDataException(
                $"AMMB trade-bar value {value} has scale {places}; at most {MaxSupportedScaleExponent} scale places are supported.");
        return places;
    }
}
