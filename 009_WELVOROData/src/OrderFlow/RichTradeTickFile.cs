using WELVORO.Core.MarketData;
using WELVORO.Data.Loading;
using App.Collections;
using Microsoft.Win32.SafeHandles;
using System.Buffers.Binary;
using System.Globalization;
using static WELVORO.Data.Loading.BinaryBarReader;

namespace WELVORO.Data.OrderFlow
{
    /// <summary>
    /// Reads and writes the compact AMMB rich-trade tick carrier (`AMMB v3`). The 32-byte header is
    /// followed by a short extension ("UTC") and 112-byte records sorted by UTC. Record: i32
    /// UTC date (yyyyMMdd), i32 UTC millisecond of day, i32 scaled price (low half for wide prices),
    /// i64 size, i64 sequence at offset 60 (long.MinValue when absent), i32 flags at offset 104 and,
    /// for wide prices, the high half of the scaled price at offset 108. A MAS_Q09 stamp in the
    /// header selects a size scale of 1e9; otherwise sizes are unscaled.
    /// </summary>
    public static class RichTradeTickFile
    {
        public const int HeaderSize = 32;
        public const int RecordSize = 112;
        public const byte PoolLessMarker = 1;
        private const int StatusOffset = 104;

        /// <summary>Reads one carrier header.</summary>
        public static RichTradeTickFileHeader ReadHeader(string path)
        {
            // Other processes may keep writing or deleting the file while it is read.
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return ReadHeader(handle, path);
        }

        /// <summary>
        /// Reads the supported carrier header layout.
        /// </summary>
        private static RichTradeTickFileHeader ReadHeader(SafeFileHandle handle, string path)
        {
            Span<byte> header = stackalloc byte[HeaderSize];
            if (RandomAccess.Read(handle, header, 0) != HeaderSize ||
                !header.Slice(0, 4).SequenceEqual("AMMB"u8))
            {
                throw new InvalidDataException($"WELVORO binary price/size file is invalid: {Path.GetFileName(path)}");
            }

            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(4));
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(6));
            uint divisor = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(10));
            ushort timeOffset = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(14));
            BarType type = (BarType)header[16];
            byte timeMode = header[17];
            ushort recordSize = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(18));
            // Only version 3 tick carriers in time mode 2 with 112-byte records are accepted.
            if (version != 3 || type is not (BarType.RichTradeTick or BarType.WideRichTradeTick) ||
                timeMode != 2 || recordSize != RecordSize)
            {
                throw new InvalidDataException(
                    $"WELVORO price/size file layout is unsupported: {Path.GetFileName(path)} v{version} type {(byte)type} record {recordSize}");
            }
            if (divisor == 0)
                throw new InvalidDataException($"WELVORO price/size file has no price divisor: {Path.GetFileName(path)}");
            // Data starts after the fixed header plus the extension; WriteHeader stores an
            // extension length of 3 ("UTC"), so its records begin at byte 35.
            long dataOffset = 32L + timeOffset;
            long fileLength = RandomAccess.GetLength(handle);
            // The product is checked because a uint count times 112 is widened first; any declared
            // record past the end of the file rejects the whole file.
            if (dataOffset + checked((long)count * RecordSize) > fileLength)
                throw new InvalidDataException(
                    $"WELVORO price/size file is truncated: {Path.GetFileName(path)} records={count} length={fileLength}");
            // Only the seven bytes after byte 20 are compared; WriteHeader leaves them zero, so
            // files it writes read back with a size scale of 1.
            long sizeScale = header.Slice(21, 7).SequenceEqual("MAS_Q09"u8) ? 1_000_000_000L : 1L;
            return new RichTradeTickFileHeader(count, dataOffset, divisor, sizeScale, header[20] == 1)
            {
                WidePrice = type == BarType.WideRichTradeTick,
            };
        }

        /// <summary>Compact UTC date/millisecond-of-day key.</summary>
        public static long Key(DateTime utc) => ((long)(utc.Year * 10000 + utc.Month * 100 + utc.Day) << 32) |
            (uint)(utc.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond);

        public static long Key(long unixMilliseconds) => Key(DateTimeOffset
            .FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime);

        public static long KeyToUnixMilliseconds(long key)
        {
            // The low 32 bits hold the millisecond of day, e.g. 12:00:00.250 is 43,200,250, well
            // below 2^31.
            int date = (int)(key >> 32), time = (int)(key & 0xffffffff);
            return new DateTimeOffset(new DateTime(
                date / 10000, date / 100 % 100, date % 100, 0, 0, 0, DateTimeKind.Utc))
                .ToUnixTimeMilliseconds() + time;
        }

        /// <summary>
        /// Compact UTC key of one record, read from its date and millisecond-of-day fields.
        /// </summary>
        public static long RecordKey(ReadOnlySpan<byte> record) =>
            ((long)BinaryPrimitives.ReadInt32LittleEndian(record) << 32) |
            (uint)BinaryPrimitives.ReadInt32LittleEndian(record.Slice(4));

        /// <summary>
        /// Reads records in the millisecond-aligned [fromUtc, toUtc] range, locating the first one
        /// with a binary search on the compact key. Carrier files are sorted by UTC.
        /// </summary>
        public static IEnumerable<TradePrint> ReadTrades(string path, DateTime fromUtc, DateTime toUtc,
            CancellationToken cancellationToken = default)
        {
            var range = MillisecondBounds.AlignToMilliseconds(fromUtc, toUtc);
            // A null range yields no trades and never opens the file.
            if (range is null) yield break;
            var (start, end) = range.Value;
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var header = ReadHeader(handle, path);
            // Lower bound of the start key: the index of the first record at or after start, or
            // Count when none is, in which case the loop below never runs.
            long first = Lower(handle, header, Key(start));
            long last = Key(end);
            int priceDigits = AmmbPriceEncoding.RequirePowerOfTenDigits(
                header.PriceDivisor, "tick decoding");
            // Read contiguous records in chunks of 8192 records.
            const int chunkRecords = 8192;
            var chunk = new byte[chunkRecords * RecordSize];
            for (long position = first; position < header.Count;)
            {
                // Cancellation is checked once per chunk, not per record.
                cancellationToken.ThrowIfCancellationRequested();
                // The last chunk is cut to the records that remain.
                int records = (int)Math.Min(chunkRecords, header.Count - position);
                int read = records * RecordSize;
                if (RandomAccess.Read(handle, chunk.AsSpan(0, read),
                        header.DataOffset + position * RecordSize) != read)
                {
                    throw new InvalidDataException($"WELVORO binary price/size file is truncated: {Path.GetFileName(path)}");
                }
                for (int index = 0; index < records; index++)
                {
                    var record = chunk.AsSpan(index * RecordSize, RecordSize);
                    // Records are sorted by key, so the first key past the inclusive upper bound
                    // ends the whole read; records equal to it are still returned.
                    if (RecordKey(record) > last) yield break;
                    yield return Decode(record, priceDigits,
                        header.SizeScale, header.WidePrice);
                }
                position += records;
            }
        }

        /// <summary>Returns the first and last compact keys in a sorted carrier.</summary>
        public static (long First, long Last)? KeyRange(string path)
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var header = ReadHeader(handle, path);
            // An empty carrier has no key range, so null is returned rather than reading index 0.
            if (header.Count == 0) return null;
            return (RecordKey(handle, header, 0), RecordKey(handle, header, header.Count - 1));
        }

        /// <summary>
        /// Decodes one rich AMMB record with a 32-bit scaled price.
        /// </summary>
        public static TradePrint Decode(ReadOnlySpan<byte> record, int priceDigits, long sizeScale) =>
            Decode(record, priceDigits, sizeScale, false);

        /// <summary>
        /// Decodes one AMMB record. Wide carriers keep the high half of the scaled price at offset
        /// 108. The price is divided by 10^priceDigits in decimal arithmetic; a missing sequence
        /// maps to a null trade id.
        /// </summary>
        private static TradePrint Decode(ReadOnlySpan<byte> record, int priceDigits,
            long sizeScale, bool widePrice)
        {
            long key = RecordKey(record);
            // The low half is read unsigned so it does not sign-extend into the high half; high 1
            // and low 5 give 4,294,967,301.
            long scaled = widePrice
                ? ((long)BinaryPrimitives.ReadInt32LittleEndian(record.Slice(108)) << 32) |
                  BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8))
                : BinaryPrimitives.ReadInt32LittleEndian(record.Slice(8));
            long size = BinaryPrimitives.ReadInt64LittleEndian(record.Slice(12));
            int flags = BinaryPrimitives.ReadInt32LittleEndian(record.Slice(StatusOffset));
            // This is the sequence written at offset 60; long.MinValue marks it absent and gives a
            // null trade id.
            long providerTimestamp = BinaryPrimitives.ReadInt64LittleEndian(record.Slice(60));
            // Division is in decimal, so scaled 123450 with 4 digits gives exactly 12.345 rather
            // than a binary fraction.
            return new TradePrint
            {
                SymbolId = 0,
                TimestampUnixMilliseconds = KeyToUnixMilliseconds(key),
                Price = MarketDepthPrice.Normalize(scaled / Pow10(priceDigits)),
                Size = size,
                SizeScale = sizeScale,
                Aggressor = RichTradeTickFlags.DecodeAggressor(flags),
                TradeId = providerTimestamp == long.MinValue ? null
                    : providerTimestamp.ToString(CultureInfo.InvariantCulture),
            };
        }

        public static void Encode(
            Span<byte> record, long unixMilliseconds, int scaledPrice, long size,
            TradeAggressor aggressor, long? sequence)
        {
            // Clearing first leaves every byte not written below at zero, including the wide-price
            // high half at offset 108.
            record.Clear();
            long key = Key(unixMilliseconds);
            BinaryPrimitives.WriteInt32LittleEndian(record, (int)(key >> 32));
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(4), (int)(key & 0xffffffff));
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(8), scaledPrice);
            BinaryPrimitives.WriteInt64LittleEndian(record.Slice(12), size);
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(52), int.MinValue);
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(56), int.MinValue);
            BinaryPrimitives.WriteInt64LittleEndian(record.Slice(60), sequence ?? long.MinValue);
            BinaryPrimitives.WriteInt64LittleEndian(record.Slice(92), -1);
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(100), 0);
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(StatusOffset),
                RichTradeTickFlags.Encode(MassiveTradeUpdateRuleSet.All, aggressor));
        }

        /// <summary>
        /// Writes the v3 rich-trade header.
        /// </summary>
        public static void WriteHeader(Stream stream, long count, uint divisor)
        {
            // Three extra bytes hold the "UTC" extension, which matches the time offset of 3
            // written at offset 14.
            Span<byte> header = stackalloc byte[HeaderSize + 3];
            header.Clear();
            "AMMB"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(4), 3);
            // A count above uint.MaxValue throws here instead of being truncated in the header.
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(6), checked((uint)count));
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(10), divisor);
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(14), 3);
            header[16] = (byte)BarType.RichTradeTick;
            header[17] = 2;
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(18), RecordSize);
            header[20] = 1;
            "UTC"u8.CopyTo(header.Slice(HeaderSize));
            stream.Write(header);
        }

        /// <summary>
        /// Converts one record's scaled price between carrier divisors.
        /// </summary>
        public static void RescalePrice(Span<byte> record, uint from, uint to)
        {
            if (from == to) return;
            // Only a target divisor that is a whole multiple of the source is allowed, e.g. 100 to
            // 10000 multiplies prices by 100; the checked product throws if the result leaves the
            // int range.
            if (to % from != 0)
                throw new InvalidDataException($"Cannot rescale price divisor {from} to {to}");

            int price = BinaryPrimitives.ReadInt32LittleEndian(record.Slice(8));
            BinaryPrimitives.WriteInt32LittleEndian(record.Slice(8), checked(price * (int)(to / from)));
        }

        /// <summary>
        /// Built in decimal so each power of ten is exact.
        /// </summary>
        private static decimal Pow10(int digits)
        {
            decimal value = 1;
            for (int i = 0; i < digits; i++) value *= 10;
            return value;
        }

        /// <summary>Lower bound via binary search; timestamps are non-decreasing in UTC.</summary>
        private static long Lower(SafeFileHandle handle, RichTradeTickFileHeader header, long key)
        {
            long low = 0, high = header.Count;
            while (low < high)
            {
                // Written as low plus half the gap so the sum of two large indexes cannot
                // overflow.
                long middle = low + (high - low) / 2;
                if (RecordKey(handle, header, middle) < key) low = middle + 1;
                else high = middle;
            }
            return low;
        }

        private static long RecordKey(SafeFileHandle handle, RichTradeTickFileHeader header, long index)
        {
            Span<byte> prefix = stackalloc byte[8];
            // Only the 8-byte date and time prefix is read, since that is all the key needs.
            if (RandomAccess.Read(handle, prefix, header.DataOffset + index * RecordSize) != prefix.Length)
                throw new InvalidDataException("WELVORO price/size file ended while locating a record");
            return RecordKey(prefix);
        }
    }
}
