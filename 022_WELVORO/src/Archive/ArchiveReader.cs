using System.Security.Cryptography;

namespace Archive;

/// <summary>
/// Reads a stored archive of a known length and hashes every byte that passes. A source shorter
/// or longer than <c>expectedLength</c> is refused.
/// </summary>
internal sealed class ArchiveReader(Stream inner, long expectedLength, long offset, Action<long>? onRead) : Stream
{
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private string? sha256;

    /// <summary>Bytes read so far, counted from <c>offset</c>.</summary>
    public long BytesRead { get; private set; } = offset;

    /// <summary>The lowercase SHA-256 of the bytes read, once the source has been read to its end.</summary>
    public string Sha256 => sha256 ?? throw new InvalidOperationException("The archive has not been read to its end.");

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => expectedLength;
    public override long Position { get => BytesRead; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        BytesRead += read;
        if (BytesRead > expectedLength)
            throw new InvalidDataException($"The archive is longer than its {expectedLength} stored bytes.");
        hash.AppendData(buffer.Span[..read]);
        onRead?.Invoke(BytesRead);
        if (read == 0 && sha256 is null)
        {
            if (BytesRead != expectedLength)
                throw new InvalidDataException($"The archive ended after {BytesRead} of its {expectedLength} stored bytes.");
            sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        return read;
    }

    /// <summary>Reads what is left of the source, so that the hash covers all of it.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[81920];
        while (await ReadAsync(buffer, cancellationToken).ConfigureAwait(false) != 0)
        {
        }
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            hash.Dispose();
        base.Dispose(disposing);
    }
}
