using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using WELVORO.Core;

namespace WELVORO.Data.Loading;

/// <summary>Header-only .ammb reader; the fixed header is 32 bytes, little-endian.</summary>
public static partial class AmmbHeaderReader {
  public const int HeaderSize = 32;
  private static ReadOnlySpan<byte> Magic => "AMMB"u8;

  /// <summary>Reads and validates the header without throwing on missing files or file access failures.</summary>
  public static bool TryRead(string path, out AmmbHeader? header, out string? failureReason) {
    header = null;
    failureReason = null;
    if (string.IsNullOrWhiteSpace(path)) { failureReason = "no path given"; return false; }
    // File.Exists also returns false for paths the caller cannot access, so those report "file not
    // found" too.
    if (!File.Exists(path)) { failureReason = "file not found"; return false; }
    try {
      using SafeFileHandle handle = OpenRead(path);
      return TryRead(handle, out header, out failureReason);
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      failureReason = e.Message;
      return false;
    }
  }

  public static AmmbHeader Read(string path) =>
    TryRead(path, out AmmbHeader? header, out string? failureReason)
      ? header!
      : throw new InvalidDataException($"{path}: {failureReason}");

  /// <summary>Opens a read handle that still lets others read, write and delete the file.</summary>
  public static SafeFileHandle OpenRead(string path) {
    // The share flags let other handles keep writing to, or delete, the file while this handle
    // stays open.
    return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
  }

  /// <summary>
  /// Fixed record size per record type:
  ///   Trade 28, Quote 48, TradeTick 20, QuoteTick 28, TradeBarWithCount 40, TradeBarWide 48,
  ///   WideTradeTick 32, WideQuoteTick 40, TradeBarWithExactMetadata 72.
  /// RichTradeTick and WideRichTradeTick accept only a declared size of 112; anything else yields 0, as do unknown types.
  /// </summary>
  public static int ResolveRecordSize(BinaryBarReader.BarType recordType, ushort declaredRecordSize = 0) {
    int size;
    switch (recordType) {
      case BinaryBarReader.BarType.Trade: size = 28; break;
      case BinaryBarReader.BarType.Quote: size = 48; break;
      case BinaryBarReader.BarType.TradeTick: size = 20; break;
      case BinaryBarReader.BarType.QuoteTick: size = 28; break;
      case BinaryBarReader.BarType.TradeBarWithCount: size = 40; break;
      case BinaryBarReader.BarType.RichTradeTick:
      // Rich tick types have no fixed size here. 0 tells callers the record size is unusable.
      case BinaryBarReader.BarType.WideRichTradeTick: size = declaredRecordSize == 112 ? 112 : 0; break;
      case BinaryBarReader.BarType.TradeBarWide: size = 48; break;
      case BinaryBarReader.BarType.WideTradeTick: size = 32; break;
      case BinaryBarReader.BarType.WideQuoteTick: size = 40; break;
      case BinaryBarReader.BarType.TradeBarWithExactMetadata: size = 72; break;
      default: size = 0; break;
    }
    return size;
  }

  public static TimeZoneInfo ResolveTimeZone(string? timezoneId) {
    // Null, blank and "UTC" in any case map to UTC without a system lookup.
    if (string.IsNullOrWhiteSpace(timezoneId)) return TimeZoneInfo.Utc;
    if (string.Equals(timezoneId, "UTC", StringComparison.OrdinalIgnoreCase)) return TimeZoneInfo.Utc;
    try { return TimeZoneInfo.FindSystemTimeZoneById(timezoneId); }
    catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) {
      // The id comes from file data, so a bad id is reported as invalid data.
      throw new InvalidDataException($"unknown timezone id in header: {timezoneId}", e);
    }
  }

  public static int ReadRecordDate(SafeFileHandle handle, AmmbHeader header, long index) {
    // The yyyyMMdd date is the first 4 bytes of every record.
    Span<byte> b = stackalloc byte[4];
    ReadAtFully(handle, b, RecordOffset(header, index));
    return BinaryPrimitives.ReadInt32LittleEndian(b);
  }

  /// <summary>Record UTC instant from its yyyyMMdd date and in-day ms.</summary>
  public static DateTime ReadRecordTimestampUtc(SafeFileHandle handle, AmmbHeader header, long index, TimeZoneInfo timezone) {
    Span<byte> b = stackalloc byte[8];
    ReadAtFully(handle, b, RecordOffset(header, index));
    return ToUtc(
        dateYmd: BinaryPrimitives.ReadInt32LittleEndian(b),
        msFromMidnight: BinaryPrimitives.ReadInt32LittleEndian(b[4..]),
        timezone: timezone);
  }

  /// <summary>First/last record timestamps as UTC, or null when the dataset has no records. O(1): two header-anchored record reads.</summary>
  public static (DateTime FirstUtc, DateTime LastUtc)? ReadFirstLastTimestampsUtc(SafeFileHandle handle, AmmbHeader header) {
    // Returns early because an empty dataset would make the last index -1.
    if (header.RecordCount == 0) return null;
    TimeZoneInfo timezone = ResolveTimeZone(header.TimezoneId);
    return (ReadRecordTimestampUtc(handle, header, 0, timezone),
        ReadRecordTimestampUtc(handle, header, header.RecordCount - 1, timezone));
  }

  /// <summary>Record count whose UTC instant lies in [fromUtc, toUtcExclusive): O(log n) binary search on the time-sorted record span, header-anchored reads only.</summary>
  public static long CountRecordsInRange(SafeFileHandle handle, AmmbHeader header, DateTime fromUtc, DateTime toUtcExclusive) {
    // An empty or reversed range returns 0 without any record reads.
    if (toUtcExclusive <= fromUtc || header.RecordCount == 0) return 0;
    TimeZoneInfo timezone = ResolveTimeZone(header.TimezoneId);
    (long from, long to) = LowerBoundUtc(handle, header, timezone, fromUtc, toUtcExclusive);
    // Both bounds come from the same monotone search and toUtcExclusive > fromUtc here, so to >=
    // from and the count is never negative.
    return to - from;
  }

  /// <summary>
  /// One binary-search pass over the time-ordered records: the record count in [fromUtc, toUtcExclusive) plus the first/last
  /// record timestamps inside it as UTC (null for an empty span). Header-anchored reads only.
  /// </summary>
  public static (long Count, DateTime? FirstUtc, DateTime? LastUtc) ReadRecordRange(SafeFileHandle handle, AmmbHeader header, DateTime fromUtc, DateTime toUtcExclusive) {
    if (toUtcExclusive <= fromUtc || header.RecordCount == 0) return (0, null, null);
    TimeZoneInfo timezone = ResolveTimeZone(header.TimezoneId);
    (long from, long to) = LowerBoundUtc(handle, header, timezone, fromUtc, toUtcExclusive);
    // to - 1 is the last record inside the range, and it exists only when from != to.
    return from == to ? (0, null, null) : (to - from, ReadRecordTimestampUtc(handle, header, from, timezone), ReadRecordTimestampUtc(handle, header, to - 1, timezone));
  }

  /// <summary>Half-open record span holding the UTC instants of [fromUtc, toUtcExclusive) via lower-bound binary searches.</summary>
  private static (long From, long ToExclusive) LowerBoundUtc(SafeFileHandle handle, AmmbHeader header, TimeZoneInfo timezone, DateTime fromUtc, DateTime toUtcExclusive) =>
    (LowerBoundUtc(handle, header, timezone, AsUtc(fromUtc)), LowerBoundUtc(handle, header, timezone, AsUtc(toUtcExclusive)));

  /// <summary>
  /// Distinct raw .ammb record dates across the dataset, in record order.
  /// Gallops and binary-searches the run boundaries because records are sorted by date.
  /// </summary>
  public static IReadOnlyList<DateOnly> ReadDistinctRecordDates(SafeFileHandle handle, AmmbHeader header, CancellationToken cancellationToken = default) =>
    ReadDistinctRecordDates(
      header,
      index => ReadRecordDate(handle, header, index),
      cancellationToken);

  /// <summary>Distinct record dates as seen in <paramref name="dateTimezone"/>; a zone with the header zone's rules reuses the raw record dates.</summary>
  public static IReadOnlyList<DateOnly> ReadDistinctRecordDates(SafeFileHandle handle, AmmbHeader header, TimeZoneInfo dateTimezone, CancellationToken cancellationToken) {
    TimeZoneInfo headerTimezone = ResolveTimeZone(header.TimezoneId);
    // Zones with identical rules give the same local dates as the raw record dates, so the
    // per-record UTC conversion is skipped.
    if (headerTimezone.HasSameRules(dateTimezone)) return ReadDistinctRecordDates(handle, header, cancellationToken);
    return ReadDistinctRecordDates(
      header,
      index => {
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ReadRecordTimestampUtc(handle, header, index, headerTimezone), dateTimezone);
        // Re-encodes the local date as yyyy*10000 + MM*100 + dd, so the shared run search compares
        // the same integer form as the raw path.
        return local.Year * 10000 + local.Month * 100 + local.Day;
      },
      cancellationToken);
  }

  private static IReadOnlyList<DateOnly> ReadDistinctRecordDates(
      AmmbHeader header,
      Func<long, int> readOrigin,
      CancellationToken cancellationToken) {
    var result = new List<DateOnly>();
    long recordCount = header.RecordCount;
    long index = 0;
    while (index < recordCount) {
      // Cancellation is checked once per date run, not per record read.
      cancellationToken.ThrowIfCancellationRequested();
      int originYmd = readOrigin(index);
      result.Add(DecodeDate(originYmd));
      long low = index;
      long step = 1;
      long high = index + 1;
      // Galloping probe: the step doubles from the run start, so a run starting at index 10 checks
      // 11, 12, 14, 18, 26 and so on. This relies on dates never decreasing, and <= keeps equal
      // dates inside the current run.
      while (high < recordCount && readOrigin(high) <= originYmd) {
        low = high;
        step *= 2;
        high = index + step;
      }
      // index + step can overshoot the end, so the upper bound is clamped before the binary
      // search.
      if (high > recordCount) high = recordCount;
      // Invariant: low holds the run's date and high is either past the run or equals recordCount.
      // The search ends with high at the first index of the next run.
      while (low + 1 < high) {
        long middle = low + (high - low) / 2;
        if (readOrigin(middle) <= originYmd) low = middle;
        else high = middle;
      }
      index = high;
    }
    return result;
  }

  /// <summary>Header date + in-day ms -> UTC instant. UTC ids pass through; other ids resolve as wall-clock in that zone.</summary>
  public static DateTime ToUtc(int dateYmd, int msFromMidnight, TimeZoneInfo timezone) {
    DateOnly date = DecodeDate(dateYmd);
    // msFromMidnight is added rather than checked, so values of 86,400,000 or more roll into later
    // days and negative values roll back.
    DateTime unspecified = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified).AddMilliseconds(msFromMidnight);
    return timezone.Id == TimeZoneInfo.Utc.Id
        ? DateTime.SpecifyKind(unspecified, DateTimeKind.Utc)
        : TimeZoneInfo.ConvertTimeToUtc(unspecified, timezone);
  }

  /// <summary>
  /// yyyyMMdd -> DateOnly with validation; invalid parts throw InvalidDataException (data corruption, not an API caller bug).
  /// </summary>
  private static DateOnly DecodeDate(int dateYmd) {
    int year = dateYmd / 10000, month = dateYmd / 100 % 100, day = dateYmd % 100;
    // Year and month are validated before DaysInMonth runs, because that call throws
    // ArgumentOutOfRangeException for out-of-range values. Negative inputs fail the year check.
    bool valid = year >= 1 && year <= 9999;
    if (valid && (month < 1 || month > 12)) valid = false;
    if (valid && (day < 1 || day > DateTime.DaysInMonth(year, month))) valid = false;
    if (!valid) throw new InvalidDataException($"invalid yyyyMMdd in record header: {dateYmd}");
    return new DateOnly(year, month, day);
  }

  /// <summary>Earliest index whose UTC instant >= <paramref name="fromUtc"/> (binary search over the time-sorted span); record count when all records are earlier.</summary>
  private static long LowerBoundUtc(SafeFileHandle handle, AmmbHeader header, TimeZoneInfo timezone, DateTime fromUtc) {
    // Half-open search; the result lies in [0, RecordCount]. Records must be sorted by UTC
    // instant, not only by date.
    long low = 0, high = header.RecordCount;
    while (low < high) {
      long mid = low + (high - low) / 2;
      if (ReadRecordTimestampUtc(handle, header, mid, timezone) < fromUtc) low = mid + 1; else high = mid;
    }
    return low;
  }

  private static long RecordOffset(AmmbHeader header, long index) {
    // Every record read passes through this check, so index -1 on an empty dataset throws instead
    // of reading the header.
    if (index < 0 || index >= header.RecordCount)
      throw new ArgumentOutOfRangeException(nameof(index), $"{index} outside [0,{header.RecordCount - 1}]");
    // Example: DataOffset 64, RecordSize 28, index 3 gives byte offset 148.
    return header.DataOffset + (index * header.RecordSize);
  }

  private static void ReadAtFully(SafeFileHandle handle, Span<byte> destination, long offset) {
    int total = 0;
    while (total < destination.Length) {
      // RandomAccess.Read may return fewer bytes than requested, so the loop keeps reading. A
      // return of 0 means end of file.
      int read = RandomAccess.Read(handle, destination[total..], offset + total);
      if (read <= 0) throw new InvalidDataException($"hit EOF while reading at {offset}");
      total += read;
    }
  }

  /// <summary>Normalizes to UTC: Local values convert, Unspecified values are taken as UTC.</summary>
  private static DateTime AsUtc(DateTime value) => value.Kind switch {
    DateTimeKind.Utc => value,
    DateTimeKind.Local => value.ToUniversalTime(),
    _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
  };

  /// <summary>Reads the stream header at the current position; a seekable stream must hold the full fixed header.</summary>
  public static AmmbStreamHeader ReadStreamHeader(BinaryReader reader) {
    ArgumentNullException.ThrowIfNull(reader, nameof(reader));
    byte[] magic = reader.ReadBytes(4);
    if (magic.Length < 4) throw new InvalidDataException("truncated .ammb header before magic");
    // 28 is the fixed header minus the 4 magic bytes. Non-seekable streams skip this check and
    // rely on the per-read length checks below.
    if (!magic.AsSpan().SequenceEqual(Magic) || (reader.BaseStream.CanSeek && reader.BaseStream.Length - reader.BaseStream.Position < 28))
      throw new InvalidDataException("file does not start with AMMB magic");
    ushort version = reader.ReadUInt16();
    if (version != 1 && version != 2 && version != 3) throw new InvalidDataException($"unknown AMMB version {version}");
    uint recordCount = reader.ReadUInt32();
    uint recordSize = reader.ReadUInt32();
    ushort securityIdLength = reader.ReadUInt16();
    byte recordType;
    byte? timeframe;
    byte[] reserved;
    // Version 1 has no type or timeframe bytes. Later versions take two of the 16 reserved bytes,
    // so both layouts total 4+2+4+4+2+16 = 32 bytes.
    if (version == 1) {
      recordType = 0;
      timeframe = null;
      reserved = reader.ReadBytes(16);
      if (reserved.Length != 16) throw new InvalidDataException("truncated .ammb reserved bytes");
    } else {
      recordType = reader.ReadByte();
      timeframe = reader.ReadByte();
      reserved = reader.ReadBytes(14);
      if (reserved.Length != 14) throw new InvalidDataException("truncated .ammb reserved bytes");
    }

    byte[] securityIdBytes = securityIdLength > 0 ? reader.ReadBytes(securityIdLength) : [];
    if (securityIdBytes.Length != securityIdLength) throw new InvalidDataException("header truncated: SecurityId bytes are incomplete");
    // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
    string securityId = securityIdLength > 0 ? Encoding.UTF8.GetString(securityIdBytes) : string.Empty;
    return new AmmbStreamHeader(version, recordCount, recordSize, securityIdLength, recordType, timeframe, reserved, securityId);
  }

  /// <summary>Expected total file length of the dataset.</summary>
  public static long ReadExpectedFileLength(SafeFileHandle handle, AmmbHeader header) =>
      ReadFileLength(handle, header, header.RecordCount).Value;

  /// <summary>File length claimed by the catalogue block, or null.</summary>
  public static long? ReadCatalogueExpectedFileLength(SafeFileHandle handle, AmmbHeader header) => ReadFileLength(handle, header, 64u);

  public static string RecordTypeName(BinaryBarReader.BarType recordType) => recordType switch {
    BinaryBarReader.BarType.Trade => "Trade",
    BinaryBarReader.BarType.Quote => "Quote",
    BinaryBarReader.BarType.TradeTick => "TradeTick",
    BinaryBarReader.BarType.QuoteTick => "QuoteTick",
    BinaryBarReader.BarType.TradeBarWithCount => "TradeBarWithCount",
    BinaryBarReader.BarType.RichTradeTick => "RichTradeTick",
    BinaryBarReader.BarType.TradeBarWide => "TradeBarWide",
    BinaryBarReader.BarType.WideTradeTick => "WideTradeTick",
    BinaryBarReader.BarType.WideQuoteTick => "WideQuoteTick",
    BinaryBarReader.BarType.TradeBarWithExactMetadata => "TradeBarWithExactMetadata",
    BinaryBarReader.BarType.WideRichTradeTick => "WideRichTradeTick",
    _ => "Unknown",
  };

  public static string? TimeframeName(BinaryBarReader.TimeframeType? timeframe) => timeframe switch {
    BinaryBarReader.TimeframeType.Tick => "Tick",
    BinaryBarReader.TimeframeType.Second => "Second",
    BinaryBarReader.TimeframeType.Minute => "Minute",
    BinaryBarReader.TimeframeType.FifteenMinute => "FifteenMinute",
    BinaryBarReader.TimeframeType.Hour => "Hour",
    BinaryBarReader.TimeframeType.Daily => "Daily",
    null => null,
    _ => "Unknown",
  };

  /// <summary>
  /// One forward pass over the time-sorted record stream: counts gaps longer than <paramref name="threshold"/> and keeps
  /// the largest ones, largest-first. Reads 4096 records at a time, so memory stays bounded regardless of dataset size;
  /// datasets above <paramref name="maxRecords"/> are not scanned.
  /// </summary>
  public static AmmbGapScan ScanGaps(
      SafeFileHandle handle, AmmbHeader header, TimeSpan threshold,
      int maxLargest = 10, long maxRecords = 5_000_000, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(header, nameof(header));
    if (threshold <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(threshold), "gap threshold must be positive");
    // Datasets that are too large report a scan that did not run, with zero gaps.
    if (header.RecordCount > maxRecords) return new AmmbGapScan(false, 0, Array.Empty<AmmbRecordGap>());
    TimeZoneInfo timezone = ResolveTimeZone(header.TimezoneId);
    // One buffer is sized for a full chunk and reused, so memory does not grow with RecordCount.
    byte[] bytes = new byte[4096 * header.RecordSize];
    var kept = new List<AmmbRecordGap>();
    int gapCount = 0;
    DateTime? previousUtc = null;
    for (long span = 0; span < header.RecordCount; span += 4096) {
      cancellationToken.ThrowIfCancellationRequested();
      // The last chunk is shorter. For example, 10,000 records are read as 4096, 4096 and 1808.
      int count = (int)Math.Min(4096, header.RecordCount - span);
      Span<byte> data = bytes.AsSpan(0, count * header.RecordSize);
      ReadAtFully(handle, data, header.DataOffset + (span * header.RecordSize));
      for (int index = 0; index < count; ++index) {
        // Only the leading 8 bytes are read: the int date, then the int in-day milliseconds.
        Span<byte> timestamp = data.Slice(index * header.RecordSize, 8);
        DateTime utc = ToUtc(BinaryPrimitives.ReadInt32LittleEndian(timestamp), BinaryPrimitives.ReadInt32LittleEndian(timestamp[4..]), timezone);
        // previousUtc persists across chunks, so gaps that straddle a 4096-record boundary are
        // still found. The first record has no predecessor.
        if (previousUtc is DateTime prior && utc - prior > threshold) {
          ++gapCount;
          kept.Add(new AmmbRecordGap(prior, utc));
          // Prunes once the list exceeds four times maxLargest (at least 4 entries). With
          // maxLargest 10 it trims at 41 back to 10. gapCount still counts every gap.
          if (kept.Count > Math.Max(1, maxLargest) * 4) {
            kept = kept.OrderByDescending(static gap => gap.Duration).Take(maxLargest).ToList();
          }
        }
        previousUtc = utc;
      }
    }
    // A negative maxLargest yields an empty list rather than an error.
    return new AmmbGapScan(true, gapCount, kept.OrderByDescending(static gap => gap.Duration).Take(Math.Max(0, maxLargest)).ToList());
  }
}
