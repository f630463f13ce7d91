/*
 * Streams fixed-size trade records from an archive file as an iterator, so the file is opened only
 * when enumeration starts and is closed when enumeration ends or the enumerator is disposed. The
 * header supplies the record count. Each record is read, checked against reserved values and time
 * order, and then yielded.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Resources;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    /// <summary>
    /// Lazily reads the trade records of an archive file in stored order.
    /// A missing file yields nothing; a record that is out of order or carries
    /// unexpected reserved values raises a format error.
    /// </summary>
    private static IEnumerable<TickRecord> ReadQuotes(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            yield break;

        using var fileStream = OpenFileWithRetry(path, cancellationToken);
        using var reader = new BinaryReader(fileStream);

        // The returned count bounds the loop, and each record read after the header takes 112
        // bytes.
        int recordCount = ValidateHeader(reader, path);
        int lastOrdinal = 0;

        for (int index = 0; index < recordCount; index++)
        {
            // Checked before each record, so a cancellation stops a long file between records.
            cancellationToken.ThrowIfCancellationRequested();

            int msFromMidnight = reader.ReadInt32();
            int value1 = reader.ReadInt32();
            int value2 = reader.ReadInt32();
            long price = reader.ReadInt64();
            ulong reserved0 = reader.ReadUInt64();
            ulong reserved1 = reader.ReadUInt64();
            ulong reserved2 = reader.ReadUInt64();
            ulong reserved3 = reader.ReadUInt64();
            int reservedSentinel = reader.ReadInt32();
            int exchange = reader.ReadInt32();
            long size = reader.ReadInt64();
            long reservedLong0 = reader.ReadInt64();
            long reservedLong1 = reader.ReadInt64();
            long reservedLong2 = reader.ReadInt64();
            long reservedMarker = reader.ReadInt64();
            int reservedInt0 = reader.ReadInt32();
            int recordType = reader.ReadInt32();
            int reservedInt1 = reader.ReadInt32();

            // The strict less-than lets equal times pass: 1000 then 1000 is accepted, but 1000
            // then 999 fails. Because lastOrdinal starts at zero, any negative time fails.
            bool corrupt = msFromMidnight < lastOrdinal
                || reserved0 != 0UL
                || reserved1 != 0UL
                || reserved2 != 0UL
                || reserved3 != 0UL
                || reservedSentinel != int.MinValue;
            // && binds tighter than ||, so int.MinValue passes as an exchange; any other value
            // must be 'A' through 'Z' (65 to 90).
            corrupt = corrupt || exchange != int.MinValue && (exchange < 'A' || exchange > 'Z');

            if (corrupt
                || reservedLong0 != 0L
                || reservedLong1 != 0L
                || reservedLong2 != 0L
                || reservedMarker != -1L
                || reservedInt0 != 0
                || recordType != 7
                || reservedInt1 != 0)
            {
                throw CreateFormatException(path, $"{Messages.OC()}{index}{Messages.Oc()}");
            }

            // This runs only after the checks pass, so order is compared against the last accepted
            // record.
            lastOrdinal = msFromMidnight;
            yield return new TickRecord(msFromMidnight, value1, value2, price, size, exchange);
        }
    }
}
