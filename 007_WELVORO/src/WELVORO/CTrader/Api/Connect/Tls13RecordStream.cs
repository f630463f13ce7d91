using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace WELVORO.CTrader.Api.Connect;

/// <summary>
/// Stream that adds TLS 1.3 record framing with AEAD protection on top of an inner stream.
///
/// Reads return plaintext from decrypted application-data records. Writes accept plaintext and emit
/// encrypted records. Writes are serialized by a lock. The read direction uses its own key and sequence.
///
/// Post-handshake messages are handled on the read path. NewSessionTicket is skipped. KeyUpdate advances
/// the read key and, when the peer asks for it, answers with a KeyUpdate of its own.
///
/// The write key is updated once its sequence number reaches <see cref="WriteKeyUpdateThreshold"/>.
///
/// On dispose, a close_notify alert is attempted before the inner stream is closed.
/// </summary>
public sealed class Tls13RecordStream : Stream
{
    // ── TLS 1.3 record constants ──

    // Content type IDs (first byte of each TLS record, and inner type of each decrypted record)
    internal const byte ContentTypeChangeCipherSpec = 20;
    internal const byte ContentTypeAlert = 21;
    internal const byte ContentTypeHandshake = 22;
    internal const byte ContentTypeApplicationData = 23;

    // Handshake message type for KeyUpdate
    internal const byte HandshakeTypeKeyUpdate = 24;

    // Handshake header: 1 byte type + 3 bytes length
    internal const byte HandshakeHeaderLength = 4;

    // RFC 8446 §5.1 record plaintext limit
    internal const int MaxPlaintextLength = 16384;

    // RFC 8446 §5.2: TLSCiphertext.length may not exceed 2^14 + 256.
    internal const int MaxCiphertextLength = 16640;

    static ulong writeKeyUpdateThreshold = 8388608;

    /// <summary>
    /// Number of records sealed with one write key before a KeyUpdate is sent.
    /// The default is 2^23.
    /// </summary>
    internal static ulong WriteKeyUpdateThreshold
    {
        get => writeKeyUpdateThreshold;
        set => writeKeyUpdateThreshold = value;
    }

    readonly Stream innerStream;
    readonly SemaphoreSlim writeLock = new(1, 1);
    readonly byte[] header = new byte[5];

    readonly Tls13TrafficKeys writeKeys;
    readonly Tls13TrafficKeys readKeys;
    byte[] plaintext = Array.Empty<byte>();
    int plaintextOffset;           // offset into plaintext
    byte[] pendingHandshake = Array.Empty<byte>(); // incomplete handshake message from the last record
    bool closeNotifyReceived;
    int disposed;                  // 0 = open, 1 = disposed

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Create a record stream wrapping <paramref name="inner"/>.
    /// <paramref name="initialPlaintext"/> is returned to readers before any record is read.
    /// </summary>
    public Tls13RecordStream(
        Stream inner,
        Tls13TrafficKeys write,
        Tls13TrafficKeys read,
        ReadOnlyMemory<byte> initialPlaintext = default)
    {
        ArgumentNullException.ThrowIfNull(inner);
        innerStream = inner;
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(read);
        writeKeys = write;
        readKeys = read;
        // ToArray copies the caller's bytes, so their buffer can be reused. With the default
        // value, the first read goes straight to the inner stream.
        plaintext = initialPlaintext.ToArray();
    }

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0)
            return 0;

        // Empty application records and handshake-only records leave the buffer drained, so the
        // loop reads on until data, EOF or close_notify.
        while (plaintextOffset >= plaintext.Length)
        {
            // After close_notify, every later read returns 0 without touching the inner stream.
            if (closeNotifyReceived)
                return 0;

            if (!await ReadNextRecordAsync(cancellationToken).ConfigureAwait(false))
                return 0;
        }

        // Any rest of the decrypted record stays buffered for the next read.
        int count = Math.Min(buffer.Length, plaintext.Length - plaintextOffset);
        plaintext.AsMemory(plaintextOffset, count).CopyTo(buffer);
        plaintextOffset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // Writes after dispose fail before waiting on the lock, which may already be disposed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);

        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Plaintext is split into records of at most 16384 bytes. For example, 40000 bytes
            // become 16384, 16384 and 7232.
            for (int offset = 0; offset < buffer.Length; offset += MaxPlaintextLength)
            {
                // Each chunk is sealed and written before the next one, all under one lock hold,
                // so records from concurrent writers never interleave.
                ReadOnlyMemory<byte> chunk = buffer.Slice(offset, Math.Min(MaxPlaintextLength, buffer.Length - offset));
                await WriteRecordAsync(ContentTypeApplicationData, chunk, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            writeLock.Release();
        }
    }

    public override void Flush() => innerStream.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => innerStream.FlushAsync(cancellationToken);

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    // Caller holds writeLock.
    async Task WriteRecordAsync(byte contentType, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        var record = writeKeys.Seal(contentType, payload.Span);
        await innerStream.WriteAsync(record, cancellationToken).ConfigureAwait(false);

        // Rotate write key once the AEAD sequence reaches the threshold (RFC 8446 §5.5)
        if (contentType == ContentTypeApplicationData && writeKeys.SequenceNumber >= WriteKeyUpdateThreshold)
        {
            // KeyUpdate(update_not_requested)
            var keyUpdate = writeKeys.Seal(ContentTypeHandshake, new byte[] { HandshakeTypeKeyUpdate, 0, 0, 1, 0 });
            await innerStream.WriteAsync(keyUpdate, cancellationToken).ConfigureAwait(false);
            // Same order as the answer path: the KeyUpdate goes out under the old key, then the
            // key advances. Only application data records count toward the threshold.
            writeKeys.Update();
        }
    }

    async Task<bool> ReadNextRecordAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // ── Read 5-byte header to determine payload length ──
            if (!await ReadFullAsync(header, true, cancellationToken).ConfigureAwait(false))
                return false;   // clean EOF at record boundary

            var contentType = header[0];
            // The big-endian length is in bytes 3–4. For example, 0x40 0x11 gives 16401, which is
            // accepted.
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3));

            // The first byte of legacy_record_version must be 3.
            if (header[1] != 3)
                throw new Tls13ProtocolException(StringTable.CachedString914());
            // 16640 is 16384 plus 256 bytes of AEAD expansion.
            if (length > MaxCiphertextLength)
                throw new Tls13ProtocolException(StringTable.CachedString914());

            var record = new byte[length];
            // EOF inside the record body throws instead of returning false.
            await ReadFullAsync(record, false, cancellationToken).ConfigureAwait(false);

            if (contentType != ContentTypeApplicationData)
            {
                // Unencrypted alert from the peer
                if (contentType == ContentTypeAlert)
                    throw new Tls13ProtocolException($"{StringTable.CachedString915()}{(record.Length <= 1 ? 0 : record[1])}{StringTable.LoadString387()}");

                throw new Tls13ProtocolException($"{StringTable.CachedString916()}{contentType}{StringTable.StringEntry101()}");
            }

            var (innerType, content) = readKeys.Open(header, record);

            switch (innerType)
            {
                case ContentTypeAlert:
                    // close_notify = 0
                    if (content.Length >= 2 && content[1] == 0)
                    {
                        closeNotifyReceived = true;
                        return false;
                    }
                    throw new Tls13ProtocolException($"{StringTable.CachedString918()}{(content.Length < 2 ? 0 : content[1])}{StringTable.StringEntry101()}");

                case ContentTypeHandshake:
                    await ProcessHandshakeAsync(content, cancellationToken).ConfigureAwait(false);
                    break;

                case ContentTypeApplicationData:
                    // Handshake messages must not be interleaved with other record types (RFC 8446 §5.1)
                    if (pendingHandshake.Length != 0)
                        throw new Tls13ProtocolException(StringTable.CachedString917());

                    plaintext = content;
                    plaintextOffset = 0;
                    return true;

                default:
                    throw new Tls13ProtocolException($"{StringTable.CachedString919()}{innerType}{StringTable.StringEntry101()}");
            }
        }
    }

    // Post-handshake messages (RFC 8446 §4.6); a message may span several records.
    async Task ProcessHandshakeAsync(byte[] input, CancellationToken cancellationToken)
    {
        byte[] data;
        if (pendingHandshake.Length != 0)
        {
            data = new byte[pendingHandshake.Length + input.Length];
            pendingHandshake.CopyTo(data, 0);
            input.CopyTo(data, pendingHandshake.Length);
        }
        else
        {
            data = input;
        }

        int offset = 0;
        while (data.Length - offset >= HandshakeHeaderLength)
        {
            var messageType = data[offset];
            // The length is 24-bit big-endian. For example, bytes 0x00 0x01 0x00 give 256.
            var messageLength = (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

            // The message is incomplete, so it stays in the pending bytes until more records
            // arrive.
            if (data.Length - offset - HandshakeHeaderLength < messageLength)
                break;

            var bodyStart = offset + HandshakeHeaderLength;
            offset += HandshakeHeaderLength + messageLength;

            // Type 4 is NewSessionTicket. The offset already points past its body, so the message
            // is simply dropped.
            if (messageType == 4)
            {
                // NewSessionTicket — skip
                continue;
            }

            if (messageType != HandshakeTypeKeyUpdate)
                throw new Tls13ProtocolException($"{StringTable.CachedString912()}{messageType}{StringTable.StringEntry101()}");

            if (messageLength != 1 || data[bodyStart] > 1)
                throw new Tls13ProtocolException(StringTable.CachedString910());

            // KeyUpdate must end at a record boundary
            if (offset != data.Length)
                throw new Tls13ProtocolException(StringTable.CachedString911());

            var updateRequested = data[bodyStart] == 1;
            // The read key advances only after the type, length, body value and record-boundary
            // checks pass, so a malformed KeyUpdate never changes the key.
            readKeys.Update();
            if (updateRequested)
                await SendKeyUpdateAsync(cancellationToken).ConfigureAwait(false);
        }

        // Leftover bytes, such as a 3-byte partial header or a body cut off by the record end, are
        // carried into the next handshake record.
        pendingHandshake = offset == data.Length ? Array.Empty<byte>() : data[offset..];
    }

    async Task SendKeyUpdateAsync(CancellationToken cancellationToken)
    {
        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // KeyUpdate(update_not_requested)
            var record = writeKeys.Seal(ContentTypeHandshake, new byte[] { HandshakeTypeKeyUpdate, 0, 0, 1, 0 });
            await innerStream.WriteAsync(record, cancellationToken).ConfigureAwait(false);
            // The KeyUpdate itself is sealed under the old key, and only records after it use the
            // new one, so Update must follow the write.
            writeKeys.Update();
        }
        finally
        {
            writeLock.Release();
        }
    }

    async Task<bool> ReadFullAsync(byte[] buffer, bool allowEof, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await innerStream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A clean EOF is only when no header byte has been read yet.
                if (total == 0 && allowEof)
                    return false;   // clean EOF at record boundary

                throw new EndOfStreamException("Partial TLS record");
            }
            total += read;
        }
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
        {
            TrySendCloseNotify();  // attempt TLS 1.3 close_notify alert

            // close_notify is tried first while the inner stream and write key are still usable.
            // The lock is disposed last because TrySendCloseNotify releases it.
            innerStream.Dispose();
            writeKeys.Dispose();
            readKeys.Dispose();
            writeLock.Dispose();
        }
        base.Dispose(disposing);
    }

    void TrySendCloseNotify()
    {
        // If a write holds the lock for more than 200 ms, the alert is skipped rather than
        // blocking dispose.
        if (!writeLock.Wait(TimeSpan.FromMilliseconds(200)))
            return;
        try
        {
            // Alert level 1 (warning), description 0 (close_notify).
            var record = writeKeys.Seal(ContentTypeAlert, new byte[] { 0x01, 0x00 });
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            var write = innerStream.WriteAsync(record, timeout.Token);
            // Both the token and the wait are limited to 500 ms, so dispose blocks for at most
            // about 700 ms in total.
            write.AsTask().Wait(TimeSpan.FromMilliseconds(500));
        }
        catch
        {
            // Best-effort.
        }
        finally
        {
            writeLock.Release();
        }
    }
}
