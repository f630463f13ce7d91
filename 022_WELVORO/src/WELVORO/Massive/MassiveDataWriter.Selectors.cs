/*
 * Serializes market data into a binary layout that begins with the four bytes "AMMB". Three
 * writers (IndexFileContent, Int64KeyedWriter, BarFileWriter) share the same 32-byte header shape:
 * magic, version 2, record count, the constant 10000, symbol length, two layout bytes and 14 zero
 * bytes, followed by the symbol bytes. Each writer then emits one fixed-width record per entry of
 * a SortedDictionary, so records come out in ascending key order. FileBatch writes trade records
 * through a shared header helper and then appends a separate body buffer. Selectors and
 * DayFileInfo hold small projection, predicate and range helpers.
 */
using System.Text;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    /// <summary>
    /// Each instance method has the same signature as one of the static delegate fields, and Shared
    /// is one instance whose methods can be bound to them; nothing in this class assigns the
    /// fields.
    /// </summary>
    [Serializable]
    private sealed class Selectors
    {
        public static Func<MassiveTradeTick, DateTime> TickTimeSelector;
        public static Func<MassiveTradeTick, decimal> TickPriceSelector;
        public static Func<MassiveTradeTick, DateTime> TickTimeKeySelector;
        public static Func<MassiveTradeTick, decimal> TickPriceKeySelector;
        public static Func<MassiveTradeTick, bool> TickFractionalSizeTest;
        public static Func<MassiveTradeTick, decimal> TickPriceSumSelector;
        public static Func<MassiveTradeTick, bool> TickFractionalSizePredicate;
        public static Func<List<TradeRecord>, IEnumerable<TradeRecord>> TradeRecordListFlattener;
        public static Func<TradeRecord, bool> TradeRecordFractionalSize;
        public static Func<int, bool> PositiveIntTest;
        public static Func<MassiveAggregateBar, decimal> BarVolumeSelector;
        public static Func<MassiveAggregateBar, bool> BarVwapCheck;
        public static readonly Selectors Shared = new();

        internal DateTime GetTickTimeUtc(MassiveTradeTick tick) => tick.TimestampUtc;

        internal decimal GetTickPrice(MassiveTradeTick tick) => tick.Price;

        internal DateTime GetTickTimeUtcKey(MassiveTradeTick tick) => tick.TimestampUtc;

        internal decimal GetTickPriceKey(MassiveTradeTick tick) => tick.Price;

        /// <summary>
        /// Truncate drops the fractional digits, so 100.5 becomes 100 and the test is true, while
        /// 100.0 compares equal and gives false; -2.5 becomes -2, so negative sizes work the same
        /// way.
        /// </summary>
        internal bool IsTickSizeFractional(MassiveTradeTick tick) => decimal.Truncate(tick.Size) != tick.Size;

        internal decimal GetTickPriceSum(MassiveTradeTick tick) => tick.Price;

        internal bool IsTickSizeFractionalKey(MassiveTradeTick tick) => decimal.Truncate(tick.Size) != tick.Size;

        /// <summary>
        /// Returns the same list reference typed as IEnumerable, with no copy or filtering.
        /// </summary>
        internal IEnumerable<TradeRecord> FlattenTradeRecords(List<TradeRecord> records) => records;

        internal bool IsRecordSizeFractional(TradeRecord record) => decimal.Truncate(record.Size) != record.Size;

        internal bool IsPositive(int value) => value > 0;

        internal decimal GetBarVolume(MassiveAggregateBar bar) => bar.Volume;

        /// <summary>
        /// True when the trade count is above the int range or the VWAP is exactly zero; either
        /// condition alone is enough.
        /// </summary>
        internal bool HasNoVwap(MassiveAggregateBar bar)
            => bar.TradeCount > int.MaxValue || bar.VolumeWeightedPrice == 0m;
    }

    private sealed class IndexFileContent
    {
        public SortedDictionary<int, BarBucket> EntriesByKey;
        public byte[] SymbolBytes;

        /// <summary>
        /// Runs synchronously and returns an already completed task. leaveOpen is true, so
        /// disposing the writer leaves output open for the caller.
        /// </summary>
        internal Task WriteIndexedDailyAsync(Stream output, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(output, Encoding.UTF8, true);
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            writer.Write((uint)EntriesByKey.Count);
            writer.Write(10000u);
            writer.Write((ushort)SymbolBytes.Length);
            // These two layout bytes are 0,1 here, 0,0 in Int64KeyedWriter and 4,3 in
            // BarFileWriter, so they separate the three record layouts.
            writer.Write((byte)0);
            writer.Write((byte)1);
            // 14 zero bytes pad the header to 4+2+4+4+2+1+1+14 = 32 bytes before the symbol bytes.
            writer.Write(new byte[14]);
            writer.Write(SymbolBytes);
            // SortedDictionary yields values in ascending key order, so the records come out
            // sorted by the int key.
            foreach (var bucket in EntriesByKey.Values)
            {
                writer.Write(bucket.DateYMD);
                // Writes an int zero in the time-of-day slot, so a daily record has the same width
                // and field order as the records in Int64KeyedWriter.
                writer.Write(0);
                writer.Write(bucket.Open);
                writer.Write(bucket.High);
                writer.Write(bucket.Low);
                writer.Write(bucket.Close);
                writer.Write(bucket.Volume);
            }
            return Task.CompletedTask;
        }
    }

    private sealed class Int64KeyedWriter
    {
        public SortedDictionary<long, BarBucket> EntriesByTimestamp;
        public byte[] SymbolBytes;

        internal Task WriteIndexedLongAsync(Stream output, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(output, Encoding.UTF8, true);
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            writer.Write((uint)EntriesByTimestamp.Count);
            writer.Write(10000u);
            writer.Write((ushort)SymbolBytes.Length);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write(new byte[14]);
            writer.Write(SymbolBytes);
            // The records are ordered by the long timestamp key and carry the bucket's real
            // MsFromMidnight value.
            foreach (var bucket in EntriesByTimestamp.Values)
            {
                writer.Write(bucket.DateYMD);
                writer.Write(bucket.MsFromMidnight);
                writer.Write(bucket.Open);
                writer.Write(bucket.High);
                writer.Write(bucket.Low);
                writer.Write(bucket.Close);
                writer.Write(bucket.Volume);
            }
            return Task.CompletedTask;
        }
    }

    private sealed class BarFileWriter
    {
        public SortedDictionary<long, EncodedBar> BarsByTimestamp;
        public byte[] SymbolBytes;

        internal Task WriteBarsAsync(Stream output, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(output, Encoding.UTF8, true);
            // The u8 literal writes the same four magic bytes that the other writers emit one at a
            // time.
            writer.Write("AMMB"u8);
            writer.Write((ushort)2);
            writer.Write((uint)BarsByTimestamp.Count);
            writer.Write(10000u);
            writer.Write((ushort)SymbolBytes.Length);
            writer.Write((byte)4);
            writer.Write((byte)3);
            writer.Write(new byte[14]);
            writer.Write(SymbolBytes);
            foreach (var bar in BarsByTimestamp.Values)
            {
                // Cancellation is checked before each bar, so a cancel during the loop leaves a
                // header plus only part of the records in output.
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(bar.DateYMD);
                writer.Write(bar.MsFromMidnight);
                writer.Write(bar.Open);
                writer.Write(bar.High);
                writer.Write(bar.Low);
                writer.Write(bar.Close);
                writer.Write(bar.Volume);
                writer.Write(bar.TradeCount);
                writer.Write(bar.VolumeWeightedAveragePrice);
            }
            return Task.CompletedTask;
        }
    }

    private sealed class DayFileInfo
    {
        public long RangeStart;
        public long RangeEnd;
        public Func<long, bool> InRangeTest;

        /// <summary>
        /// Both bounds are inclusive. With start 5 and end 10, key 10 gives true and key 11 gives
        /// false.
        /// </summary>
        internal bool IsInRange(long key) => key >= RangeStart && key <= RangeEnd;
    }

    private sealed class FileBatch
    {
        public List<TradeEntry> TradeRecords;
        public byte[] SymbolBytes;
        public long SizeScale;
        public PriceScale PriceEncoder;
        public MemoryStream BodyBuffer;

        /// <summary>
        /// Writes the header, then one fixed record per TradeRecords entry in list order, then
        /// copies all of BodyBuffer after the last record.
        /// </summary>
        internal async Task WriteTradesAsync(Stream output, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(output, Encoding.UTF8, true);
            WriteHeaderWithVersion(writer, (uint)TradeRecords.Count, SymbolBytes, SizeScale, PriceEncoder, 0);
            foreach (var entry in TradeRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var trade = entry.Record;
                var scaledPrice = PriceEncoder.ToScaledInt64(trade.Price);
                var masks = BuildConditionMasks(trade.Conditions);
                writer.Write(trade.DateYMD);
                writer.Write(trade.MsFromMidnight);
                // When Wide is false, the checked cast throws OverflowException for a scaled price
                // outside the int range. When Wide is true, only the low 32 bits are written here
                // and the high bits go into the last field of the record. For example,
                // 0x1_0000_0005 is written as 5 here and 1 at the end.
                writer.Write(PriceEncoder.Wide ? unchecked((int)scaledPrice) : checked((int)scaledPrice));
                writer.Write(WELVORO.Data.Loading.AmmbQuantityEncoding.Encode(trade.Size, SizeScale));
                writer.Write(masks.Mask0);
                writer.Write(masks.Mask1);
                writer.Write(masks.Mask2);
                writer.Write(masks.Mask3);
                // Missing values become sentinels: int.MinValue for correction and exchange,
                // long.MinValue for the sequence number, and 0 for each absent nanosecond
                // timestamp.
                writer.Write(trade.Correction ?? int.MinValue);
                writer.Write(trade.Exchange ?? int.MinValue);
                writer.Write(trade.SequenceNumber ?? long.MinValue);
                writer.Write(trade.SipTimestampNanoseconds.GetValueOrDefault());
                writer.Write(trade.ParticipantTimestampNanoseconds.GetValueOrDefault());
                writer.Write(trade.TrfTimestampNanoseconds.GetValueOrDefault());
                writer.Write(entry.TradeIdOffset);
                writer.Write(entry.TradeIdByteLength);
                writer.Write(trade.UpdateFlags);
                writer.Write(PriceEncoder.Wide ? (int)(scaledPrice >> 32) : 0);
            }
            // Flush pushes the record bytes into output before the body is appended. Rewinding
            // BodyBuffer to 0 makes CopyToAsync copy it from its start instead of from its current
            // position.
            writer.Flush();
            BodyBuffer.Position = 0L;
            await BodyBuffer.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed partial class BarScan
    {
        public bool HasWritten;
    }
}
