/*
 * Helpers for an archive of quote bars and trade ticks. They find a decimal scale at which bar
 * prices are integral, encode bars into fixed-size byte records at that scale, turn trades into
 * tick records stamped in EasternTimeZone, and write ticks with fixed filler fields. CompositeLock
 * pairs an in-process keyed lock with a cross-process file lock, and files are opened with bounded
 * retries. keyedLock and EasternTimeZone are static, so every archive instance shares them.
 */
using System.Runtime.InteropServices;
using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    /// <summary>
    /// Keys are compared ignoring case, so paths that differ only in letter case map to the same
    /// lock.
    /// </summary>
    private static readonly KeyedAsyncLock keyedLock = new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeZoneInfo EasternTimeZone = FindExchangeTimeZone();

    /// <summary>
    /// Returns the smallest decimal scale (4 to 9) at which every price of the bars is integral.
    /// </summary>
    private static int CountEncodedPrices(IEnumerable<QuoteBar> bars)
    {
        // The scale starts at 4 and only grows across all bars, so an empty sequence returns 4.
        // For example, 12.34567 times 10000 gives 123456.7, which is not integral, so the scale
        // rises to 5 and the result is 1234567.
        var scale = 4;
        var factor = 10000m;
        foreach (var bar in bars)
        {
            ScaleUntilIntegral(bar.Open);
            ScaleUntilIntegral(bar.High);
            ScaleUntilIntegral(bar.Low);
            ScaleUntilIntegral(bar.Close);
        }

        return scale;

        void ScaleUntilIntegral(decimal value)
        {
            while (decimal.Truncate(value * factor) != value * factor)
            {
                // If scale 9 still leaves a fraction, the price cannot be stored and the bar set
                // is rejected.
                if (scale == 9)
                    throw new InvalidDataException(Resources.Messages.fY() + value.ToString(Resources.Messages.T()) + Resources.Messages.fy());

                scale++;
                factor *= 10m;
            }
        }
    }

    private static void CopyInt32Bytes(byte[] buffer, int offset, int value)
    {
        var bytes = BitConverter.GetBytes(value);
        Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
    }

    /// <summary>
    /// Copy-on-write clone of a file; only available on macOS.
    /// </summary>
    internal static bool TryCloneFile(string source, string destination)
    {
        if (!OperatingSystem.IsMacOS())
            return false;

        // A return of 0 from the clone call means success. Flags are passed as 0.
        return Clonefile(source, destination, 0) == 0;
    }

    private static TickRecord ToTickRecord(Trade2 trade)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(trade.TimestampUtc, EasternTimeZone);
        // The date packs as year*10000+month*100+day, so month 3 and day 5 end in 0305. 09:30
        // local time gives 34200000 milliseconds.
        return new TickRecord(
            local.Year * 10000 + local.Month * 100 + local.Day,
            (int)local.TimeOfDay.TotalMilliseconds,
            EncodePrice(trade.Price),
            EnsurePositive(trade.Size),
            EnsurePositiveValue(trade.TradeId),
            ParseFlagChar(trade.ExchangeCode));
    }

    /// <summary>
    /// Opens a file for sequential reading, retrying while another process holds it.
    /// </summary>
    private static FileStream OpenFileWithRetry(string path, CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.Read lets other readers open the file at the same time. The buffer is
                // 64 KiB.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
            }
            catch (IOException) when (attempt < 300)
            {
                // Waits 100 ms between attempts but wakes early on cancellation. From attempt 300
                // the filter no longer matches, so the IOException propagates after roughly 30
                // seconds.
                if (cancellationToken.WaitHandle.WaitOne(100))
                    cancellationToken.ThrowIfCancellationRequested();
            }

            attempt++;
        }
    }

    private static void ComputeOverflowFlags(decimal value, ref FlushState state)
    {
        var encoded = AmmbPriceEncoding.EncodeExactInt64(value, state.Position, Resources.Messages.fo());
        // The flag is combined with |=, so once any value falls outside the int32 range it stays
        // set.
        state.IsComplete |= encoded < int.MinValue || encoded > int.MaxValue;
    }

    private static void WriteRecord(TickRecord record, ref CancellationHolder cancellation, ref IndexCache cache)
    {
        cancellation.Token.ThrowIfCancellationRequested();
        // Milliseconds per day stay below 86,400,000, which is under 10^8. The key therefore sorts
        // by date first, then by time.
        AddTradeToGroup(cache.ByTimestamp, cache.ByKey, record.DateYmd * 100000000L + record.MsFromMidnight, record);
    }

    private sealed class CompositeLock : IDisposable
    {
        private IDisposable inProcessLock;
        private CrossProcessFileLock crossProcessLock;

        public CompositeLock(IDisposable inProcessLock, CrossProcessFileLock crossProcessLock)
        {
            this.inProcessLock = inProcessLock;
            this.crossProcessLock = crossProcessLock;
        }

        public void Dispose()
        {
            // The cross-process lock is released first, so the in-process lock stays held until
            // the file lock is gone.
            crossProcessLock.Dispose();
            inProcessLock.Dispose();
        }
    }

    private readonly record struct QuoteBar(int DateYmd, int MsFromMidnight, decimal Open, decimal High, decimal Low, decimal Close, long Volume)
    {
        /// <summary>
        /// Encodes the bar at the given price scale: 48 bytes with 64-bit prices, or 28 bytes with 32-bit fields.
        /// </summary>
        public byte[] ToBytes(int scale, bool wide)
        {
            // The wide layout is two int32 fields plus four int64 prices and an int64 volume, 48
            // bytes in all.
            if (wide)
            {
                using var stream = new MemoryStream(48);
                using var writer = new BinaryWriter(stream);
                writer.Write(DateYmd);
                writer.Write(MsFromMidnight);
                writer.Write(AmmbPriceEncoding.EncodeExactInt64(Open, scale, Resources.Messages.fo()));
                writer.Write(AmmbPriceEncoding.EncodeExactInt64(High, scale, Resources.Messages.fo()));
                writer.Write(AmmbPriceEncoding.EncodeExactInt64(Low, scale, Resources.Messages.fo()));
                writer.Write(AmmbPriceEncoding.EncodeExactInt64(Close, scale, Resources.Messages.fo()));
                writer.Write(Volume);
                return stream.ToArray();
            }

            var buffer = new byte[28];
            CopyInt32Bytes(buffer, 0, DateYmd);
            CopyInt32Bytes(buffer, 4, MsFromMidnight);
            CopyInt32Bytes(buffer, 8, AmmbPriceEncoding.EncodeExactInt32(Open, scale, Resources.Messages.fo()));
            CopyInt32Bytes(buffer, 12, AmmbPriceEncoding.EncodeExactInt32(High, scale, Resources.Messages.fo()));
            CopyInt32Bytes(buffer, 16, AmmbPriceEncoding.EncodeExactInt32(Low, scale, Resources.Messages.fo()));
            CopyInt32Bytes(buffer, 20, AmmbPriceEncoding.EncodeExactInt32(Close, scale, Resources.Messages.fo()));
            // The checked cast throws OverflowException when the volume exceeds the int32 range.
            CopyInt32Bytes(buffer, 24, checked((int)Volume));
            return buffer;
        }
    }

    private readonly partial record struct TickRecord(int DateYmd, int MsFromMidnight, int Price, long Size, long TradeId, int Exchange)
    {
        public void WriteTo(BinaryWriter writer)
        {
            // Each record is 112 bytes: the header fields, four zero ulongs, int.MinValue,
            // exchange, trade id, three zero longs, -1, then 0, 7, 0.
            writer.Write(DateYmd);
            writer.Write(MsFromMidnight);
            writer.Write(Price);
            writer.Write(Size);
            writer.Write(0UL);
            writer.Write(0UL);
            writer.Write(0UL);
            writer.Write(0UL);
            writer.Write(int.MinValue);
            writer.Write(Exchange);
            writer.Write(TradeId);
            writer.Write(0L);
            writer.Write(0L);
            writer.Write(0L);
            writer.Write(-1L);
            writer.Write(0);
            writer.Write(7);
            writer.Write(0);
        }
    }
}
