/*
 * Reads and checks the headers of binary bar files, and works out what part of the quote file must
 * be rewritten. ReadHeader parses a 32-byte fixed header and a variable extra block, then reads
 * the last bar's key through a callback the caller supplies. GroupQuotes turns incoming quotes
 * into records in key order, and a later quote with an equal key replaces the earlier one.
 * ReadIndex checks the quote file's 35-byte header and finds where the incoming records begin
 * among the stored 48-byte records. It merges the two lists, with new records winning on equal
 * keys, and returns only the bytes from the first changed record onward.
 */
using System.Buffers.Binary;
using WELVORO.Data;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    /// <summary>Reads and validates a bar file header. Returns null when the file is missing,
    /// unreadable, or does not match the expected kind and bar size.</summary>
    private static FileHeader? ReadHeader(string path, byte expectedKind, int barSize, Func<BinaryReader, long> readLastKey)
    {
        // A missing file returns null before any open. The catches below handle only end-of-stream
        // and IO errors, so other exceptions propagate.
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);
            var mark = reader.ReadBytes(4);
            if (mark.Length < 4 || mark[0] != 65 || mark[1] != 77 || mark[2] != 77 || mark[3] != 66)
                return null;
            // The fixed header holds a 4-byte mark, the version, the count, the price divisor, the
            // extra length, the kind and 15 skipped bytes, which is 32 bytes before the extra
            // block.
            if (reader.ReadUInt16() != 2) return null;
            uint count = reader.ReadUInt32();
            uint priceDivisor = reader.ReadUInt32();
            ushort extraLength = reader.ReadUInt16();
            byte kind = reader.ReadByte();
            reader.ReadBytes(15);
            if (kind != expectedKind) return null;
            var extra = reader.ReadBytes(extraLength);
            if (extra.Length != extraLength) return null;
            long dataOffset = 32L + extraLength;
            // The file must hold exactly the header, the extra block and count whole bars. For
            // example, extraLength 3, count 10 and barSize 48 require 515 bytes.
            if (stream.Length != dataOffset + count * barSize) return null;
            // With no bars, long.MinValue is used as the last key.
            if (count == 0)
                return new FileHeader(0u, priceDivisor, kind, barSize, dataOffset, long.MinValue, extra);
            // Positions the reader at the start of the last bar so that the callback reads its
            // key.
            stream.Seek(dataOffset + (count - 1L) * barSize, SeekOrigin.Begin);
            long lastKey = readLastKey(reader);
            return new FileHeader(count, priceDivisor, kind, barSize, dataOffset, lastKey, extra);
        }
        catch (EndOfStreamException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>Converts quotes to records; a quote with the same key as the previous one
    /// replaces it. Returns null when keys go backwards.</summary>
    private static List<QuoteBarRecord>? GroupQuotes(List<QuoteBar> quotes, uint scale)
    {
        var result = new List<QuoteBarRecord>(quotes.Count);
        foreach (var quote in quotes)
        {
            var record = ToQuoteBarRecord(quote, scale);
            if (result.Count == 0)
            {
                result.Add(record);
                continue;
            }
            long key = QuoteBarSortKey(record);
            long lastKey = QuoteBarSortKey(result[^1]);
            // Keys 5, 5, 7 give two records, with the second 5 replacing the first. Keys 5, 7, 6
            // give null.
            if (key > lastKey)
                result.Add(record);
            else if (key == lastKey)
                result[^1] = record;
            else
                return null;
        }
        return result;
    }

    /// <summary>Validates the stored file and merges the new records with the stored tail,
    /// returning what has to be rewritten. Returns null when the file or the data do not fit.</summary>
    private static IndexData? ReadIndex(FileStream stream, List<QuoteBarRecord> records, uint scale)
    {
        // This is the 32-byte fixed header plus a 3-byte extra block, which matches the extra
        // length of 3 checked below.
        Span<byte> header = stackalloc byte[35];
        if (stream.Length < header.Length) return null;
        stream.Position = 0;
        stream.ReadExactly(header);
        if (!header[..4].SequenceEqual("AMMB"u8)) return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(header[4..]) != 2) return null;
        // Bytes 10 to 13 hold the price divisor, which must equal the scale used to convert the
        // records.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header[10..]) != scale) return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(header[14..]) != 3) return null;
        if (header[16] != 1 || header[17] != 0) return null;
        if (((ReadOnlySpan<byte>)header.Slice(18, 14)).ContainsAnyExcept((byte)0)) return null;
        if (!header[32..].SequenceEqual("UTC"u8)) return null;

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header[6..]);
        long dataOffset = header.Length;
        // Multiplying by a ulong keeps the size calculation from wrapping in uint arithmetic.
        if (stream.Length != dataOffset + (long)(count * 48ul)) return null;
        // With no new records there is nothing to rewrite, so the old and new counts match and
        // both byte arrays are empty.
        if (records.Count == 0)
            return new IndexData(dataOffset, count, count, count, header.ToArray(), Array.Empty<byte>(), Array.Empty<byte>());

        long firstKey = QuoteBarSortKey(records[0]);
        // start becomes the first stored index whose key is at least the first new key. It stays
        // at count, a pure append, when every stored key is smaller.
        uint start = count;
        if (count > 0 && ReadOffsetAt(stream, dataOffset, count - 1) >= firstKey)
        {
            // The search covers only the last 8192 stored records. If the record just before the
            // found index also reaches firstKey, the method returns null.
            uint low = count > 8192u ? count - 8192u : 0u;
            uint high = count - 1;
            while (low < high)
            {
                uint mid = low + (high - low) / 2u;
                if (ReadOffsetAt(stream, dataOffset, mid) >= firstKey)
                    high = mid;
                else
                    low = mid + 1;
            }
            if (low > 0 && ReadOffsetAt(stream, dataOffset, low - 1) >= firstKey) return null;
            start = low;
        }

        var oldBytes = new byte[checked((int)(count - start) * 48)];
        stream.Position = dataOffset + start * 48L;
        stream.ReadExactly(oldBytes);
        var existing = new QuoteBarRecord[(int)(count - start)];
        for (int i = 0; i < existing.Length; i++)
        {
            existing[i] = ParseQuoteBar(oldBytes.AsSpan(i * 48, 48));
            // The stored tail must strictly increase by key.
            if (i > 0 && QuoteBarSortKey(existing[i]) <= QuoteBarSortKey(existing[i - 1])) return null;
        }

        var merged = new List<QuoteBarRecord>(existing.Length + records.Count);
        int oldIndex = 0, newIndex = 0;
        // Two-way merge; on an equal key the stored record is skipped. Stored 10, 20, 30 and new
        // 20, 25 give 10, new 20, 25, 30.
        while (oldIndex < existing.Length || newIndex < records.Count)
        {
            if (newIndex == records.Count)
            {
                merged.Add(existing[oldIndex++]);
                continue;
            }
            if (oldIndex < existing.Length)
            {
                long oldKey = QuoteBarSortKey(existing[oldIndex]);
                long newKey = QuoteBarSortKey(records[newIndex]);
                if (oldKey < newKey)
                {
                    merged.Add(existing[oldIndex++]);
                    continue;
                }
                if (oldKey == newKey) oldIndex++;
            }
            merged.Add(records[newIndex++]);
        }

        // Counts the leading merged records that are equal by == to stored ones. In the example
        // this is 1, so rewriting starts at start + 1.
        int unchanged = 0;
        while (unchanged < existing.Length && merged[unchanged] == existing[unchanged]) unchanged++;
        long newCount = start + merged.Count;
        // The new count must fit the header's 32-bit count field.
        if (newCount > uint.MaxValue) return null;

        var newBytes = new byte[checked((merged.Count - unchanged) * 48)];
        for (int i = unchanged; i < merged.Count; i++)
            WriteQuoteBar(newBytes.AsSpan((i - unchanged) * 48, 48), merged[i]);

        // Passes the offset, the old count, the first index to rewrite, the new count, a copy of
        // the header, the replacement bytes and the stored bytes being replaced.
        return new IndexData(dataOffset, count, start + (uint)unchanged, (uint)newCount, header.ToArray(),
            newBytes, oldBytes[(unchanged * 48)..]);
    }
}
