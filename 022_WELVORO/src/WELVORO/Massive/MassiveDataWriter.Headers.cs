using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    /// <summary>
    /// Reads the header that WriteHeaderWithVersion writes: the record count, where the 112-byte
    /// records start, the quantity scale and the price scale. Null, with the reason, when the file
    /// is not a complete trade tick file.
    /// </summary>
    private static (long RecordCount, long DataOffset, long QuantityScale, PriceScale Scale)? ReadTickFileHeader(string path, out string? failureReason)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);
            if (stream.Length < 32 || reader.ReadUInt32() != 0x424D4D41u || reader.ReadUInt16() != 3)
                return FailRead("not a Massive trade tick file", out failureReason);
            long recordCount = reader.ReadUInt32();
            var divisor = reader.ReadUInt32();
            var metadataLength = reader.ReadUInt16();
            var priceWidth = reader.ReadByte();
            reader.ReadByte();
            if (reader.ReadUInt16() != 112)
                return FailRead("unexpected record size", out failureReason);
            var dataOffset = 32L + metadataLength;
            if (dataOffset + recordCount * 112L > stream.Length)
                return FailRead("file is shorter than its records", out failureReason);
            failureReason = null;
            return (recordCount, dataOffset, ReadQuantityScale(path), new PriceScale(divisor, priceWidth == 10));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return FailRead(exception.Message, out failureReason);
        }
    }

    /// <summary>The quantity scale stored in the first 32 header bytes of a file.</summary>
    private static long ReadQuantityScale(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[32];
        stream.ReadExactly(header);
        return AmmbQuantityEncoding.ReadMassiveScale(header);
    }
}
