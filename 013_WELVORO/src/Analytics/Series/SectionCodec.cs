/*
 * Splits each array-valued snapshot property into chunks of rows, stores each chunk as a
 * gzip-checked BLOB with its row count and digest in SQLite, and reads chunks back with integrity
 * checks. On the write path, ParseSections builds the entries and a manifest, and InsertSections
 * writes the entries into SnapshotPartSection inside the caller's transaction. On the read path,
 * VerifySections checks that a part's stored rows match the expected section list, and
 * OpenDocument checks and parses one BLOB. The digest covers the uncompressed JSON array text, so
 * a columnar BLOB must decode back to those exact bytes to pass.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace Analytics.Series;

internal static partial class SectionCodec
{
    /// <summary>
    /// Serves both as the chunk length in ParseSections and as the upper bound on a section count
    /// in OpenDocument.
    /// </summary>
    internal const int ChunkSize = 1024;
    internal const string FormatTag = "c12";

    private const string SectionsProperty = "_sections";

    /// <summary>
    /// Index numbers the chunks of one property from 0. Count is the number of rows in the chunk.
    /// Sha256 is taken over the chunk's JSON array text before compression. Bytes holds whichever
    /// stored form was chosen.
    /// </summary>
    internal sealed record SectionEntry(string Section, int Index, int Count, string Sha256, byte[] Bytes);

    /// <summary>
    /// Splits the sectioned array properties of a snapshot into chunks of at most <see cref="ChunkSize"/> rows;
    /// each chunk keeps the smaller of its gzip JSON and its columnar form.
    /// </summary>
    internal static SectionBundle ParseSections(JsonElement root)
    {
        var entries = new List<SectionEntry>();
        var buffer = new ArrayBufferWriter<byte>();
        foreach (var name in SectionedProperties)
        {
            // Every name in SectionedProperties must be present as an array, so one missing
            // property aborts the whole bundle.
            if (!root.TryGetProperty(name, out var rows) || rows.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Sectioned snapshot property '" + name + "' is missing or is not an array.");
            }

            var index = 0;
            // Example: 2500 rows give chunks of 1024, 1024 and 452 rows, with indexes 0, 1 and 2.
            // An empty array gives no entries.
            foreach (var chunk in rows.EnumerateArray().Chunk(ChunkSize))
            {
                var json = SerializeJson(writer =>
                {
                    writer.WriteStartArray();
                    foreach (var row in chunk)
                    {
                        row.WriteTo(writer);
                    }

                    writer.WriteEndArray();
                }, buffer);
                var compressed = SqliteSchemaChecker.A(json.AsSpan());
                var stored = compressed;
                // The columnar form is only tried for chunks of at least 16 rows. On a tie in
                // size, the compressed JSON is kept because the comparison is strict.
                if (chunk.Length >= 16)
                {
                    var columnar = EncodeColumns(chunk);
                    if (columnar.Length < compressed.Length)
                    {
                        stored = columnar;
                    }
                }

                // The digest is computed from the JSON text, not from the stored bytes, so it
                // stays the same whichever form is stored.
                entries.Add(new SectionEntry(name, index++, chunk.Length, ComputeSectionDigest(json), stored));
            }
        }

        var manifest = SerializeJson(writer => WriteManifest(writer, root, entries), null);
        return new SectionBundle(SqliteSchemaChecker.A(manifest.AsSpan()), entries);
    }

    /// <summary>
    /// Appends section BLOBs and (<c>Section</c>, <c>Index</c>, <c>Count</c>, <c>SHA256</c>) metadata to a snapshot part.
    /// </summary>
    internal static void InsertSections(SqliteConnection connection, SqliteTransaction transaction, string part, IReadOnlyList<SectionEntry> sectionRefs)
    {
        // One command is prepared, and only its parameter values change per entry, with the part
        // fixed for every row.
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = @"
INSERT INTO SnapshotPartSection(Part, Section, [Index], [Count], SHA256, Value)
VALUES($part, $section, $index, $count, $sha256, $value);";
        insert.Parameters.AddWithValue("$part", part);
        var sectionParameter = insert.Parameters.Add("$section", SqliteType.Text);
        var indexParameter = insert.Parameters.Add("$index", SqliteType.Integer);
        var countParameter = insert.Parameters.Add("$count", SqliteType.Integer);
        var digestParameter = insert.Parameters.Add("$sha256", SqliteType.Text);
        var valueParameter = insert.Parameters.Add("$value", SqliteType.Blob);

        foreach (var sectionRef in sectionRefs)
        {
            sectionParameter.Value = sectionRef.Section;
            indexParameter.Value = sectionRef.Index;
            countParameter.Value = sectionRef.Count;
            digestParameter.Value = sectionRef.Sha256;
            valueParameter.Value = sectionRef.Bytes;
            insert.ExecuteNonQuery();
        }
    }

    internal static void VerifySections(SqliteConnection connection, JsonElement sections, SqliteTransaction? transaction = null)
    {
        var expected = ReadExpectedSections(sections);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"
SELECT Section, [Index], [Count], SHA256
FROM SnapshotPartSection
WHERE Part = $part
ORDER BY Section, [Index];";
        // The part name comes from the "part" property of the sections element.
        command.Parameters.AddWithValue("$part", GetRequiredString(sections, "part"));
        using var reader = command.ExecuteReader();
        var actual = new List<(string Section, int Index, int Count, string Sha)>();
        while (reader.Read())
        {
            actual.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetString(3)));
        }

        // The tuples compare all four fields, so a missing, extra or reordered row, or a changed
        // count or digest, fails the check. The expected list is sorted by its first and then its
        // second element to line up with the query's ORDER BY.
        if (!actual.SequenceEqual(expected.OrderBy(section => section.Item1, StringComparer.Ordinal).ThenBy(section => section.Item2)))
        {
            throw new InvalidDataException("Sectioned OHLC snapshot contains an incomplete row-section set.");
        }
    }

    internal static JsonDocument OpenDocument(byte[] value, int expectedCount, string sha256, ArrayBufferWriter<byte>? jsonBuffer = null)
    {
        // Matches the chunk bounds in ParseSections: a chunk holds 1 to ChunkSize rows.
        if (expectedCount < 1 || expectedCount > ChunkSize)
        {
            throw new InvalidDataException("Sectioned snapshot section count is outside the section size.");
        }

        var payload = DecompressGzip(value);
        // A payload starting with ColumnMagic is the columnar form and is rebuilt into JSON. Any
        // other payload is taken as the JSON text itself.
        var json = payload.AsSpan().StartsWith(ColumnMagic)
            ? DecodeColumns(payload, expectedCount, jsonBuffer)
            : payload;

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Sectioned OHLC snapshot decoded rows are not valid JSON.", exception);
        }

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array
            || root.GetArrayLength() != expectedCount
            || ComputeSectionDigest(json) != sha256)
        {
            // The document is disposed here because the caller never receives it when the checks
            // fail.
            document.Dispose();
            throw new InvalidDataException("Sectioned OHLC snapshot decoded section does not match the section summary.");
        }

        return document;
    }

    private static byte[] DecompressGzip(byte[] compressed)
    {
        // 18 bytes is a 10-byte gzip header plus the 8-byte trailer. 0x1F 0x8B is the gzip magic,
        // 8 is the deflate method, and a zero flag byte means there are no optional header fields.
        if (compressed.Length < 18
            || compressed[0] != 0x1F
            || compressed[1] != 0x8B
            || compressed[2] != 8
            || compressed[3] != 0)
        {
            throw new InvalidDataException("Sectioned snapshot payload is not a plain gzip stream.");
        }

        var payload = SqliteSchemaChecker.a(compressed);
        // The gzip trailer is CRC-32 followed by the input size modulo 2^32, both little-endian.
        var trailer = compressed.AsSpan(compressed.Length - 8);
        if ((int)BinaryPrimitives.ReadUInt32LittleEndian(trailer.Slice(4)) != payload.Length
            || BinaryPrimitives.ReadUInt32LittleEndian(trailer) != Crc32(payload))
        {
            throw new InvalidDataException("Sectioned snapshot gzip trailer does not match its payload.");
        }

        return payload;
    }

    /// <summary>Writes rows column by column; integers are delta-coded down each column.</summary>
    private static byte[] EncodeColumns(JsonElement[] rows)
    {
        if (rows.Any(row => row.ValueKind != JsonValueKind.Array))
        {
            throw new InvalidDataException("Columnar section rows must be JSON arrays.");
        }

        var lengths = rows.Select(row => row.GetArrayLength()).ToArray();
        // Rows may differ in length. Width is the longest row, and each row's own length is
        // written so shorter rows can skip the columns beyond their end.
        var width = lengths.Max();
        if (width > 64)
        {
            throw new InvalidDataException("Columnar section rows are too wide.");
        }

        using var stream = new MemoryStream();
        // GZipStream is left open on the MemoryStream, and these usings close before ToArray so
        // the gzip trailer is written first.
        using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
        using (var buffered = new BufferedStream(gzip, 16384))
        using (var writer = new BinaryWriter(buffered, Encoding.UTF8, true))
        {
            // The layout is ColumnMagic, then the row count, the width, and one length per row as
            // varints, then the cells column by column, each with a one-byte tag.
            writer.Write(ColumnMagic);
            WriteVarUInt(writer, (ulong)rows.Length);
            WriteVarUInt(writer, (ulong)width);
            foreach (var length in lengths)
            {
                WriteVarUInt(writer, (ulong)length);
            }

            for (var column = 0; column < width; column++)
            {
                // The delta base resets to 0 for each column. Example: 100, 105, 103 are written
                // as 100, 5, -2.
                var previous = 0L;
                for (var row = 0; row < rows.Length; row++)
                {
                    if (column >= lengths[row])
                    {
                        continue;
                    }

                    var cell = rows[row][column];
                    switch (cell.ValueKind)
                    {
                        case JsonValueKind.Null:
                            writer.Write((byte)0);
                            break;
                        case JsonValueKind.False:
                            writer.Write((byte)1);
                            break;
                        case JsonValueKind.True:
                            writer.Write((byte)2);
                            break;
                        case JsonValueKind.String:
                            writer.Write((byte)5);
                            // BinaryWriter prefixes the UTF-8 string with its byte length.
                            writer.Write(cell.GetString()!);
                            break;
                        case JsonValueKind.Number when cell.TryGetInt64(out var value):
                            // These conditions detect when value - previous would overflow a long.
                            // Example: previous = 1 and value = long.MinValue writes tag 4 with
                            // the raw value, and previous still advances to that value.
                            if ((previous > 0 && value < long.MinValue + previous)
                                || (previous < 0 && value > long.MaxValue + previous))
                            {
                                writer.Write((byte)4);
                                WriteVarInt(writer, value);
                            }
                            else
                            {
                                writer.Write((byte)3);
                                WriteVarInt(writer, value - previous);
                            }

                            previous = value;
                            break;
                        default:
                            // Numbers that do not fit a long, plus objects and nested arrays, are
                            // stored as their JSON text.
                            writer.Write((byte)6);
                            writer.Write(Encoding.UTF8.GetString(SerializeJson(json => cell.WriteTo(json), null)));
                            break;
                    }
                }
            }
        }

        return stream.ToArray();
    }

    private static ulong ReadVarUInt(BinaryReader reader)
    {
        var value = 0UL;
        var shift = 0;
        while (true)
        {
            // The value is read in 7-bit groups, least significant first, and a set 0x80 bit means
            // more bytes follow.
            if (shift >= 64)
            {
                throw new InvalidDataException("Columnar varint is too long.");
            }

            var next = reader.ReadByte();
            // At shift 63 only one bit of a ulong remains, so that byte may only be 0 or 1, which
            // also rules out a continuation bit.
            if (shift == 63 && next > 1)
            {
                throw new InvalidDataException("Columnar varint is too long.");
            }

            value |= (ulong)(next & 0x7F) << shift;
            if ((next & 0x80) == 0)
            {
                // A final zero byte after the first adds no bits, so rejecting it leaves exactly
                // one encoding per value. Example: 300 must be 0xAC 0x02.
                if (shift > 0 && next == 0)
                {
                    throw new InvalidDataException("Columnar varint is not minimally encoded.");
                }

                return value;
            }

            shift += 7;
        }
    }

    /// <summary>
    /// Holds decoded cells and rebuilds JSON from them. RawData carries the bytes of strings and
    /// raw JSON that cells point into by Offset and Length.
    /// </summary>
    private sealed class ColumnEncoder
    {
        public int ColumnCount;
        public byte[] RawData;
        public ColumnCell[] Cells;
        public int[] Lengths;

        internal void WriteJson(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            for (var item = 0; item < ColumnCount; item++)
            {
                writer.WriteStartArray();
                for (var slot = 0; slot < Lengths[item]; slot++)
                {
                    // Cells are laid out with a stride of ColumnCount, so array item takes its
                    // slot-th value from index slot * ColumnCount + item.
                    var cell = Cells[slot * ColumnCount + item];
                    // The tags follow EncodeColumns: 0 is null, 1 is false, 2 is true, 3 and 4 are
                    // integers, 5 is a string and 6 is raw JSON. An unknown tag writes nothing.
                    switch (cell.Tag)
                    {
                        case 0:
                            writer.WriteNullValue();
                            break;
                        case 1:
                            writer.WriteBooleanValue(false);
                            break;
                        case 2:
                            writer.WriteBooleanValue(true);
                            break;
                        // Both integer tags write the already-resolved Number, so delta decoding
                        // must happen before this point.
                        case 3:
                        case 4:
                            writer.WriteNumberValue(cell.Number);
                            break;
                        case 5:
                            writer.WriteStringValue(new ReadOnlySpan<byte>(RawData, cell.Offset, cell.Length));
                            break;
                        case 6:
                            // Tag 6 bytes are emitted as JSON text without validation, because the
                            // false argument skips that check.
                            writer.WriteRawValue(new ReadOnlySpan<byte>(RawData, cell.Offset, cell.Length), false);
                            break;
                    }
                }

                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }
    }
}
