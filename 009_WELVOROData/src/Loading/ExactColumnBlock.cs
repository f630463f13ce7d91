/*
 * Converts a table of string cells into a compact binary form that decodes back to the same cells,
 * and converts it back. Encode checks the column names and row shape, writes a header, then writes
 * each column using the first encoding that fits: relative to a base column, plain integers,
 * fixed-point decimals, or a string dictionary. The three numeric modes share
 * WriteIntegerDeltaColumn, which writes a presence bitmap, a common divisor and zigzag varint
 * differences. The body is Brotli-compressed, and its uncompressed length is returned so Decode
 * can size its buffer, replay the same layout and add relative columns to their base last.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// 无损的精确列块：整数、小数以及相对基准列的数值列以差分编码，
/// 其余列以字典编码，主体再经 Brotli 压缩。
/// </summary>
public static class ExactColumnBlock
{
    /// <summary>
    /// Decode enforces this limit too, so row counts above it are rejected in both directions.
    /// </summary>
    public const int MaximumRows = 50_000;
    /// <summary>
    /// Caps the uncompressed body; WriteString checks it before each string and EncodeCore checks
    /// it again after all columns are written.
    /// </summary>
    public const int MaximumBodyBytes = 128 * 1024 * 1024;

    private const int MaximumStringBytes = 1_048_576;
    /// <summary>
    /// Written as the first Int32 of the body; Decode rejects any body that does not start with it.
    /// </summary>
    private const int Magic = 0x434D4D41;

    /// <summary>
    /// Uses the strongest Brotli level; EncodeCore takes the level as a parameter, so other
    /// internal callers can trade size for speed.
    /// </summary>
    public static Encoded Encode(
        IReadOnlyList<string> columns,
        IReadOnlyList<string[]> rows)
    {
        return EncodeCore(columns, rows, CompressionLevel.SmallestSize);
    }

    internal static Encoded EncodeCore(
        IReadOnlyList<string> columns,
        IReadOnlyList<string[]> rows,
        CompressionLevel compressionLevel)
    {
        // The checks reject an empty or over-wide header, blank or repeated names under ordinal
        // comparison, too many rows, and any row whose length differs from the column count.
        if (columns.Count < 1
            || columns.Any(string.IsNullOrWhiteSpace)
            || columns.Distinct(StringComparer.Ordinal).Count()
                != columns.Count
            || rows.Count > MaximumRows
            || columns.Count > 128
            || rows.Any(row => row.Length != columns.Count))
            throw new InvalidDataException(
                "列块必须包含唯一的非空字段名。");

        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(
                   body,
                   Encoding.UTF8,
                   leaveOpen: true))
        {
            // The header is four Int32 values, magic, format version 1, row count and column
            // count, which is why Decode requires at least 16 body bytes.
            writer.Write(Magic);
            writer.Write(1);
            writer.Write(rows.Count);
            writer.Write(columns.Count);

            for (var column = 0; column < columns.Count; column++)
            {
                WriteString(writer, columns[column]);

                var values = rows.Select(row => row[column]).ToArray();

                // Only the column with this particular name is tried in relative mode; the base
                // column's name is stored after the mode byte, and Decode checks it against the
                // same constant.
                if (columns[column] == StringTable.GetCachedString579()
                    && TryEncodeRelativeDelta(
                        columns,
                        rows,
                        values,
                        out var relativeDeltas))
                {
                    writer.Write((byte)3);
                    WriteString(writer, StringTable.GetCachedString573());
                    WriteIntegerDeltaColumn(writer, values, relativeDeltas, null);
                    continue;
                }

                // The order of these attempts matters: integer text is also valid decimal text, so
                // trying decimals first would add a scale byte to every row.
                if (TryEncodeIntegerDelta(
                        values,
                        out var integerValues))
                {
                    writer.Write((byte)1);
                    WriteIntegerDeltaColumn(writer, values, integerValues, null);
                    continue;
                }

                if (TryEncodeDecimalDelta(
                        values,
                        out var decimalValues,
                        out var scales,
                        out var maximumScale))
                {
                    writer.Write((byte)2);
                    writer.Write(maximumScale);
                    WriteIntegerDeltaColumn(
                        writer,
                        values,
                        decimalValues,
                        scales);
                    continue;
                }

                // Dictionary mode is the fallback for any text: distinct values in first-seen
                // order, then one varint index per row. For example, a, b, a stores the dictionary
                // [a, b] and the indices 0, 1, 0.
                writer.Write((byte)0);
                var unique = values
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                writer.Write(unique.Length);
                foreach (var value in unique)
                    WriteString(writer, value);

                var indices = unique
                    .Select((value, index) => (value, index))
                    .ToDictionary(
                        pair => pair.value,
                        pair => pair.index,
                        StringComparer.Ordinal);
                foreach (var value in values)
                    WriteUnsigned(writer, (ulong)indices[value]);
            }

            if (body.Length > MaximumBodyBytes)
                throw new InvalidDataException(
                    "列块向量的行数过多。");
        }

        using var encoded = new MemoryStream();
        using (var brotli = new BrotliStream(
                   encoded,
                   compressionLevel,
                   leaveOpen: true))
        {
            // GetBuffer exposes the stream's internal array, so only the first Length bytes are
            // valid and must be sliced.
            brotli.Write(body.GetBuffer().AsSpan(0, checked((int)body.Length)));
        }

        // BodyBytes must be stored by the caller and passed back to Decode as expectedBodyBytes.
        return new Encoded(encoded.ToArray(), checked((int)body.Length));
    }

    public static Decoded Decode(
        byte[] compressed,
        int expectedBodyBytes)
    {
        // A body shorter than 16 bytes cannot hold the header.
        if (expectedBodyBytes < 16
            || expectedBodyBytes > MaximumBodyBytes
            || compressed.Length > MaximumBodyBytes)
            throw new InvalidDataException("列块负载无效。");

        using var source = new MemoryStream(compressed, writable: false);
        using var brotli = new BrotliStream(source, CompressionMode.Decompress);
        var body = new byte[expectedBodyBytes];
        try
        {
            // The output must be exactly expectedBodyBytes long: a short stream throws here, and
            // the ReadByte check below rejects any extra byte.
            brotli.ReadExactly(body);
        }
        catch (EndOfStreamException error)
        {
            throw new InvalidDataException("压缩后的列块长度无效。", error);
        }
        if (brotli.ReadByte() != -1)
            throw new InvalidDataException("压缩后的列块长度无效。");

        using var stream = new MemoryStream(body, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);

        if (reader.ReadInt32() != Magic
            || reader.ReadInt32() != 1)
            throw new InvalidDataException("列块头无效。");

        var rowCount = reader.ReadInt32();
        var columnCount = reader.ReadInt32();

        // Zero rows are allowed, but at least one column is required, matching what Encode
        // accepts.
        if (rowCount < 0
            || rowCount > MaximumRows
            || columnCount < 1
            || columnCount > 128)
            throw new InvalidDataException("列块行数无效。");

        var columns = new string[columnCount];
        var rows = Enumerable
            .Range(0, rowCount)
            .Select(_ => new string[columnCount])
            .ToArray();
        var relativeColumns = new List<(int Column, string BaseName)>();

        for (var column = 0; column < columnCount; column++)
        {
            columns[column] = ReadString(reader);

            var mode = reader.ReadByte();

            if (mode == 0)
            {
                var cardinality = reader.ReadInt32();
                // Each dictionary entry comes from at least one row, so more entries than rows
                // points to a corrupt block.
                if (cardinality < 0 || cardinality > rowCount)
                    throw new InvalidDataException(
                        "列块基样数无效。");

                var dictionary = Enumerable
                    .Range(0, cardinality)
                    .Select(_ => ReadString(reader))
                    .ToArray();

                for (var row = 0; row < rowCount; row++)
                {
                    var value = ReadUnsigned(reader);
                    if (value >= (ulong)dictionary.Length)
                        throw new InvalidDataException(
                            "列块字典索引无效。");

                    rows[row][column] = dictionary[(int)value];
                }

                continue;
            }

            if (mode is < 1 or > 3)
                throw new InvalidDataException(
                    "未知的列块列编码。");

            // A relative column is decoded as plain integers first; the base value is added in the
            // final loop, once the base column may have been read.
            if (mode == 3)
                relativeColumns.Add((column, ReadString(reader)));

            // Only decimal mode stores a maximum scale byte; 18 matches the limit enforced by
            // TryEncodeDecimalDelta.
            int maximumScale = mode == 2 ? reader.ReadByte() : 0;
            if (maximumScale > 18)
                throw new InvalidDataException("小数列小数位数无效。");

            // One bit per row, least significant bit first; a clear bit marks a row that had empty
            // text when encoded and holds no stored value.
            var bitmap = reader.ReadBytes((rowCount + 7) / 8);
            if (bitmap.Length != (rowCount + 7) / 8)
                throw new InvalidDataException(
                    "整数差分位图不完整。");

            // A divisor of zero would make every value zero, and a divisor above long.MaxValue
            // cannot be cast back to long, so both are rejected.
            var divisor = ReadUnsigned(reader);
            if (divisor == 0 || divisor > long.MaxValue)
                throw new InvalidDataException(
                    "整数差分越界。");

            var running = 0L;
            for (var row = 0; row < rowCount; row++)
            {
                if ((bitmap[row / 8] & (1 << row % 8)) == 0)
                {
                    rows[row][column] = StringTable.GetCachedString697();
                    continue;
                }

                var encoded = ReadUnsigned(reader);
                // Undoes zigzag encoding: 1 becomes -1, 2 becomes 1, 3 becomes -2. The running sum
                // rebuilds each stored value, and multiplying by the divisor restores the delta.
                var difference = (long)(encoded >> 1) ^ -(long)(encoded & 1);
                running = checked(running + difference);
                var value = checked(running * (long)divisor);

                if (mode == 2)
                {
                    var rowScale = reader.ReadByte();
                    if (rowScale > maximumScale)
                        throw new InvalidDataException(
                            "整数差分尺度表损坏。");

                    // The integer is scaled back to a decimal using the column's maximum scale,
                    // then printed with this row's own scale. For example, 150 with maximum scale
                    // 2 and row scale 1 becomes 1.50 printed with one decimal place.
                    rows[row][column] = (value / PowerOfTen(maximumScale))
                        .ToString(
                            StringTable.GetCachedString699() + rowScale.ToString(),
                            CultureInfo.InvariantCulture);
                }
                else
                {
                    rows[row][column] =
                        value.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        // Names are checked again after decoding, and the whole body must have been read, so
        // trailing bytes are rejected.
        if (columns.Any(string.IsNullOrWhiteSpace)
            || columns.Distinct(StringComparer.Ordinal).Count() != columnCount
            || stream.Position != stream.Length)
            throw new InvalidDataException("列块不可信。");

        foreach (var (column, baseName) in relativeColumns)
        {
            if (baseName != StringTable.GetCachedString573())
                throw new InvalidDataException("列块字段顺序无效。");

            var baseIndex = Array.IndexOf(columns, baseName);
            // The base column must exist and must not itself be relative, because its values have
            // to be absolute before they are added.
            if (baseIndex < 0
                || relativeColumns.Any(pair => pair.Column == baseIndex))
                throw new InvalidDataException("列块字段顺序无效。");

            foreach (var row in rows)
            {
                // Rows whose stored text is empty keep it; the other rows get the base value added
                // back. Parsing the base value can throw if it is not an integer.
                if (row[column].Length > 0)
                    row[column] = checked(
                            long.Parse(row[column], CultureInfo.InvariantCulture)
                            + long.Parse(row[baseIndex], CultureInfo.InvariantCulture))
                        .ToString(CultureInfo.InvariantCulture);
            }
        }

        return new Decoded(columns, rows);
    }

    /// <summary>
    /// Computes each non-empty cell minus the base column's value in the same row. For example,
    /// 1050 with a base of 1000 stores 50, which shrinks the later differences and the divisor.
    /// </summary>
    private static bool TryEncodeRelativeDelta(
        IReadOnlyList<string> columns,
        IReadOnlyList<string[]> rows,
        string[] values,
        out long[] deltas)
    {
        deltas = new long[values.Length];

        var baseIndex = -1;
        for (var index = 0; index < columns.Count; index++)
        {
            if (columns[index] == StringTable.GetCachedString573())
            {
                baseIndex = index;
                break;
            }
        }

        if (baseIndex < 0)
            return false;
        // Declines relative mode when more than a quarter of the cells equal this particular
        // string.
        if (values.Count(value => value == StringTable.LoadString1092())
            > values.Length / 4)
            return false;
        if (!TryEncodeIntegerDelta(values, out var parsed))
            return false;

        try
        {
            for (var row = 0; row < values.Length; row++)
            {
                if (values[row].Length == 0)
                    continue;

                // NumberStyles.None rejects a sign, so a negative base value or an empty base cell
                // makes the column fall back to the other modes.
                if (!long.TryParse(
                        rows[row][baseIndex],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var baseValue))
                    return false;

                deltas[row] = checked(parsed[row] - baseValue);
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        // The deltas must also pass VerifyDeltas, because WriteIntegerDeltaColumn subtracts
        // consecutive values with overflow checking.
        return VerifyDeltas(deltas, values);
    }

    /// <summary>
    /// Empty cells are skipped and their slots stay 0. Every other cell must be a long whose
    /// invariant text round-trips exactly, so text such as 007 or +5 is rejected and falls through
    /// to later modes.
    /// </summary>
    private static bool TryEncodeIntegerDelta(
        string[] values,
        out long[] parsed)
    {
        parsed = new long[values.Length];

        for (var index = 0; index < values.Length; index++)
        {
            if (values[index].Length <= 0)
                continue;

            if (!long.TryParse(
                    values[index],
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out parsed[index]))
                return false;

            if (parsed[index].ToString(CultureInfo.InvariantCulture)
                != values[index])
                return false;
        }

        return VerifyDeltas(parsed, values);
    }

    private static bool TryEncodeDecimalDelta(
        string[] values,
        out long[] scaled,
        out byte[] scales,
        out byte maximumScale)
    {
        scaled = new long[values.Length];
        scales = new byte[values.Length];
        maximumScale = 0;

        var parsed = new decimal[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            if (values[index].Length == 0)
                continue;

            if (!decimal.TryParse(
                    values[index],
                    NumberStyles.AllowLeadingSign
                    | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out parsed[index]))
                return false;

            if (parsed[index].ToString(CultureInfo.InvariantCulture)
                != values[index])
                return false;

            // A decimal's scale is stored in bits 16 to 23 of the fourth GetBits element. For
            // example, 2.25 has scale 2, so 1.5 and 2.25 give a maximum scale of 2 and scaled
            // values 150 and 225.
            scales[index] =
                (byte)((decimal.GetBits(parsed[index])[3] >> 16) & 0xFF);
            maximumScale = Math.Max(maximumScale, scales[index]);
        }

        // Higher scales are refused because Decode accepts at most 18.
        if (maximumScale > 18)
            return false;

        try
        {
            for (var index = 0; index < values.Length; index++)
            {
                // The cast to long throws OverflowException when the scaled value does not fit,
                // which makes the column fall back to dictionary mode.
                scaled[index] =
                    (long)(parsed[index] * PowerOfTen(maximumScale));
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        return VerifyDeltas(scaled, values);
    }

    /// <summary>
    /// Returns false if the difference between any two consecutive non-empty values would overflow
    /// a long; empty cells are skipped, so the next value is compared with the last present one.
    /// </summary>
    private static bool VerifyDeltas(
        long[] deltas,
        string[] values)
    {
        var previous = 0L;
        try
        {
            for (var index = 0; index < deltas.Length; index++)
            {
                if (values[index].Length <= 0)
                    continue;

                _ = checked(deltas[index] - previous);
                previous = deltas[index];
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        return true;
    }

    private static void WriteIntegerDeltaColumn(
        BinaryWriter writer,
        string[] values,
        long[] deltas,
        byte[]? scales)
    {
        // Bit i mod 8 of byte i / 8 is set for each non-empty row, matching the bit test in
        // Decode.
        var bitmap = new byte[(values.Length + 7) / 8];
        var divisor = 0L;

        for (var row = 0; row < values.Length; row++)
        {
            if (values[row].Length > 0)
                bitmap[row / 8] |= (byte)(1 << row % 8);
        }

        for (var row = 0; row < values.Length; row++)
        {
            if (values[row].Length == 0)
                continue;

            // Math.Abs throws on long.MinValue, so a divisor of 1 is used instead.
            if (deltas[row] == long.MinValue)
            {
                divisor = 1;
                break;
            }

            // Gcd(0, x) is x, so the first non-zero value starts the running divisor. For example,
            // 100, 200 and 300 give 100, store 1, 2 and 3, and write the differences 1, 1, 1.
            divisor = Gcd(divisor, Math.Abs(deltas[row]));
        }

        // All-zero or all-empty columns would leave the divisor at zero, which Decode rejects.
        if (divisor == 0)
            divisor = 1;

        writer.Write(bitmap);
        WriteUnsigned(writer, (ulong)divisor);

        var previous = 0L;
        for (var row = 0; row < values.Length; row++)
        {
            if (values[row].Length == 0)
                continue;

            var current = deltas[row] / divisor;
            var difference = checked(current - previous);
            previous = current;

            // Zigzag encoding maps signed differences to small unsigned values: 0 becomes 0, -1
            // becomes 1, 1 becomes 2, -2 becomes 3.
            WriteUnsigned(
                writer,
                (ulong)((difference << 1) ^ (difference >> 63)));

            // In decimal mode each present row is followed by its own scale byte, so trailing
            // zeros such as 1.50 are preserved.
            if (scales is not null)
                writer.Write(scales[row]);
        }
    }

    /// <summary>
    /// Euclid's algorithm; callers pass non-negative values, so the result is non-negative.
    /// </summary>
    private static long Gcd(long left, long right)
    {
        while (right != 0)
        {
            var remainder = left % right;
            left = right;
            right = remainder;
        }

        return left;
    }

    /// <summary>
    /// Builds the power by repeated multiplication, so the result is exact for the exponents of 0
    /// to 18 used here.
    /// </summary>
    private static decimal PowerOfTen(int exponent)
    {
        var result = decimal.One;
        for (var index = 0; index < exponent; index++)
            result *= 10m;
        return result;
    }

    /// <summary>
    /// Writes seven bits per byte, lowest group first, with the high bit set on every byte except
    /// the last. For example, 300 is written as 0xAC then 0x02.
    /// </summary>
    private static void WriteUnsigned(BinaryWriter writer, ulong value)
    {
        while (value >= 0x80)
        {
            writer.Write((byte)(value | 0x80));
            value >>= 7;
        }

        writer.Write((byte)value);
    }

    private static ulong ReadUnsigned(BinaryReader reader)
    {
        var shift = 0;
        var result = 0uL;

        while (true)
        {
            // A ulong needs at most ten groups; the tenth, at shift 63, may only contribute one
            // bit, so larger values and longer sequences are rejected.
            if (shift > 63)
                throw new InvalidDataException(
                    "压缩列块数值无效。");

            var value = reader.ReadByte();
            if (shift == 63 && value > 1)
                throw new InvalidDataException(
                    "压缩列块数值无效。");

            result |= (ulong)(value & 0x7F) << shift;
            if (value < 0x80)
                return result;

            shift += 7;
        }
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        var encoded = Encoding.UTF8.GetBytes(value);

        if (encoded.Length > MaximumStringBytes)
            throw new InvalidDataException(
                "列块字符串过长。");
        // Checks the running body size before writing, so an oversized block fails early instead
        // of after every column has been built.
        if (writer.BaseStream.Length + 4 + encoded.Length > MaximumBodyBytes)
            throw new InvalidDataException(
                "列块向量的行数过多。");

        writer.Write(encoded.Length);
        writer.Write(encoded);
    }

    private static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadInt32();

        if (length < 0 || length > MaximumStringBytes)
            throw new InvalidDataException(
                "列块字符串过长。");

        var encoded = reader.ReadBytes(length);
        if (encoded.Length != length)
            throw new InvalidDataException(
                "列块字符串不完整。");

        // This decoder throws on invalid UTF-8 instead of silently replacing bad bytes.
        return new UTF8Encoding(false, true).GetString(encoded);
    }

    /// <summary>
    /// Bytes is the Brotli output; BodyBytes is the uncompressed length that Decode requires.
    /// </summary>
    public sealed record Encoded(byte[] Bytes, int BodyBytes);

    public sealed record Decoded(string[] Columns, string[][] Rows);
}
