/*
 * Validates an AMMB file through a file handle without loading it. It checks the fixed header,
 * magic, version, record layout, timezone bytes and the length of the record section. TryRead
 * reports a format fault by returning false with failureReason set and header null, instead of
 * throwing. ReadFileLength takes a header that has already been read and finds where the data for
 * a given number of records ends, including the payloads that rich-tick records point to.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WELVORO.Data.Loading;

public static partial class AmmbHeaderReader {
  /// <summary>Reads and validates the header from an open handle; format faults become a failure reason.</summary>
  public static bool TryRead(SafeFileHandle handle, out AmmbHeader? header, out string? failureReason) {
    header = null;
    failureReason = null;
    long fileLength = RandomAccess.GetLength(handle);
    // This check runs before the fixed read, so a short file is reported instead of read.
    if (fileLength < HeaderSize) { failureReason = $"header truncated: {fileLength} byte(s)"; return false; }
    Span<byte> fixedHeader = stackalloc byte[HeaderSize];
    ReadAtFully(handle, fixedHeader, 0);
    if (!fixedHeader[..4].SequenceEqual(Magic)) { failureReason = "file does not start with AMMB magic"; return false; }
    ushort version = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader[4..]);
    // Only versions 1 to 3 are accepted.
    if (version is < 1 or > 3) { failureReason = $"unknown AMMB version {version}"; return false; }
    uint recordCount = BinaryPrimitives.ReadUInt32LittleEndian(fixedHeader[6..]);
    uint priceDivisor = BinaryPrimitives.ReadUInt32LittleEndian(fixedHeader[10..]);
    ushort timezoneLength = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader[14..]);
    // Version 1 holds trade bars and no type or timeframe bytes.
    var recordType = version == 1 ? BinaryBarReader.BarType.Trade : (BinaryBarReader.BarType)fixedHeader[16];
    BinaryBarReader.TimeframeType? timeframe = version == 1 ? null : (BinaryBarReader.TimeframeType)fixedHeader[17];
    // Only version 3 and later declare a record size; earlier versions pass zero and leave the
    // size to the record type.
    ushort declaredRecordSize = version >= 3 ? BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader[18..]) : (ushort)0;
    int recordSize = ResolveRecordSize(recordType, declaredRecordSize);
    // A size of zero or less from ResolveRecordSize marks a record type this reader can't lay out.
    if (recordSize <= 0) { failureReason = $"unsupported record type {(byte)recordType}"; return false; }
    // Records start right after the fixed header and the timezone text. With a 16-byte timezone,
    // the data begins 16 bytes past HeaderSize.
    int dataOffset = HeaderSize + timezoneLength;
    if (fileLength < dataOffset) { failureReason = "header truncated: timezone bytes are incomplete"; return false; }
    byte[] timezoneBytes = new byte[timezoneLength];
    ReadAtFully(handle, timezoneBytes, HeaderSize);
    header = new AmmbHeader(fileLength, version, recordCount, priceDivisor, Encoding.UTF8.GetString(timezoneBytes),
        recordType, timeframe, recordSize, dataOffset);
    if (fileLength < header.RecordRegionEnd) {
      failureReason = $"record section truncated: {fileLength} physical bytes, {header.RecordRegionEnd} recorded bytes";
      // The header is cleared so that a caller never gets a header together with a failure.
      header = null;
      return false;
    }
    return true;
  }

  /// <summary>
  /// File length implied by the first <paramref name="recordLimit"/> records: the record section
  /// plus the rich-tick payloads they reference. Null when the file holds fewer records.
  /// </summary>
  private static long? ReadFileLength(SafeFileHandle handle, AmmbHeader header, uint recordLimit) {
    if (recordLimit > header.RecordCount) return null;
    long payloadEnd = 0;
    // Only the rich-tick types carry trailers; for any other type payloadEnd stays zero.
    if (header.RecordType is BinaryBarReader.BarType.RichTradeTick or BinaryBarReader.BarType.WideRichTradeTick) {
      byte[] record = new byte[header.RecordSize];
      for (long index = 0; index < recordLimit; index++) {
        ReadAtFully(handle, record, RecordOffset(header, index));
        var (offset, length) = AmmbFileIntegrity.ReadTrailerInfo(record);
        // Keeps the furthest end seen, so record order doesn't matter; offset 100 with length 20
        // reaches 120.
        if (offset >= 0 && length > 0) payloadEnd = Math.Max(payloadEnd, offset + length);
      }
    }
    // Payload offsets are added to RecordRegionEnd, so they count from the end of the record
    // section.
    return header.RecordRegionEnd + payloadEnd;
  }
}
