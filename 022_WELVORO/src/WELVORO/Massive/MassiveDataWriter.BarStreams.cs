/*
 * Serializes aggregate bars into the AMMB binary layout and adjusts fields of an already formatted
 * header. BarScan.IsValidBar tests a bar against volume, price precision, trade-count and VWAP
 * conditions. BarStreamWriter is filled through its public fields, then writes a fixed header, a
 * payload block and one record per bar in timestamp order. SegmentWriter.FormatHeader rewrites the
 * quantity and price fields of a header span in place when its scales differ from the target ones.
 */
using System.Buffers.Binary;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Converts normalized UTC Massive aggregate bars into AMMB binary files.
/// </summary>
public sealed partial class MassiveDataWriter
{
    private sealed partial class BarScan
    {
        /// <summary>
        /// Returns true as soon as any condition holds: fractional volume, volume above
        /// int.MaxValue, extra precision on any price, a trade count or VWAP present once
        /// HasWritten is set, a trade count above int.MaxValue, or a VWAP that is zero or
        /// over-precise; a bar passing every check with no VWAP gives false.
        /// </summary>
        internal bool IsValidBar(MassiveAggregateBar bar)
        {
            if (decimal.Truncate(bar.Volume) != bar.Volume)
            {
                return true;
            }

            if (bar.Volume > int.MaxValue)
            {
                return true;
            }

            if (MassiveDataWriter.HasExtraPrecision(bar.Open)
                || MassiveDataWriter.HasExtraPrecision(bar.High)
                || MassiveDataWriter.HasExtraPrecision(bar.Low)
                || MassiveDataWriter.HasExtraPrecision(bar.Close))
            {
                return true;
            }

            if (HasWritten && (bar.TradeCount.HasValue || bar.VolumeWeightedPrice.HasValue))
            {
                return true;
            }

            // A null TradeCount compares false here, so bars without a count fall through to the
            // VWAP checks.
            if (bar.TradeCount > int.MaxValue)
            {
                return true;
            }

            decimal? vwap = bar.VolumeWeightedPrice;
            if (!vwap.HasValue)
            {
                return false;
            }

            return vwap.Value == 0 || MassiveDataWriter.HasExtraPrecision(vwap.Value);
        }
    }

    private sealed class BarStreamWriter
    {
        /// <summary>
        /// SortedDictionary enumerates values in key order, so records come out in ascending
        /// timestamp order with at most one bar per time.
        /// </summary>
        public SortedDictionary<DateTime, MassiveAggregateBar> BarsByTime;
        public uint HeaderFlags;
        public byte[] Payload;
        public BinaryBarReader.BarType BarKind;
        public WELVORO.Engine.Native.NativeAmmbTimeframeType Timeframe;
        public long QuantityScale;
        public bool HasTradeCounts;
        public int PriceScaleExponent;

        public BarStreamWriter()
        {
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; leaveOpen keeps the caller's stream
        /// open when the writer is disposed at the end.
        /// </summary>
        internal Task WriteAsync(Stream stream, CancellationToken cancellationToken)
        {
            using BinaryWriter writer = new(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            // Header order is magic bytes, version 2, record count, bar kind, timeframe, flags,
            // payload length, quantity scale, then the payload; BinaryWriter writes integers
            // little-endian, and the checked casts throw OverflowException instead of truncating,
            // e.g. for a payload over 65,535 bytes.
            writer.Write("AMMB"u8);
            writer.Write((ushort)2);
            writer.Write(checked((uint)BarsByTime.Count));
            writer.Write((byte)BarKind);
            writer.Write((byte)Timeframe);
            writer.Write(HeaderFlags);
            writer.Write(checked((ushort)Payload.Length));
            AmmbQuantityEncoding.WriteMassiveScale(writer, QuantityScale, 14);
            writer.Write(Payload);

            foreach (MassiveAggregateBar bar in BarsByTime.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Daily bars keep their UTC timestamp unchanged; intraday bars are shifted to
                // MarketZone local time before the date and time fields are taken.
                DateTime eastern = Timeframe == WELVORO.Engine.Native.NativeAmmbTimeframeType.Daily
                    ? bar.TimestampUtc
                    : TimeZoneInfo.ConvertTimeFromUtc(bar.TimestampUtc, MassiveDataWriter.MarketZone);
                // Packs the date as a decimal yyyymmdd integer and the time as milliseconds since
                // midnight, e.g. 09:30 becomes 34,200,000.
                writer.Write(eastern.Year * 10000 + (eastern.Month * 100) + eastern.Day);
                writer.Write(checked((int)eastern.TimeOfDay.TotalMilliseconds));

                // Wide layout uses 64-bit prices and trade count; the narrow layout below uses
                // 32-bit prices, and its trade count goes through a checked conversion.
                if (HasTradeCounts)
                {
                    writer.Write(AmmbPriceEncoding.EncodeExactInt64(bar.Open, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt64(bar.High, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt64(bar.Low, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt64(bar.Close, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbQuantityEncoding.Encode(bar.Volume, QuantityScale));
                    writer.Write(bar.TradeCount ?? 0L);
                    // Both branches emit 16 bytes, either 8+4+4 bytes of fixed values or
                    // BinaryWriter's 16-byte decimal form, so each record keeps a fixed size.
                    if (bar.VolumeWeightedPrice is null)
                    {
                        writer.Write(0L);
                        writer.Write(0);
                        writer.Write(uint.MaxValue);
                    }
                    else
                    {
                        decimal vwap = bar.VolumeWeightedPrice ?? 0;
                        writer.Write(vwap == 0 ? 0m : vwap);
                    }
                }
                else
                {
                    writer.Write(AmmbPriceEncoding.EncodeExactInt32(bar.Open, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt32(bar.High, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt32(bar.Low, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbPriceEncoding.EncodeExactInt32(bar.Close, PriceScaleExponent, Resources.Messages.mH()));
                    writer.Write(AmmbQuantityEncoding.Encode(bar.Volume, QuantityScale));
                    writer.Write(MassiveDataWriter.ToInt32Checked(bar.TradeCount ?? 0L, Resources.Messages.OW()));
                    // A missing VWAP is stored as 0 in the narrow layout.
                    writer.Write(bar.VolumeWeightedPrice is null ? 0 : AmmbPriceEncoding.EncodeExactInt32(
                        bar.VolumeWeightedPrice.Value, PriceScaleExponent, Resources.Messages.Ow()));
                }
            }

            return Task.CompletedTask;
        }
    }

    private sealed partial class SegmentWriter
    {
        public uint RecordCount;
        public long TargetQuantityScale;
        public PriceScale BasePriceScale;
        public string SourceName;
        public long RangeStart;
        public long RangeEnd;
        public IReadOnlyList<MassiveTradeTick> Ticks;
        public long RangeMin;
        public long RangeMax;
        public long TotalVolume;
        public PriceScale CurrentScale;

        public SegmentWriter()
        {
        }

        internal void FormatHeader(Span<byte> header)
        {
            // When TotalVolume differs from TargetQuantityScale, the 64-bit quantity at offset 12
            // is divided by TotalVolume and re-encoded at the target scale.
            if (TotalVolume != TargetQuantityScale)
            {
                long quantity = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(header[12..]);
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
                    header[12..],
                    AmmbQuantityEncoding.Encode((decimal)quantity / TotalVolume, TargetQuantityScale));
            }

            if (CurrentScale == BasePriceScale)
            {
                return;
            }

            // The price's upper 32 bits sit at offset 108 and its lower 32 bits at offset 8; a
            // narrow scale must leave the upper half zero.
            int high = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[108..]);
            if (!CurrentScale.Wide && high != 0)
            {
                throw new InvalidDataException(Resources.Messages.OX());
            }

            int low = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            // Casting low to uint stops sign extension from overwriting the high word when the
            // halves are combined.
            long price = CurrentScale.Wide ? (long)high << 32 | (uint)low : low;
            // Integer ratio of divisors, e.g. a current divisor of 100 and a base of 10000 give
            // factor 100, so 12345 (123.45) becomes 1234500.
            uint factor = BasePriceScale.Divisor / CurrentScale.Divisor;
            // Bounds are checked before multiplying, so an overflow throws InvalidDataException
            // instead of wrapping.
            if (price < long.MinValue / factor || price > long.MaxValue / factor)
            {
                throw new InvalidDataException(
                    $"{Resources.Messages.Ox()}{((decimal)price / CurrentScale.Divisor).ToString(Resources.Messages.an())}{Resources.Messages.OY()}{BasePriceScale.Divisor}{Resources.Messages.X()}");
            }

            long scaled = price * factor;
            // The result is always split back across both offsets, so the upper half is written
            // even when the source scale was narrow.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[8..], (int)scaled);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[108..], (int)(scaled >> 32));
        }
    }
}
