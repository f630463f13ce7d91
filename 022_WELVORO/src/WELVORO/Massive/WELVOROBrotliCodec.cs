/*
 * Wraps a BrotliStream as a write-only stream: writes and flushes pass straight through, while
 * reading, seeking, length and position all throw NotSupportedException. Disposing it disposes the
 * inner Brotli stream, which finishes the compressed output. Whether the underlying stream is then
 * closed follows leaveOpen.
 */
using System.IO.Compression;

namespace WELVORO.Massive;

/// <summary>A Brotli compressing stream, at the level the archive writers ask for.</summary>
internal sealed class WELVOROBrotliCodec(
    Stream stream,
    WELVOROBrotliCodec.CompressionMode mode,
    WELVOROBrotliCodec.CompressionLevel level,
    bool leaveOpen) : Stream
{
    internal enum CompressionMode { Compress }

    internal enum CompressionLevel { Maximum }

    /// <summary>
    /// Maximum maps to SmallestSize, the densest and slowest setting; any other value would fall
    /// back to Optimal, though the enum holds only Maximum.
    /// </summary>
    private readonly BrotliStream brotli = new(
        stream,
        level == CompressionLevel.Maximum ? System.IO.Compression.CompressionLevel.SmallestSize : System.IO.Compression.CompressionLevel.Optimal,
        leaveOpen);

    /// <summary>Always Compress: this codec only writes.</summary>
    internal CompressionMode Mode { get; } = mode;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => brotli.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => brotli.FlushAsync(cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => brotli.Write(buffer, offset, count);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => brotli.WriteAsync(buffer, cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// The Brotli stream is disposed only when disposing is true; that dispose writes the last
    /// compressed block.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            brotli.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The async path awaits the Brotli dispose first, so remaining output is written before the
    /// base class finishes.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await brotli.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
