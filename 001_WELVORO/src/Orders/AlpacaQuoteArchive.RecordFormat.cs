using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    /// <summary>
    /// SetLastError preserves errno for Marshal.GetLastPInvokeError after a failed call.
    /// </summary>
    [DllImport("libSystem.B.dylib", EntryPoint = "clonefile", SetLastError = true)]
    private static extern int Clonefile(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string destination,
        int flags);

    /// <summary>Reads the (date, ms-of-day) key of the record at the given index.</summary>
    private static long ReadRecordKey(string path, long dataOffset, long index)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        stream.Seek(dataOffset + index * 28L, SeekOrigin.Begin);
        // The key is date times 10^8 plus ms-of-day, which stays below 100,000,000, so keys sort
        // by date and then by time. For example, 20240105 and 34200000 give 2024010534200000. C#
        // evaluates operands left to right, so the date is read before the time.
        return reader.ReadInt32() * 100000000L + reader.ReadInt32();
    }

    /// <summary>Returns the index of the first record whose key is at least the given key.</summary>
    private static long FindRecordIndex(string path, long dataOffset, long count, long key)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        long low = 0L;
        long high = count;
        while (low < high)
        {
            long mid = low + (high - low) / 2L;
            stream.Seek(dataOffset + mid * 28L, SeekOrigin.Begin);
            // This uses the same key formula as ReadRecordKey and ToExchangeKey, so search keys
            // and stored keys compare consistently.
            if (reader.ReadInt32() * 100000000L + reader.ReadInt32() >= key)
            {
                high = mid;
            }
            else
            {
                low = mid + 1L;
            }
        }
        // This is a lower bound. It returns count when every key is smaller than the search key,
        // and 0 when count is 0.
        return low;
    }

    private static string GetAssetClassLabel(AssetClass assetClass)
    {
        switch (assetClass)
        {
            case AssetClass.Equity:
                return Resources.Messages.u();
            case AssetClass.Crypto:
                return Resources.Messages.fM();
            case AssetClass.Option:
                return Resources.Messages.fm();
            case AssetClass.Forex:
                return Resources.Messages.fN();
            case AssetClass.Future:
                return Resources.Messages.fn();
            default:
                return Resources.Messages.fO();
        }
    }

    private static int EncodePrice(decimal price) =>
        AmmbPriceEncoding.EncodeExactInt32(price, 4, Resources.Messages.fo());

    private static long EnsurePositive(long value)
    {
        // Zero is rejected as well as negative values.
        if (value <= 0L)
        {
            throw new InvalidDataException($"{Resources.Messages.fP()}{value}{Resources.Messages.By()}");
        }
        return value;
    }

    private static long EnsurePositiveValue(long value)
    {
        if (value <= 0L)
        {
            throw new InvalidDataException($"{Resources.Messages.fp()}{value}{Resources.Messages.By()}");
        }
        return value;
    }

    private static int ParseFlagChar(string value)
    {
        if (value == null)
        {
            // int.MinValue is a sentinel outside the 'A'..'Z' code range (65 to 90), so it cannot
            // clash with a parsed flag.
            return int.MinValue;
        }
        if (value.Length != 1 || value[0] < 'A' || value[0] > 'Z')
        {
            throw new InvalidDataException(Resources.Messages.fQ());
        }
        return value[0];
    }

    /// <summary>Converts a UTC trade timestamp to an Eastern Time (yyyyMMdd, ms-of-day) key.</summary>
    private static long ToExchangeKey(Trade2 trade)
    {
        // ConvertTimeFromUtc throws when the timestamp's Kind is Local.
        DateTime eastern = TimeZoneInfo.ConvertTimeFromUtc(trade.TimestampUtc, EasternTimeZone);
        int dateYmd = eastern.Year * 10000 + eastern.Month * 100 + eastern.Day;
        // Sub-millisecond precision is truncated here.
        int msOfDay = (int)eastern.TimeOfDay.TotalMilliseconds;
        return dateYmd * 100000000L + msOfDay;
    }

    /// <summary>Adds a trade to its key's group; exact duplicates are skipped, conflicting ones raise.</summary>
    private static void AddTradeToGroup(
        SortedDictionary<long, List<TickRecord>> groups,
        Dictionary<(int, int, long, long), TickRecord> identities,
        long key,
        TickRecord record)
    {
        (int, int, long, long) identity = (record.DateYmd, record.Exchange, record.TradeId,
            record.Exchange == int.MinValue ? key : 0L);
        if (identities.TryGetValue(identity, out TickRecord existing))
        {
            // An exact repeat is dropped before reaching the group, while a repeat with different
            // contents aborts the whole grouping.
            if (existing != record)
            {
                throw new InvalidDataException(
                    $"{Resources.Messages.fR()}{record.DateYmd}{Resources.Messages.fr()}{record.Exchange}{Resources.Messages.fq()}{record.TradeId}{Resources.Messages.By()}");
            }
            return;
        }

        identities.Add(identity, record);
        if (!groups.TryGetValue(key, out List<TickRecord>? group))
        {
            group = new List<TickRecord>();
            groups[key] = group;
        }
        group.Add(record);
    }

    private static int ValidateHeader(BinaryReader reader, string path)
    {
        AmmbStreamHeader header = ReadHeader(reader, path);
        if (header.Version != 3)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fS()}{header.Version}");
        }
        // The checked cast throws OverflowException for counts above int.MaxValue, and this
        // happens before the remaining header checks run.
        int recordCount = checked((int)header.RecordCount);
        // Version 3 fixes the divisor at 10000, which matches the four decimal places used by
        // EncodePrice.
        if (header.PriceDivisor != 10000u)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fs()}{header.PriceDivisor}{Resources.Messages.fT()}{10000u}");
        }
        if (header.RecordType != 5)
        {
            throw CreateFormatException(path, $"{Resources.Messages.ft()}{header.RecordType}");
        }
        if (header.Timeframe != 2)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fU()}{header.Timeframe}");
        }
        if (header.DeclaredRecordSize != 112)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fu()}{header.DeclaredRecordSize}");
        }
        return recordCount;
    }

    private static int ValidateHeaderWithPrice(BinaryReader reader, string path, byte recordType, byte timeframe, out uint priceDivisor)
    {
        AmmbStreamHeader header = ReadHeader(reader, path);
        if (header.Version != 2)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fS()}{header.Version}");
        }
        int recordCount = checked((int)header.RecordCount);
        // Version 2 takes its divisor from the header instead, and it must still be a power of
        // ten.
        priceDivisor = header.PriceDivisor;
        AmmbPriceEncoding.RequirePowerOfTenDigits(priceDivisor, Resources.Messages.fo());
        if (header.RecordType != recordType)
        {
            throw CreateFormatException(path, $"{Resources.Messages.ft()}{header.RecordType}");
        }
        if (header.Timeframe != timeframe)
        {
            throw CreateFormatException(path, $"{Resources.Messages.fU()}{header.Timeframe}");
        }
        return recordCount;
    }

    private static AmmbStreamHeader ReadHeader(BinaryReader reader, string path)
    {
        try
        {
            return AmmbHeaderReader.ReadStreamHeader(reader);
        }
        catch (InvalidDataException ex)
        {
            // The exception is rewrapped so that the message names the offending file.
            throw CreateFormatException(path, ex.Message);
        }
    }

    private static InvalidDataException CreateFormatException(string path, string detail)
    {
        return new InvalidDataException(
            $"{Resources.Messages.fV()}{path}{Resources.Messages.fv()}{detail}{Resources.Messages.fW()}" + Resources.Messages.fw());
    }

    private Task WriteFileAsync(string path, IReadOnlyList<byte[]> chunks, uint priceDivisor, string header, byte recordType, byte timeframe, CancellationToken cancellationToken)
    {
        var writer = new ByteChunkListWriter
        {
            Chunks = chunks,
            Flags = priceDivisor,
            Tag = recordType,
            trailer = timeframe,
            Owner = this,
            Header = Encoding.UTF8.GetBytes(header),
        };
        return AmmbAtomicFileWriter.WriteAsync(path, writer.WriteAsync, cancellationToken);
    }

    private static TimeZoneInfo FindExchangeTimeZone()
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(Resources.Messages.Er(), out TimeZoneInfo? timeZone))
        {
            return timeZone;
        }
        // This fallback ID throws TimeZoneNotFoundException if it is also absent.
        return TimeZoneInfo.FindSystemTimeZoneById(Resources.Messages.ES());
    }

    private static byte ProbeRecordType(string path)
    {
        NativeAmmbMetadata metadata;
        try
        {
            metadata = NativeEngine.ProbeAmmbMetadata(path, Resources.Messages.ei());
        }
        catch (NotSupportedException)
        {
            // A NotSupportedException from the native probe surfaces as the same format error that
            // callers already handle.
            throw CreateFormatException(path, Resources.Messages.fX());
        }

        byte recordType = (byte)(int)metadata.RecordType;
        // Only record types 0 and 6 are accepted.
        if (!metadata.IsValid || (recordType != 0 && recordType != 6))
        {
            throw CreateFormatException(path, Resources.Messages.fx());
        }
        return recordType;
    }

    /// <summary>Returns true when any bar price or volume does not fit the encoded range.</summary>
    private static bool ValidateBars(IEnumerable<QuoteBar> bars, int scale)
    {
        FlushState state = default;
        state.Position = scale;
        state.IsComplete = false;
        foreach (QuoteBar bar in bars)
        {
            ComputeOverflowFlags(bar.Open, ref state);
            ComputeOverflowFlags(bar.High, ref state);
            ComputeOverflowFlags(bar.Low, ref state);
            ComputeOverflowFlags(bar.Close, ref state);
            long volume = bar.Volume;
            // Volume must fit in Int32. The flag only ever turns on, so one overflowing bar makes
            // the result true, while an empty sequence returns false.
            state.IsComplete = state.IsComplete | (volume > int.MaxValue || volume < int.MinValue);
        }
        return state.IsComplete;
    }
}
