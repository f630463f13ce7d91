/*
 * Defines the binary layout of a market depth recording file and the conversions its values need.
 * Prices become fixed-point integers at a per-file decimal scale. Dates are packed as yyyymmdd
 * integers and times as Unix milliseconds. EncodeHeader validates a header and writes a fixed
 * 40-byte part, two length-prefixed UTF-8 strings and a trailing CRC32C. ReadHeader parses those
 * same bytes back, returning null on any mismatch. ZigZag helpers map signed numbers to unsigned
 * ones for the varint encoding.
 */
using System.Buffers.Binary;

namespace WELVORO.Data.MarketDepth;

public static class MarketDepthRecordingFormat
{
    public const string FileExtension = ".ammdepth";
    public const ushort Version = 1;
    public const ushort FractionalQuantityVersion = 2;
    /// <summary>
    /// Fixed part layout: magic 0-3, version 4-5, total header length 6-7, price scale 8, size
    /// exponent 9, levels 10-11, yyyymmdd 12-15, scaled tick 16-23, creation milliseconds 24-31;
    /// EncodeHeader leaves bytes 32-39 zero.
    /// </summary>
    public const int FixedHeaderBytes = 40;
    public const int BlockHeaderBytes = 36;
    public const int MaxLevels = 100;
    public const int MaxPriceScale = 9;
    public const int MaxBlockPayloadBytes = 4 * 1024 * 1024;
    public const long CoverageGapMilliseconds = 150_000;

    public const byte BlockFlagStartsWithSnapshot = 1 << 0;
    public const byte BlockFlagEndsCoverage = 1 << 1;

    internal static ReadOnlySpan<byte> FileMagic => "AMMD"u8;
    internal static ReadOnlySpan<byte> BlockMagic => "DBLK"u8;

    /// <summary>
    /// The index is the scale, covering 0 through MaxPriceScale; PowerOfTen throws
    /// IndexOutOfRangeException for any other scale.
    /// </summary>
    private static readonly long[] PowersOfTen =
    [
        1, 10, 100, 1_000, 10_000, 100_000, 1_000_000, 10_000_000, 100_000_000,
        1_000_000_000
    ];

    public static long PowerOfTen(int scale) => PowersOfTen[scale];

    /// <summary>
    /// Returns the smallest scale at which the tick is a whole number: 0.25 fails at 0 (0.25) and
    /// at 1 (2.5) and succeeds at 2 (25). A missing or non-positive tick, or one needing more than
    /// nine decimals, gives MaxPriceScale.
    /// </summary>
    public static int PriceScaleForTick(decimal? tickSize)
    {
        if (tickSize is null or <= 0m)
            return MaxPriceScale;

        var value = tickSize ?? 0m;
        var scale = 0;
        while (scale <= MaxPriceScale)
        {
            var scaled = value * PowersOfTen[scale];
            if (scaled == decimal.Truncate(scaled))
                return scale;
            scale++;
        }

        return MaxPriceScale;
    }

    /// <summary>
    /// Converts to a fixed-point integer and refuses to round: 101.25 at scale 2 gives 10125, while
    /// 101.255 at scale 2 throws ArgumentException. Results must lie from -2^61 to 2^61-1.
    /// </summary>
    public static long ScalePrice(decimal price, int scale)
    {
        var scaled = price * PowersOfTen[scale];
        var truncated = decimal.Truncate(scaled);
        if (scaled != truncated)
            throw new ArgumentException($"price {price} is not representable at scale {scale}", nameof(price));
        if (truncated is < -2_305_843_009_213_693_952m or > 2_305_843_009_213_693_951m)
            throw new ArgumentOutOfRangeException(nameof(price), price, "price exceeds signed-magnitude storage");
        return (long)truncated;
    }

    /// <summary>
    /// Rebuilds the decimal from the magnitude's low and high 32-bit words with the scale as its
    /// exponent, so -12345 at scale 2 is -123.45 and 10000 at scale 2 is 100.00.
    /// </summary>
    public static decimal UnscalePrice(long scaled, int scale)
    {
        var negative = scaled < 0;
        // Unchecked negation lets long.MinValue map to the magnitude 2^63 instead of throwing.
        var magnitude = negative ? unchecked((ulong)-scaled) : (ulong)scaled;
        return new decimal(
            (int)(uint)magnitude,
            (int)(uint)(magnitude >> 32),
            hi: 0,
            isNegative: negative,
            scale: (byte)scale);
    }

    /// <summary>
    /// Packs year, month and day as decimal digits; YmdToDate splits them back and throws
    /// ArgumentOutOfRangeException for impossible parts, which ReadHeader catches.
    /// </summary>
    public static int DateToYmd(DateOnly date) =>
        (date.Year * 10000) + (date.Month * 100) + date.Day;

    public static DateOnly YmdToDate(int ymd) =>
        new(ymd / 10000, ymd / 100 % 100, ymd % 100);

    /// <summary>
    /// Midnight UTC at the start of the date, in Unix milliseconds.
    /// </summary>
    public static long DayStartUnixMilliseconds(DateOnly date) =>
        new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds();

    public static DateTime FromUnixMilliseconds(long unixMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime;

    /// <summary>
    /// Local times are converted first; a time of Unspecified kind is taken as already UTC, not
    /// shifted.
    /// </summary>
    public static long ToUnixMilliseconds(DateTime utc)
    {
        if (utc.Kind == DateTimeKind.Local)
            utc = utc.ToUniversalTime();
        var value = new DateTimeOffset(
            DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        return value.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Validation runs first, so each string fits its one-byte length prefix: at most 64 UTF-8
    /// bytes each, giving at most 174 header bytes. The version is 1 for a size scale of 1 and 2
    /// otherwise, and ReadHeader checks this pairing against the stored exponent.
    /// </summary>
    internal static byte[] EncodeHeader(MarketDepthRecordingHeader header)
    {
        ValidateHeader(header);
        var providerBytes = System.Text.Encoding.UTF8.GetBytes(header.Provider);
        var symbolBytes = System.Text.Encoding.UTF8.GetBytes(header.Symbol);
        var totalBytes = FixedHeaderBytes + 1 + providerBytes.Length + 1 +
                         symbolBytes.Length + 4;
        var bytes = new byte[totalBytes];
        var span = bytes.AsSpan();
        FileMagic.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(
            span[4..],
            header.SizeScale == 1 ? Version : FractionalQuantityVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], checked((ushort)totalBytes));
        span[8] = (byte)header.PriceScale;
        span[9] = EncodeSizeScale(header.SizeScale);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], (ushort)header.Levels);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..], DateToYmd(header.Date));
        // A tick that is missing, non-positive or not exact at the price scale is stored as 0,
        // which ReadHeader turns back into a null TickSize.
        var tickScaled = header.TickSize is > 0
            ? TryScalePrice(header.TickSize.Value, header.PriceScale)
            : 0;
        BinaryPrimitives.WriteInt64LittleEndian(span[16..], tickScaled);
        BinaryPrimitives.WriteInt64LittleEndian(span[24..], header.CreatedUnixMilliseconds);
        var offset = FixedHeaderBytes;
        span[offset++] = (byte)providerBytes.Length;
        providerBytes.CopyTo(span[offset..]);
        offset += providerBytes.Length;
        span[offset++] = (byte)symbolBytes.Length;
        symbolBytes.CopyTo(span[offset..]);
        offset += symbolBytes.Length;
        // The trailing CRC32C covers every byte before it, both the fixed part and the strings.
        BinaryPrimitives.WriteUInt32LittleEndian(
            span[offset..],
            ComputeCrc32C(span[..offset]));
        return bytes;
    }

    /// <summary>
    /// Reads the header that EncodeHeader wrote at the start of the stream. Returns null when the
    /// bytes are not a complete, checksummed header of a known version, so a writer can recreate
    /// the file; headerLength is then 0.
    /// </summary>
    internal static MarketDepthRecordingHeader? ReadHeader(Stream stream, string path, out int headerLength)
    {
        headerLength = 0;
        stream.Position = 0;
        Span<byte> fixedPart = stackalloc byte[FixedHeaderBytes];
        if (!ReadExactly(stream, fixedPart) || !fixedPart[..4].SequenceEqual(FileMagic))
            return null;

        var version = BinaryPrimitives.ReadUInt16LittleEndian(fixedPart[4..]);
        int totalBytes = BinaryPrimitives.ReadUInt16LittleEndian(fixedPart[6..]);
        int priceScale = fixedPart[8];
        int sizeExponent = fixedPart[9];
        // The length bounds are 46 bytes (two empty strings) and 174 bytes (two 64-byte strings).
        // Version 1 must pair with size exponent 0, and version 2 with a non-zero exponent.
        if (version is not (Version or FractionalQuantityVersion) ||
            totalBytes < FixedHeaderBytes + 6 || totalBytes > FixedHeaderBytes + 65 + 65 + 4 ||
            priceScale > MaxPriceScale || sizeExponent > MaxPriceScale ||
            (version == Version) != (sizeExponent == 0))
            return null;

        var bytes = new byte[totalBytes];
        fixedPart.CopyTo(bytes);
        if (!ReadExactly(stream, bytes.AsSpan(FixedHeaderBytes)))
            return null;

        var span = bytes.AsSpan();
        // The checksum is verified before the string length bytes are parsed.
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(totalBytes - 4)..]) != ComputeCrc32C(span[..(totalBytes - 4)]))
            return null;

        var offset = FixedHeaderBytes;
        int providerLength = span[offset++];
        // The +1 keeps room for the symbol length byte; the symbol must then end exactly where the
        // CRC begins.
        if (offset + providerLength + 1 > totalBytes - 4)
            return null;
        var provider = System.Text.Encoding.UTF8.GetString(span.Slice(offset, providerLength));
        offset += providerLength;
        int symbolLength = span[offset++];
        if (offset + symbolLength != totalBytes - 4)
            return null;
        var symbol = System.Text.Encoding.UTF8.GetString(span.Slice(offset, symbolLength));

        DateOnly date;
        try { date = YmdToDate(BinaryPrimitives.ReadInt32LittleEndian(span[12..])); }
        catch (ArgumentOutOfRangeException) { return null; }

        var tickScaled = BinaryPrimitives.ReadInt64LittleEndian(span[16..]);
        headerLength = totalBytes;
        return new MarketDepthRecordingHeader
        {
            SizeScale = PowerOfTen(sizeExponent),
            Provider = provider,
            Symbol = symbol,
            PriceScale = priceScale,
            TickSize = tickScaled > 0 ? UnscalePrice(tickScaled, priceScale) : null,
            Levels = BinaryPrimitives.ReadUInt16LittleEndian(span[10..]),
            Date = date,
            CreatedUnixMilliseconds = BinaryPrimitives.ReadInt64LittleEndian(span[24..]),
        };
    }

    /// <summary>
    /// Throws on the first rule broken. The size scale is checked only by calling EncodeSizeScale
    /// for its exception, and the result is discarded.
    /// </summary>
    internal static void ValidateHeader(MarketDepthRecordingHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        if (string.IsNullOrWhiteSpace(header.Provider) ||
            System.Text.Encoding.UTF8.GetByteCount(header.Provider) > 64)
            throw new ArgumentException("provider is required and must be at most 64 UTF-8 bytes", nameof(header));
        if (string.IsNullOrWhiteSpace(header.Symbol) ||
            System.Text.Encoding.UTF8.GetByteCount(header.Symbol) > 64)
            throw new ArgumentException("symbol is required and must be at most 64 UTF-8 bytes", nameof(header));
        if (header.Levels is < 1 or > MaxLevels)
            throw new ArgumentOutOfRangeException(nameof(header), header.Levels, "levels must be 1..100");
        if (header.PriceScale is < 0 or > MaxPriceScale)
            throw new ArgumentOutOfRangeException(nameof(header), header.PriceScale, "price scale must be 0..9");
        EncodeSizeScale(header.SizeScale);
    }

    /// <summary>
    /// Finds the exponent whose power of ten equals sizeScale, so 1000 gives 3 while 250 and 0
    /// throw.
    /// </summary>
    private static byte EncodeSizeScale(long sizeScale)
    {
        byte scale = 0;
        while (scale <= MaxPriceScale)
        {
            if (PowerOfTen(scale) == sizeScale)
                return scale;
            scale++;
        }

        throw new ArgumentOutOfRangeException(nameof(sizeScale), "size_scale must be a power of ten from 1..1,000,000,000");
    }

    private static long TryScalePrice(decimal price, int scale)
    {
        try { return ScalePrice(price, scale); }
        catch (ArgumentException) { return 0; }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. Returns false when the stream
    /// ends first, leaving destination partly filled.
    /// </summary>
    internal static bool ReadExactly(
        Stream stream,
        Span<byte> destination)
    {
        var read = 0;
        while (read < destination.Length)
        {
            var count = stream.Read(
                destination[read..]);
            if (count == 0)
                return false;

            read += count;
        }

        return true;
    }

    /// <summary>
    /// Feeds eight bytes at a time as a little-endian word, then any remaining bytes one at a time.
    /// Because the state is complemented on entry and exit, passing an earlier result as seed
    /// continues that checksum over more data.
    /// </summary>
    internal static uint ComputeCrc32C(ReadOnlySpan<byte> data, uint seed = 0)
    {
        var crc = ~seed;
        while (data.Length >= sizeof(ulong))
        {
            crc = System.Numerics.BitOperations.Crc32C(
                crc,
                BinaryPrimitives.ReadUInt64LittleEndian(data));
            data = data[sizeof(ulong)..];
        }
        foreach (var value in data)
            crc = System.Numerics.BitOperations.Crc32C(crc, value);
        return ~crc;
    }

    /// <summary>
    /// Reverses ZigZagEncode: even inputs give non-negative values (4 becomes 2) and odd inputs
    /// give negative ones (3 becomes -2).
    /// </summary>
    internal static long ZigZagDecode(ulong value) =>
        (long)(value >> 1) ^ -((long)value & 1L);

    /// <summary>
    /// Interleaves signs so that 0 maps to 0, -1 to 1, 1 to 2 and -2 to 3, keeping small magnitudes
    /// of either sign short as varints.
    /// </summary>
    internal static ulong ZigZagEncode(long value) =>
        unchecked((ulong)((value << 1) ^ (value >> 63)));
}
