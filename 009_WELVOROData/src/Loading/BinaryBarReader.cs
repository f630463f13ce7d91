/*
 * Loads bars and ticks from AMMB binary files and answers questions about their time coverage and
 * storage paths. The bar and tick readers first open an IntegrityCheckedFile, which keeps a
 * handle, snapshots the header plus timezone identifier and derives the quantity scale. The native
 * engine then probes and decodes records, the snapshot is compared against a fresh read, and the
 * handle is released before records are yielded. GetTimestampRange and FindTimestampGapLongerThan
 * parse the 32-byte header themselves and seek straight to fixed-size records, reading only each
 * record's date and milliseconds and converting them to UTC through the header timezone. The path
 * builders join data folder, asset-class folder, market folder, a kind folder and the symbol's
 * file stem.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using App.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

/// <summary>
/// Reads AMMB binary data files (.ammb).
///
/// Header (32 bytes, little-endian):
///   0–3:   Magic "AMMB"
///   4–5:   Schema version (UInt16)
///   6–9:   Record count (UInt32)
///   14–15: Byte length of the UTF-8 timezone identifier that follows the header (UInt16).
///          Zero means UTC.
///   16:    BarType (schema 2 and later; schema 1 files hold trade bars)
///   18–31: Reserved; from schema 3 the first UInt16 declares the rich-tick record size.
///
/// Records start after the timezone identifier. Each record begins with a yyyymmdd date
/// (Int32) and the milliseconds of that day (Int32), both in the declared timezone.
/// </summary>
public static class BinaryBarReader
{
    /// <summary>
    /// Compared against a file's first four bytes by both managed header parsers; a mismatch makes
    /// GetTimestampRange return null and FindTimestampGapLongerThan throw.
    /// </summary>
    private static readonly byte[] Magic = "AMMB"u8.ToArray();
    /// <summary>
    /// Layout codes stored in header byte 16 from schema 2 on; the two header parsers map each code
    /// to one of the record sizes below.
    /// </summary>
    public enum BarType : byte
    {
        Trade = 0,
        Quote = 1,
        TradeTick = 2,
        QuoteTick = 3,
        TradeBarWithCount = 4,
        RichTradeTick = 5,
        TradeBarWide = 6,
        WideTradeTick = 7,
        WideQuoteTick = 8,
        TradeBarWithExactMetadata = 9,
        WideRichTradeTick = 10
    }

    /// <summary>
    /// Byte codes for timeframes; the bar readers here check the native probe's timeframe type
    /// rather than these values.
    /// </summary>
    public enum TimeframeType : byte
    {
        Minute = 0,
        Daily = 1,
        Tick = 2,
        Second = 3,
        FifteenMinute = 4,
        Hour = 5
    }

    /// <summary>
    /// Record sizes in bytes, each including the leading 8-byte date and milliseconds; record i
    /// starts at HeaderSize + timezone length + i * size.
    /// </summary>
    private const int HeaderSize = 32;
    private const int TradeBarBodySize = 28;
    private const int TradeBarWithCountBodySize = 40;
    private const int QuoteBarBodySize = 48;
    private const int ExactTradeBarBodySize = 72;
    private const int WideTradeBarBodySize = 48;
    private const int TradeTickBodySize = 20;
    private const int QuoteTickBodySize = 28;
    /// <summary>
    /// Both parsers use this size for rich trade ticks only when the header's reserved UInt16
    /// declares exactly 112, and reject any other declared size.
    /// </summary>
    private const int RichTradeBodySize = 112;
    private const int WideTradeTickBodySize = 32;
    private const int WideQuoteTickBodySize = 40;

    /// <summary>
    /// Read bars from an AMMB bar file. The end date is inclusive.
    /// </summary>
    public static IAsyncEnumerable<Bar> ReadBarsAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo defaultTimezone,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
        => ReadBarsAsync(symbol, binaryPath, startDate, endDate, defaultTimezone, default, logger, cancellationToken);

    /// <summary>
    /// Shared body of ReadBarsAsync and ReadSourceBarsAsync; the public overload passes a null
    /// expectedTimeframe, which skips the timeframe match.
    /// </summary>
    private static async IAsyncEnumerable<Bar> ReadBarsAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo defaultTimezone,
        Timeframe? expectedTimeframe,
        ILogger? logger,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The end is inclusive, so it becomes the next millisecond boundary and is passed on as an
        // exclusive bound.
        DateTime endExclusive = CeilToMillisecond(endDate);
        // Opening the cursor before the probe snapshots the header bytes that VerifyIntegrity
        // later compares against.
        using var cursor = new IntegrityCheckedFile(binaryPath);
        var metadata = NativeEngine.ProbeAmmbMetadata(binaryPath, defaultTimezone.Id);
        if (!metadata.IsValid)
            throw new InvalidDataException($"AMMB metadata probe failed for '{binaryPath}'.");
        // Only minute, daily, fifteen-minute and hourly files are read here; second files go
        // through ReadSecondBarsAsync.
        bool supportedTimeframe = metadata.TimeframeType is NativeAmmbTimeframeType.Minute
            or NativeAmmbTimeframeType.Daily
            or NativeAmmbTimeframeType.FifteenMinute
            or NativeAmmbTimeframeType.Hour;
        if (!supportedTimeframe)
            throw new InvalidDataException($"Bar path '{binaryPath}' declares unsupported timeframe '{metadata.TimeframeType}'.");

        // A requested timeframe must equal the file's mapped timeframe exactly, so a daily file
        // throws for a minute request.
        if (expectedTimeframe is { } expected && SourceBarResolution.Managed(metadata.TimeframeType) != expected)
            throw new InvalidDataException(
                $"AMMB file '{binaryPath}' stores {metadata.TimeframeType} bars, not {expected}.");

        // This check comes after the file validation above, so a bad file still throws even when
        // the range is empty.
        if (startDate >= endExclusive)
        {
            logger?.LogWarning(StringTable.LoadText952(), binaryPath, startDate, endExclusive);
            yield break;
        }

        // File-level scale from the header; every Bar receives it unchanged, and it is separate
        // from the per-record divisor used below.
        long priceDivisor = cursor.QuantityScale;
        // Wide and exact-metadata bars carry integer prices with a per-record divisor and go
        // through the scaled decoder; other layouts come back with prices used as returned.
        if (metadata.RecordType is NativeAmmbRecordType.TradeBarWide
            or NativeAmmbRecordType.TradeBarWithExactMetadata)
        {
            var records = NativeEngine.DecodeAmmbScaledBars(
                binaryPath,
                startDate,
                endExclusive,
                defaultTimezone.Id);
            // Decoding has finished here, so a header that changed meanwhile fails the read.
            // Disposing straight after releases the handle before the first yield, and the later
            // using-dispose does no harm because FileStream disposal can repeat.
            cursor.VerifyIntegrity();
            cursor.Dispose();
            // Completes synchronously and does not give up control.
            await Task.CompletedTask;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: Open 1234500 with PriceDivisor 10000 gives 123.45. The same divisor
                // scales all prices and the VWAP, while volumes and counts are used as stored.
                decimal priceDivisorDecimal = record.PriceDivisor;
                BarBidAsk? bidAsk = null;
                // For quote-sourced bars the main OHLC is the bid side, so those four values are
                // repeated in BarBidAsk beside the ask OHLC and both volumes. Trade-sourced bars
                // get no bid/ask part.
                if (record.SourceType == NativeAmmbBarSourceType.Quote)
                    bidAsk = new(
                        record.Open / priceDivisorDecimal,
                        record.High / priceDivisorDecimal,
                        record.Low / priceDivisorDecimal,
                        record.Close / priceDivisorDecimal,
                        record.BidVolume,
                        record.AskOpen / priceDivisorDecimal,
                        record.AskHigh / priceDivisorDecimal,
                        record.AskLow / priceDivisorDecimal,
                        record.AskClose / priceDivisorDecimal,
                        record.AskVolume);
                // The timeframe comes from each record, not from the header probe.
                yield return new Bar(
                    symbol,
                    record.Timestamp,
                    record.Open / priceDivisorDecimal,
                    record.High / priceDivisorDecimal,
                    record.Low / priceDivisorDecimal,
                    record.Close / priceDivisorDecimal,
                    record.Volume,
                    SourceBarResolution.Managed(record.TimeframeType),
                    record.SourceCount,
                    record.VolumeWeightedAveragePrice is { } vwap
                        ? vwap / priceDivisorDecimal
                        : null,
                    bidAsk,
                    priceDivisor);
            }
        }
        else
        {
            // Non-scaled layouts: prices and VWAP pass to Bar as returned, with no bid/ask part.
            var records = NativeEngine.DecodeAmmbBars(
                binaryPath,
                startDate,
                endExclusive,
                defaultTimezone.Id);
            // This branch compares and releases in the same order as the scaled branch.
            cursor.VerifyIntegrity();
            cursor.Dispose();
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new Bar(
                    symbol,
                    record.Timestamp,
                    record.Open,
                    record.High,
                    record.Low,
                    record.Close,
                    record.Volume,
                    SourceBarResolution.Managed(record.TimeframeType),
                    record.SourceCount,
                    record.VolumeWeightedAveragePrice,
                    null,
                    priceDivisor);
            }
        }
    }

    /// <summary>
    /// Read second bars from an AMMB second-bar file. The end date is inclusive.
    /// </summary>
    public static async IAsyncEnumerable<Bar> ReadSecondBarsAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo defaultTimezone,
        ILogger? logger = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        DateTime endExclusive = CeilToMillisecond(endDate);
        using var cursor = new IntegrityCheckedFile(binaryPath);
        var metadata = NativeEngine.ProbeAmmbMetadata(binaryPath, defaultTimezone.Id);
        if (!metadata.IsValid)
            throw new InvalidDataException($"AMMB metadata probe failed for '{binaryPath}'.");
        long priceDivisor = cursor.QuantityScale;
        // Only files the probe reports as Second are accepted. Every emitted bar is stamped
        // Timeframe.Second, whatever the record's own timeframe field says.
        if (metadata.TimeframeType != NativeAmmbTimeframeType.Second)
            throw new InvalidDataException(
                $"{StringTable.LoadText953()}{binaryPath}{StringTable.LoadText948()}{metadata.TimeframeType}{StringTable.Literal84()}");

        if (startDate >= endExclusive)
        {
            logger?.LogWarning(StringTable.LoadText954(), binaryPath, startDate, endExclusive);
            yield break;
        }

        // Same split as ReadBarsAsync: wide and exact layouts are divided by their per-record
        // divisor, and the rest are used as returned.
        if (metadata.RecordType is NativeAmmbRecordType.TradeBarWide
            or NativeAmmbRecordType.TradeBarWithExactMetadata)
        {
            var records = NativeEngine.DecodeAmmbScaledBars(
                binaryPath,
                startDate,
                endExclusive,
                defaultTimezone.Id);
            // The header snapshot is compared after decoding, and the handle is closed before
            // anything is yielded.
            cursor.VerifyIntegrity();
            cursor.Dispose();
            await Task.CompletedTask;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                decimal priceDivisorDecimal = record.PriceDivisor;
                BarBidAsk? bidAsk = null;
                if (record.SourceType == NativeAmmbBarSourceType.Quote)
                    bidAsk = new(
                        record.Open / priceDivisorDecimal,
                        record.High / priceDivisorDecimal,
                        record.Low / priceDivisorDecimal,
                        record.Close / priceDivisorDecimal,
                        record.BidVolume,
                        record.AskOpen / priceDivisorDecimal,
                        record.AskHigh / priceDivisorDecimal,
                        record.AskLow / priceDivisorDecimal,
                        record.AskClose / priceDivisorDecimal,
                        record.AskVolume);
                yield return new Bar(
                    symbol,
                    record.Timestamp,
                    record.Open / priceDivisorDecimal,
                    record.High / priceDivisorDecimal,
                    record.Low / priceDivisorDecimal,
                    record.Close / priceDivisorDecimal,
                    record.Volume,
                    Timeframe.Second,
                    record.SourceCount,
                    record.VolumeWeightedAveragePrice is { } vwap
                        ? vwap / priceDivisorDecimal
                        : null,
                    bidAsk,
                    priceDivisor);
            }
        }
        else
        {
            var records = NativeEngine.DecodeAmmbBars(
                binaryPath,
                startDate,
                endExclusive,
                defaultTimezone.Id);
            cursor.VerifyIntegrity();
            cursor.Dispose();
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new Bar(
                    symbol,
                    record.Timestamp,
                    record.Open,
                    record.High,
                    record.Low,
                    record.Close,
                    record.Volume,
                    Timeframe.Second,
                    record.SourceCount,
                    record.VolumeWeightedAveragePrice,
                    null,
                    priceDivisor);
            }
        }
    }

    /// <summary>
    /// Returns the first and last dates recorded in the file's metadata, or null when
    /// the file is missing or holds no records.
    /// </summary>
    public static (System.DateTime MinDate, System.DateTime MaxDate)? GetDateRange(string binaryPath)
    {
        // Unlike the readers, a missing file is not an error here.
        if (!File.Exists(binaryPath)) return null;
        NativeAmmbMetadata metadata;
        try
        {
            // These four failure types are rewrapped as InvalidDataException with the original as
            // inner exception; other exceptions pass through.
            metadata = NativeEngine.ProbeAmmbMetadata(binaryPath, "UTC");
        }
        catch (Exception ex) when (
            ex is NativeEngineException or NotSupportedException or
                  IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(
                $"AMMB metadata probe failed for '{binaryPath}'.", ex);
        }

        if (!metadata.IsValid)
            throw new InvalidDataException($"AMMB metadata probe failed for '{binaryPath}'.");
        // An empty file gives null, but a non-empty one must carry both dates.
        if (metadata.RecordCount == 0) return null;
        if (metadata.StartDate is null || metadata.EndDate is null)
            throw new InvalidDataException(
                $"AMMB metadata probe omitted timestamps for non-empty file '{binaryPath}'.");
        // Both dates come back at midnight with DateTimeKind.Unspecified; the times of the first
        // and last records are dropped.
        return (metadata.StartDate.Value.ToDateTime(TimeOnly.MinValue),
                metadata.EndDate.Value.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>
    /// Gets the UTC timestamps of the first and last records, or null when the file is
    /// missing, empty, of an unsupported schema or unreadable.
    /// </summary>
    public static (DateTime MinUtc, DateTime MaxUtc)? GetTimestampRange(string binaryPath)
    {
        if (!File.Exists(binaryPath)) return null;
        try
        {
            // FileShare.ReadWrite allows this read while another handle has the file open for
            // writing.
            using var stream = new FileStream(binaryPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic))
                return null;
            ushort version = reader.ReadUInt16();
            // Accepts schemas 1 to 3: version 0 gives -1, which as uint is 4294967295 and fails,
            // and version 4 gives 3 and fails.
            bool supportedVersion = (uint)(version - 1) <= 2;
            if (!supportedVersion)
                return null;
            uint recordCount = reader.ReadUInt32();
            // Skips header bytes 10–13, which this parser does not use.
            reader.ReadUInt32();
            ushort timezoneByteLength = reader.ReadUInt16();
            BarType barType;
            byte[] reserved;
            // Schema 1 has no layout byte, so its last 16 header bytes are consumed as reserved
            // and the file is taken to hold trade bars.
            if (version == 1)
            {
                barType = BarType.Trade;
                reserved = reader.ReadBytes(16);
            }
            else
            {
                // Byte 16 is the layout, byte 17 is skipped and bytes 18–31 are kept as reserved.
                barType = (BarType)reader.ReadByte();
                reader.ReadByte();
                reserved = reader.ReadBytes(14);
            }

            // The identifier bytes follow the header directly, so reading them leaves the stream
            // at the first record. An unknown identifier throws InvalidDataException, which the
            // catch below rethrows instead of returning null.
            var timezone = ResolveHeaderTimezone(
                timezoneByteLength == 0
                    ? TimeZoneInfo.Utc.Id
                    : Encoding.UTF8.GetString(reader.ReadBytes(timezoneByteLength)),
                TimeZoneInfo.Utc);
            // Only schema 3 declares a record size in the first reserved UInt16. Older schemas
            // give 0 here, which makes rich-tick files unsupported.
            int declaredRecordSize = version >= 3 && reserved.Length >= 2
                ? BitConverter.ToUInt16(reserved, 0)
                : 0;

            // -1 marks a rich tick with the wrong declared size and 0 an unknown layout code; both
            // lead to null below.
            int recordSize = barType switch
            {
                BarType.Trade => TradeBarBodySize,
                BarType.Quote => QuoteBarBodySize,
                BarType.TradeTick => TradeTickBodySize,
                BarType.QuoteTick => QuoteTickBodySize,
                BarType.TradeBarWithCount => TradeBarWithCountBodySize,
                BarType.RichTradeTick or BarType.WideRichTradeTick =>
                    declaredRecordSize == RichTradeBodySize ? RichTradeBodySize : -1,
                BarType.TradeBarWide => WideTradeBarBodySize,
                BarType.WideTradeTick => WideTradeTickBodySize,
                BarType.WideQuoteTick => WideQuoteTickBodySize,
                BarType.TradeBarWithExactMetadata => ExactTradeBarBodySize,
                _ => 0
            };

            // Checked after the whole header is parsed, so a bad timezone still throws for an
            // empty file.
            if (recordCount == 0) return null;
            if (recordSize <= 0) return null;

            // Example: a 16-byte timezone identifier and 100 trade bars put the data at byte 48
            // and the last record at 48 + 99 * 28 = 2820.
            int dataStart = HeaderSize + timezoneByteLength;
            DateTime start = ReadTimestamp(stream, reader, dataStart, timezone);
            // The long multiplication keeps the offset from overflowing int. The file length is
            // not checked first, so reading past the end throws and the catch below returns null.
            DateTime end = ReadTimestamp(stream, reader, dataStart + (recordCount - 1L) * recordSize, timezone);
            return (start, end);
        }
        catch (InvalidDataException)
        {
            // Header format errors from ResolveHeaderTimezone propagate; any other failure, such
            // as a truncated file or an invalid stored date, gives null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns whether the file has a timestamp gap longer than <paramref name="maxGap"/>
    /// around the inclusive search window. Any failure is reported as no gap.
    /// </summary>
    public static bool HasTimestampGapLongerThan(
        string binaryPath,
        DateTime startUtc,
        DateTime endUtc,
        TimeSpan maxGap,
        Func<DateTime, DateTime, bool>? shouldIgnoreGap = null)
    {
        // Every exception, including bad arguments, a missing file and format errors, is reported
        // as false, so false alone does not show the data is complete.
        try
        {
            // The two-argument predicate is adapted to the TimestampGap form; a null predicate
            // ignores no gap.
            return FindTimestampGapLongerThan(
                binaryPath,
                startUtc,
                endUtc,
                maxGap,
                gap => shouldIgnoreGap?.Invoke(gap.PreviousUtc, gap.NextUtc) == true)
                .HasValue;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Streams AMMB timestamps and returns the first leading, internal or trailing gap
    /// longer than <paramref name="maxGap"/> that is not ignored. An empty window is
    /// reported as a single gap spanning the whole window.
    /// </summary>
    public static TimestampGap? FindTimestampGapLongerThan(
        string binaryPath,
        DateTime startUtc,
        DateTime endUtc,
        TimeSpan maxGap,
        Func<TimestampGap, bool>? shouldIgnoreGap = null)
    {
        // Threshold and filter travel together into each QualifyGap call.
        var policy = new GapSearchState { MinGap = maxGap, ShouldIgnoreGap = shouldIgnoreGap };
        if (string.IsNullOrWhiteSpace(binaryPath)) throw new ArgumentException("Path required.", nameof(binaryPath));
        if (!File.Exists(binaryPath)) throw new FileNotFoundException("Binary file not found.", binaryPath);
        if (policy.MinGap <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maxGap), "Must be positive.");
        // Unspecified-kind bounds are taken as UTC and local ones are converted, so both compare
        // directly with UTC record times.
        var start = NormalizeToUtc(startUtc);
        var end = NormalizeToUtc(endUtc);
        if (end <= start) throw new ArgumentOutOfRangeException(nameof(endUtc), "End must be after start.");

        using var stream = new FileStream(binaryPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new BinaryReader(stream);
        // Unlike GetTimestampRange, this parser throws on bad input instead of returning null.
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException($"Invalid AMMb magic in '{binaryPath}'.");
        ushort schemaVersion = reader.ReadUInt16();
        // Only schemas 2 and 3 pass: 0 and 1 become huge as uint, and 4 gives 2.
        if ((uint)(schemaVersion - 2) > 1)
            throw new InvalidDataException(
                $"{StringTable.GetCachedString546()}{schemaVersion}{StringTable.GetCachedString547()}");
        uint recordCount = reader.ReadUInt32();
        reader.ReadUInt32();
        ushort timezoneByteLength = reader.ReadUInt16();
        var barType = (BarType)reader.ReadByte();
        reader.ReadByte();
        byte[] reserved = reader.ReadBytes(14);
        var timezone = ResolveHeaderTimezone(
            timezoneByteLength > 0
                ? Encoding.UTF8.GetString(reader.ReadBytes(timezoneByteLength))
                : TimeZoneInfo.Utc.Id,
            TimeZoneInfo.Utc);
        int declaredRecordSize = schemaVersion >= 3 && reserved.Length >= 2
            ? BitConverter.ToUInt16(reserved, 0)
            : 0;

        // Unknown layouts, and rich ticks whose declared size is not 112, fall to the throwing
        // default arm.
        int recordSize = barType switch
        {
            BarType.Trade => TradeBarBodySize,
            BarType.Quote => QuoteBarBodySize,
            BarType.TradeTick => TradeTickBodySize,
            BarType.QuoteTick => QuoteTickBodySize,
            BarType.TradeBarWithCount => TradeBarWithCountBodySize,
            BarType.RichTradeTick or BarType.WideRichTradeTick
                when declaredRecordSize == RichTradeBodySize => RichTradeBodySize,
            BarType.TradeBarWide => WideTradeBarBodySize,
            BarType.WideTradeTick => WideTradeTickBodySize,
            BarType.WideQuoteTick => WideQuoteTickBodySize,
            BarType.TradeBarWithExactMetadata => ExactTradeBarBodySize,
            _ => throw new InvalidDataException($"Unknown AMMB type {barType}.")
        };
        int dataStart = HeaderSize + timezoneByteLength;
        bool isRichTick = barType == BarType.RichTradeTick || barType == BarType.WideRichTradeTick;

        // checked makes a huge record count throw OverflowException instead of wrapping. Example:
        // 48 + 100 * 28 = 2848 bytes expected.
        long expectedLength = checked(dataStart + (long)recordCount * recordSize);
        bool invalidLength = stream.Length != expectedLength;
        if (invalidLength)
        {
            // Only rich-tick files may be longer than the computed size, and only if the physical
            // integrity check passes; any other length mismatch throws.
            bool hasTrailer = isRichTick && stream.Length > expectedLength;
            invalidLength = !hasTrailer || !AmmbFileIntegrity.ValidatePhysicalIntegrity(binaryPath, out _);
        }
        if (invalidLength)
            throw new InvalidDataException(
                $"{StringTable.GetCachedString550()}{recordCount}{StringTable.GetCachedString551()}{expectedLength}{StringTable.GetCachedString552()}{stream.Length}{StringTable.Literal84()}");

        // A file without records reports the whole window as an EmptyWindow gap when the window is
        // longer than maxGap.
        if (recordCount == 0)
            return QualifyGap(new TimestampGap(start, end, TimestampGapKind.EmptyWindow), ref policy);

        // Binary search skips the records before the window; it depends on timestamps being in
        // ascending order.
        long index = FindFirstIndexAtOrAfter(stream, reader, dataStart, recordSize, recordCount, timezone, start);
        DateTime? previous = null;
        for (; index < recordCount; index++)
        {
            // Each record costs one seek and two Int32 reads; nothing is buffered between records.
            DateTime current = ReadTimestamp(stream, reader, dataStart + index * recordSize, timezone);
            // A record stamped exactly at end still counts as inside the window.
            if (current > end)
                break;
            if (previous.HasValue)
            {
                // A timestamp earlier than its predecessor is a format error, not a gap.
                if (current < previous.Value)
                    throw new InvalidDataException(string.Concat(
                        StringTable.GetCachedString553(),
                        current.ToString(StringTable.GetCachedString522()),
                        StringTable.Literal84()));
                // Example: with maxGap 5 minutes, records at 09:30 and 09:36 UTC give a 6-minute
                // Internal gap, which is returned unless the filter ignores it; an ignored gap
                // lets the scan go on.
                var internalGap = QualifyGap(new TimestampGap(previous.Value, current, TimestampGapKind.Internal), ref policy);
                if (internalGap.HasValue)
                    return internalGap;
            }
            else if (current >= start)
            {
                // The first in-window record is measured from the window start, giving a Leading
                // gap.
                var leading = QualifyGap(new TimestampGap(start, current, TimestampGapKind.Leading), ref policy);
                if (leading.HasValue)
                    return leading;
            }
            previous = current;
        }

        // The last in-window record is measured up to end as a Trailing gap; if no record fell in
        // the window, the whole window is an EmptyWindow gap.
        return previous.HasValue
            ? QualifyGap(new TimestampGap(previous.Value, end, TimestampGapKind.Trailing), ref policy)
            : QualifyGap(new TimestampGap(start, end, TimestampGapKind.EmptyWindow), ref policy);
    }

    /// <summary>
    /// Both bounds are UTC; for Leading, Trailing and EmptyWindow gaps at least one bound is a
    /// window edge rather than a record time.
    /// </summary>
    public readonly record struct TimestampGap(DateTime PreviousUtc, DateTime NextUtc, TimestampGapKind Kind)
    {
        public TimeSpan Duration => NextUtc - PreviousUtc;
    }
    // The last four are the kinds that the live service's gap classifier tells apart; no reader
    // here produces them.
    public enum TimestampGapKind { Leading, Internal, Trailing, EmptyWindow, MissingFile, LongerThanThreshold, MissingPriorExpectedBar, GridCrossingLowerBound, CrossesExpectedBar }

    /// <summary>
    /// A gap qualifies only if it is strictly longer than MinGap, so a gap of exactly maxGap is not
    /// reported. The filter only sees gaps that already passed the length test.
    /// </summary>
    private static TimestampGap? QualifyGap(TimestampGap gap, ref GapSearchState policy)
        => gap.Duration > policy.MinGap && policy.ShouldIgnoreGap?.Invoke(gap) != true ? gap : null;

    private static long FindFirstIndexAtOrAfter(
        Stream stream, BinaryReader reader, long dataStart, int recordSize, uint recordCount,
        TimeZoneInfo timezone, DateTime target)
    {
        // Lower-bound search over [0, recordCount): returns the first index whose time is at or
        // after target, or recordCount if none is. Example: times 1, 3, 5 with target 4 give index
        // 2.
        long low = 0;
        long high = recordCount;
        while (low < high)
        {
            // Writing the midpoint this way keeps low + high from overflowing.
            long middle = low + (high - low) / 2;
            if (ReadTimestamp(stream, reader, dataStart + middle * recordSize, timezone) < target)
                low = middle + 1;
            else
                high = middle;
        }
        return low;
    }

    private static DateTime ReadTimestamp(
        Stream stream, BinaryReader reader, long offset, TimeZoneInfo timezone)
    {
        // An absolute seek, so records can be read in any order, as the binary search needs.
        _ = stream.Seek(offset, SeekOrigin.Begin);
        int date = reader.ReadInt32();
        int milliseconds = reader.ReadInt32();
        return ToUtc(date, milliseconds, timezone);
    }

    /// <summary>
    /// Applied to caller-supplied bounds; record times come from ToUtc instead.
    /// </summary>
    private static DateTime NormalizeToUtc(DateTime value)
    {
        DateTime normalized = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        return normalized;
    }

    /// <summary>
    /// Runs the same physical integrity check that FindTimestampGapLongerThan uses to accept
    /// oversized rich-tick files.
    /// </summary>
    public static bool IsValidBinaryFile(string binaryPath)
        => AmmbFileIntegrity.ValidatePhysicalIntegrity(binaryPath, out _);
    public static string GetBinaryPath(
        string dataFolder,
        Symbol symbol,
        string? marketFolderOverride = null)
    {
        string assetClassFolder = GetAssetClassFolder(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetClassFolder, symbol, marketFolderOverride);
        string sanitizedSymbol = GetFileNameStem(symbol);
        // The default bar file lives in the market's "monthly" folder.
        var segments = new[] { dataFolder, assetClassFolder, marketFolder,
            "monthly", sanitizedSymbol + ".ammb" };
        return Path.Combine(segments);
    }

    /// <summary>
    /// Returns the path of the source bar file for a timeframe; each timeframe lives in
    /// its own folder beside the other bar files of the market.
    /// </summary>
    public static string GetSourceBarBinaryPath(
        string dataFolder,
        Symbol symbol,
        Timeframe timeframe,
        string? marketFolderOverride = null)
    {
        string assetClassFolder = GetAssetClassFolder(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetClassFolder, symbol, marketFolderOverride);
        string sanitizedSymbol = GetFileNameStem(symbol);
        return Path.Combine(dataFolder, assetClassFolder, marketFolder,
            SourceBarResolution.Folder(timeframe), sanitizedSymbol + ".ammb");
    }
    /// <summary>
    /// Passes timeframe as the expected one, so a file that stores a different timeframe throws.
    /// </summary>
    public static IAsyncEnumerable<Bar> ReadSourceBarsAsync(
        Symbol symbol,
        string path,
        Timeframe timeframe,
        DateTime start,
        DateTime end,
        TimeZoneInfo timezone,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
        => ReadBarsAsync(symbol, path, start, end, timezone, timeframe,
            logger, cancellationToken);

    public static string GetDailyBinaryPath(
        string dataFolder,
        Symbol symbol,
        string? marketFolderOverride = null)
    {
        string assetClassFolder = GetAssetClassFolder(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetClassFolder, symbol, marketFolderOverride);
        string sanitizedSymbol = GetFileNameStem(symbol);
        var segments = new[] { dataFolder, assetClassFolder, marketFolder,
            "daily", sanitizedSymbol + ".ammb" };
        return Path.Combine(segments);
    }

    /// <summary>
    /// Returns the path to the tick binary file for a symbol.
    /// </summary>
    public static string GetTickBinaryPath(
        string dataFolder,
        Symbol symbol,
        string? marketFolderOverride = null)
    {
        string assetClassFolder = GetAssetClassFolder(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetClassFolder, symbol, marketFolderOverride);
        string sanitizedSymbol = GetFileNameStem(symbol);
        // The tick reader's market-folder test looks two directories above this path, which is the
        // market folder built here.
        var segments = new[] { dataFolder, assetClassFolder, marketFolder,
            "tick", sanitizedSymbol + ".ammb" };
        return Path.Combine(segments);
    }

    /// <summary>
    /// Returns the path to the second-based bar binary file for a symbol.
    /// </summary>
    public static string GetSecondBinaryPath(
        string dataFolder,
        Symbol symbol,
        string? marketFolderOverride = null)
    {
        string assetClassFolder = GetAssetClassFolder(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetClassFolder, symbol, marketFolderOverride);
        string sanitizedSymbol = GetFileNameStem(symbol);
        var segments = new[] { dataFolder, assetClassFolder, marketFolder,
            "second", sanitizedSymbol + ".ammb" };
        return Path.Combine(segments);
    }

    /// <summary>Read daily bars from binary.</summary>
    public static IAsyncEnumerable<Bar> ReadDailyBarsAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo defaultTimezone,
        ILogger? logger = null,
        CancellationToken cancellationToken = default) =>
        ReadSourceBarsAsync(symbol, binaryPath, Timeframe.Daily,
            startDate, endDate, defaultTimezone, logger, cancellationToken);

    /// <summary>
    /// Read tick records from a binary tick file. The end date is inclusive.
    /// </summary>
    public static async IAsyncEnumerable<Tick> ReadTicksAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo defaultTimezone,
        ILogger? logger = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The inclusive end becomes an exclusive one before delegating; the start is passed as
        // given and normalized in the core.
        DateTime endExclusive = CeilToMillisecond(endDate);
        var ticks = ReadTicksExactCoreAsync(
            symbol,
            binaryPath,
            startDate,
            endExclusive,
            defaultTimezone,
            logger,
            cancellationToken);
        await foreach (Tick tick in ticks.WithCancellation(cancellationToken))
            yield return tick;
    }

    private static DateTime CeilToMillisecond(DateTime value)
    {
        // Turns an inclusive end into the next millisecond boundary, used as an exclusive bound.
        long remainder = value.Ticks % TimeSpan.TicksPerMillisecond;
        // On an exact millisecond the remainder is 0, so a whole millisecond is added:
        // 10:00:00.000 becomes 10:00:00.001 and a record at 10:00:00.000 is kept. 10:00:00.0005,
        // which is 5,000 ticks over, also becomes 10:00:00.001.
        long increment = TimeSpan.TicksPerMillisecond - remainder;
        // Stops the step from going past DateTime.MaxValue, which AddTicks would reject.
        if (value.Ticks > DateTime.MaxValue.Ticks - increment)
            throw new ArgumentOutOfRangeException(nameof(value), StringTable.GetCachedString558());
        return value.AddTicks(increment);
    }

    /// <summary>
    /// Read tick records between an inclusive start and an exclusive end.
    /// </summary>
    public static IAsyncEnumerable<Tick> ReadTicksExactAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        TimeZoneInfo defaultTimezone,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
        => ReadTicksExactCoreAsync(symbol, binaryPath, startUtc, endExclusiveUtc,
            defaultTimezone, logger, cancellationToken);

    private static async IAsyncEnumerable<Tick> ReadTicksExactCoreAsync(
        Symbol symbol,
        string binaryPath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        TimeZoneInfo defaultTimezone,
        ILogger? logger,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Records requested per native batch; an empty batch ends the stream.
        const int readBatchRecords = 65_536;
        // Completes synchronously, so opening the file happens within the first MoveNextAsync
        // call.
        await Task.CompletedTask;
        // Here the scale serves as the size scale of every tick and decides the option trade-id
        // fallback.
        using var cursor = new IntegrityCheckedFile(binaryPath);
        long priceDivisor = cursor.QuantityScale;
        NativeEngine.AmmbTickReader tickReader;
        try
        {
            tickReader = NativeEngine.OpenAmmbTickReader(
                binaryPath,
                NormalizeToUtc(startUtc),
                NormalizeToUtc(endExclusiveUtc),
                defaultTimezone.Id,
                readBatchRecords);
        }
        catch (NotSupportedException ex)
        {
            // A file the native reader cannot handle is logged with its path, and the exception is
            // then rethrown.
            logger?.LogError(ex, StringTable.LoadText955(), binaryPath);
            throw;
        }

        using (tickReader)
        {
            // Either the symbol's market or the name of the folder two levels above the file,
            // which is the market folder in the tick path layout, turns on the intraday
            // price-eligibility rewrite for every yielded tick.
            bool usTrd1RicIsFirmA = symbol.Market == Market.USFirmA ||
                               string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(binaryPath)))
                                         , "trd 1 ric", StringComparison.OrdinalIgnoreCase);
            // Checked after the native reader has opened the file and before any batch is read;
            // the handle is released straight after.
            cursor.VerifyIntegrity();
            cursor.Dispose();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                NativeAmmbTickRecord[] batch = tickReader.ReadNext();
                if (batch.Length == 0)
                    yield break;
                foreach (NativeAmmbTickRecord record in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Tick tick;
                    // Every tick type other than Quote becomes a trade tick.
                    if (record.TickType != NativeAmmbTickType.Quote)
                    {
                        // The sequence number becomes the trade id only for options whose file
                        // scale is 1,000,000,000 and when no id is stored. Example: sequence 42
                        // becomes "42" in invariant culture. The aggressor is applied after the
                        // tick is built.
                        tick = ApplyAggressor(Tick.Trade(
                            symbol: symbol,
                            timestamp: record.Timestamp,
                            price: record.Price,
                            size: record.Size,
                            tradeConditions: record.TradeConditions,
                            tradeCorrection: record.TradeCorrection,
                            tradeExchange: record.TradeExchange,
                            tradeId: record.TradeId ?? (symbol.AssetClass == AssetClass.Option &&
                                                        priceDivisor == 1_000_000_000 &&
                                                        record.TradeSequenceNumber is { } sequenceNumber
                                ? sequenceNumber.ToString(CultureInfo.InvariantCulture)
                                : null),
                            tradeSequenceNumber: record.TradeSequenceNumber,
                            sipTimestampNanoseconds: record.SipTimestampNanoseconds,
                            participantTimestampNanoseconds: record.ParticipantTimestampNanoseconds,
                            trfTimestampNanoseconds: record.TrfTimestampNanoseconds,
                            updatesHighLow: record.UpdatesHighLow,
                            updatesOpenClose: record.UpdatesOpenClose,
                            updatesVolume: record.UpdatesVolume,
                            sizeScale: priceDivisor),
                            record.AggressorCode);
                    }
                    else
                    {
                        // Quotes keep bid, ask and both sizes, with the file scale as size scale.
                        tick = Tick.FromRecordedQuote(
                            symbol,
                            record.Timestamp,
                            record.Bid,
                            record.Ask,
                            record.BidSize,
                            record.AskSize,
                            sizeScale: priceDivisor);
                    }
                    yield return usTrd1RicIsFirmA ? MassiveTradeUpdateRules.WithIntradayPriceEligibility(tick) : tick;
                }
            }
        }
    }

    /// <summary>
    /// A zero code leaves the tick as built; any other code is decoded by RichTradeTickFlags.
    /// </summary>
    private static Tick ApplyAggressor(Tick tick, int aggressorCode)
    {
        if (aggressorCode != 0)
            return tick.WithAggressor(RichTradeTickFlags.DecodeAggressorCode(aggressorCode));
        return tick;
    }

    private static string GetFileNameStem(Symbol symbol)
        => DataPathResolver.GetFileNameStem(symbol.Ticker, symbol.AssetClass);

    /// <summary>
    /// Only schema 2 headers have bytes 18–31 read as NUL-padded ASCII and parsed as a data basis.
    /// A basis that fails to parse but starts with any of three known prefixes is an error, not a
    /// fallback.
    /// </summary>
    private static long ReadQuantityScale(ReadOnlySpan<byte> header)
    {
        bool parsed = false;
        long scale = 1;
        // Bytes 4–5 of 2 and 0 are schema version 2 in little-endian order.
        if (header[4] == 2 && header[5] == 0)
        {
            string dataBasis = Encoding.ASCII.GetString(header.Slice(18)).TrimEnd('\0');
            parsed = CryptoDataPaths.TryParseDataBasis(dataBasis, out _, out scale);
            if (!parsed && (dataBasis.StartsWith(StringTable.GetCachedString559(), StringComparison.Ordinal)
                            || dataBasis.StartsWith(StringTable.GetCachedString560(), StringComparison.Ordinal)
                            || dataBasis.StartsWith(StringTable.GetCachedString561(), StringComparison.Ordinal)))
                throw new InvalidDataException(StringTable.GetCachedString562());
        }

        // Layout codes 7 and 8, WideTradeTick and WideQuoteTick, pass: 7 - 7 = 0 and 8 - 7 = 1,
        // while lower codes wrap to large uints. These wide ticks must have a parsed basis.
        bool isWideTick = (uint)(header[16] - 7) <= 1;
        if (isWideTick)
        {
            if (!parsed)
                throw new InvalidDataException(StringTable.GetCachedString563());
            return scale;
        }

        // All other layouts use AmmbQuantityEncoding.ReadMassiveScale when no basis was parsed.
        return parsed ? scale : AmmbQuantityEncoding.ReadMassiveScale(header);
    }

    /// <summary>
    /// Asset classes not listed share one default folder name.
    /// </summary>
    private static string GetAssetClassFolder(AssetClass assetClass)
    {
        return assetClass switch
        {
            AssetClass.Equity => StringTable.Literal320(),
            AssetClass.Crypto => StringTable.Literal321(),
            AssetClass.Forex => StringTable.Literal322(),
            AssetClass.Option => StringTable.Literal88(),
            AssetClass.Future => StringTable.Literal89(),
            AssetClass.Index => StringTable.Literal323(),
            _ => StringTable.Literal324()
        };
    }

    /// <summary>
    /// A non-blank override wins after trimming, so " us " becomes "us". US equities use a
    /// feed-specific resolver, three other markets map to fixed names, and any remaining market
    /// uses its enum name in lower case, so Market.USA for a non-equity symbol gives "usa".
    /// </summary>
    private static string ResolveMarketFolder(
        string dataFolder,
        string assetClassFolder,
        Symbol symbol,
        string? marketFolderOverride)
    {
        if (!string.IsNullOrWhiteSpace(marketFolderOverride))
            return marketFolderOverride.Trim();
        if (symbol.Market == Market.USA && symbol.AssetClass == AssetClass.Equity)
            return AlpacaStockFeeds.ResolveMarketFolder(dataFolder, null, null);
        if (symbol.Market == Market.Coinbase)
            return StringTable.Literal104();
        if (symbol.Market == Market.Cme)
            return StringTable.Literal105();
        if (symbol.Market == Market.Binance)
            return StringTable.GetCachedString564();
        return symbol.Market.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Example: date 20240315 with 34,200,000 ms gives 2024-03-15 09:30 local time, which a non-UTC
    /// zone then converts to UTC.
    /// </summary>
    private static DateTime ToUtc(int date, int milliseconds, TimeZoneInfo timezone)
    {
        // Impossible date parts make the DateTime constructor throw ArgumentOutOfRangeException.
        var local = new DateTime(date / 10000, date / 100 % 100, date % 100, 0, 0, 0, DateTimeKind.Unspecified)
            .AddMilliseconds(milliseconds);
        // The UTC zone skips conversion and only sets the kind; for other zones ConvertTimeToUtc
        // throws ArgumentException for a local time that falls in a clock-change gap.
        if (timezone.Id == TimeZoneInfo.Utc.Id)
            return DateTime.SpecifyKind(local, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeToUtc(local, timezone);
    }

    /// <summary>
    /// Blank identifiers use the fallback, and "UTC" in any letter case maps to TimeZoneInfo.Utc
    /// without a system lookup. An unknown or corrupt zone becomes InvalidDataException with the
    /// original as inner exception.
    /// </summary>
    private static TimeZoneInfo ResolveHeaderTimezone(string timezoneId, TimeZoneInfo fallback)
    {
        if (string.IsNullOrWhiteSpace(timezoneId))
            return fallback;
        if (string.Equals(timezoneId, "UTC", StringComparison.OrdinalIgnoreCase))
            return TimeZoneInfo.Utc;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new InvalidDataException(
                StringTable.GetCachedString450() + timezoneId + StringTable.GetCachedString370(), ex);
        }
    }

    /// <summary>
    /// Keeps the file open from construction until disposal and records the header plus timezone
    /// identifier, so a later re-read can detect a header that differs between open and decode.
    /// </summary>
    private sealed class IntegrityCheckedFile : IDisposable
    {
        private readonly string path;
        private readonly FileStream stream;
        private readonly byte[] declaredHeader;
        private readonly long quantityScale;

        public long QuantityScale => quantityScale;
        public IntegrityCheckedFile(string path)
        {
            this.path = path;
            stream = AmmbFileIntegrity.OpenFileWithRetry(path, FileShare.Read);
            // If reading the header or deriving the scale fails, the stream is disposed before
            // rethrowing, so no handle stays open.
            try
            {
                declaredHeader = ReadDeclaredHeader(stream);
                quantityScale = ReadQuantityScale(declaredHeader.AsSpan(0, HeaderSize));
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Opens a second stream that allows readers, writers and deletion, re-reads the same span
        /// and throws if any byte differs. Only the header and identifier are compared, not the
        /// record data.
        /// </summary>
        public void VerifyIntegrity()
        {
            using var verification = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (!declaredHeader.AsSpan().SequenceEqual(ReadDeclaredHeader(verification)))
                throw new InvalidDataException(
                    $"AMMB '{path}' changed its physical FNV-1a64 contract while mapped.");
        }
        /// <summary>
        /// Reads exactly 32 header bytes, then the number of identifier bytes given in bytes 14–15,
        /// into one array. A file shorter than that throws InvalidDataException wrapping
        /// EndOfStreamException.
        /// </summary>
        private static byte[] ReadDeclaredHeader(Stream stream)
        {
            byte[] header = new byte[HeaderSize];
            ushort timezoneByteLength;
            try
            {
                stream.ReadExactly(header);
                timezoneByteLength = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(14, 2));
                byte[] declared = new byte[HeaderSize + timezoneByteLength];
                header.CopyTo(declared, 0);
                stream.ReadExactly(declared.AsSpan(HeaderSize));
                return declared;
            }
            catch (EndOfStreamException ex)
            {
                throw new InvalidDataException("AMMB schema version 2 is truncated.", ex);
            }
        }
        public void Dispose() => stream.Dispose();
    }

    /// <summary>
    /// Passed by ref into QualifyGap; holds the threshold and optional filter for a single search.
    /// </summary>
    private struct GapSearchState
    {
        public TimeSpan MinGap;
        public Func<TimestampGap, bool>? ShouldIgnoreGap;
    }
}
