using System.Buffers.Binary;
using App.Collections;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Reads the header and block table of a .ammdepth recording written by
/// <see cref="MarketDepthRecordingWriter"/>. A torn tail after the last valid block is ignored.
/// </summary>
public sealed class MarketDepthRecordingReader : IDisposable
{
    private readonly FileStream stream;

    private MarketDepthRecordingReader(FileStream stream, MarketDepthRecordingHeader header, MarketDepthSnapshot scan)
    {
        this.stream = stream;
        Header = header;
        Blocks = scan.Blocks;
        ValidLength = scan.ValidLength;
    }

    public MarketDepthRecordingHeader Header { get; }

    public IReadOnlyList<MarketDepthBlockInfo> Blocks { get; }

    /// <summary>Offset just past the last valid block, or the header length when there is none.</summary>
    public long ValidLength { get; }

    public long RecordCount => Blocks.Sum(block => (long)block.RecordCount);

    public DateTime? FirstTimestampUtc => Blocks.Count == 0 ? null : MarketDepthRecordingFormat.FromUnixMilliseconds(Blocks[0].FirstTimestampUnixMilliseconds);

    public DateTime? LastTimestampUtc => Blocks.Count == 0 ? null : MarketDepthRecordingFormat.FromUnixMilliseconds(Blocks[^1].LastTimestampUnixMilliseconds);

    /// <summary>
    /// Opens a recording for reading, looking at no more than <paramref name="lengthLimit"/> bytes.
    /// Returns null when the file does not exist or has no readable header.
    /// </summary>
    public static MarketDepthRecordingReader? Open(string path, long? lengthLimit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            return null;

        // The writer keeps the file open with FileShare.Read, so readers must allow writing.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            long end = lengthLimit is { } limit ? Math.Min(limit, stream.Length) : stream.Length;
            var header = MarketDepthRecordingFormat.ReadHeader(stream, path, out int headerLength);
            if (header is null || headerLength > end)
            {
                stream.Dispose();
                return null;
            }

            return new MarketDepthRecordingReader(stream, header, ScanBlocks(stream, path, headerLength, end, true));
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks the block frames from <paramref name="start"/> and stops at the first frame that is
    /// incomplete, oversized or, when <paramref name="verifyChecksums"/> is set, fails its CRC.
    /// </summary>
    internal static MarketDepthSnapshot ScanBlocks(Stream stream, string path, long start, long end, bool verifyChecksums)
    {
        var blocks = new List<MarketDepthBlockInfo>();
        var header = new byte[MarketDepthRecordingFormat.BlockHeaderBytes];
        long offset = start;
        while (offset + header.Length <= end)
        {
            stream.Position = offset;
            if (!MarketDepthRecordingFormat.ReadExactly(stream, header) || !header.AsSpan(0, 4).SequenceEqual(MarketDepthRecordingFormat.BlockMagic))
                break;

            uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            if (payloadLength > MarketDepthRecordingFormat.MaxBlockPayloadBytes || offset + header.Length + payloadLength > end)
                break;

            if (verifyChecksums)
            {
                var payload = new byte[payloadLength];
                if (!MarketDepthRecordingFormat.ReadExactly(stream, payload))
                    break;
                uint checksum = MarketDepthRecordingFormat.ComputeCrc32C(header.AsSpan(0, 32));
                checksum = MarketDepthRecordingFormat.ComputeCrc32C(payload, checksum);
                if (checksum != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32)))
                    break;
            }

            blocks.Add(new MarketDepthBlockInfo(
                offset,
                (int)payloadLength,
                (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)),
                header[12],
                BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(16)),
                BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(24))));
            offset += header.Length + payloadLength;
        }

        return new MarketDepthSnapshot(blocks, offset);
    }

    /// <summary>Whether a block magic starts anywhere after <paramref name="from"/> and before <paramref name="end"/>.</summary>
    internal static bool SeekBlockMagic(Stream stream, long from, long end)
    {
        var magic = MarketDepthRecordingFormat.BlockMagic.ToArray();
        var buffer = new byte[64 * 1024];
        for (long position = from + 1; position + magic.Length <= end; position += buffer.Length - magic.Length + 1)
        {
            stream.Position = position;
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position));
            if (buffer.AsSpan(0, read).IndexOf(magic) >= 0)
                return true;
            if (read < buffer.Length)
                break;
        }

        return false;
    }

    public void Dispose() => stream.Dispose();
}
