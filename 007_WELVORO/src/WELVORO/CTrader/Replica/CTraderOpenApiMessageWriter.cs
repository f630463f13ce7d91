/*
 * Wraps a protobuf message in a ProtoMessage envelope holding the numeric payload type, the
 * payload bytes and an optional client message id, then writes it to the stream as a 4-byte
 * big-endian length followed by the envelope bytes. The two enum overloads only cast their value
 * to uint and forward to the raw-number overload. A single-slot semaphore serializes writes, so
 * concurrent callers cannot interleave one frame's prefix and body with another's.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace WELVORO.CTrader.Replica;

public sealed class CTraderOpenApiMessageWriter
{
    private readonly Stream _stream;
    /// <summary>
    /// Binary semaphore guarding the prefix, body and flush sequence; unlike a lock statement, it
    /// can be held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(initialCount: 1, maxCount: 1);

    public CTraderOpenApiMessageWriter(Stream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    /// <summary>
    /// Typed overload accepting <see cref="ProtoOAPayloadType"/> enum values.
    /// </summary>
    public Task WriteAsync(IMessage payload, ProtoOAPayloadType payloadType, string clientMsgId, CancellationToken cancellationToken = default)
    {
        return WriteAsync(payload, (uint)payloadType, clientMsgId, cancellationToken);
    }

    /// <summary>
    /// Typed overload accepting <see cref="ProtoPayloadType"/> enum values (from CTrader protos).
    /// </summary>
    public Task WriteAsync(IMessage payload, ProtoPayloadType payloadType, string clientMsgId, CancellationToken cancellationToken = default)
    {
        return WriteAsync(payload, (uint)payloadType, clientMsgId, cancellationToken);
    }

    /// <summary>
    /// Overload taking the payload type as a raw number.
    /// </summary>
    public async Task WriteAsync(IMessage payload, uint payloadType, string clientMsgId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Serialization happens before the lock is taken, so only the stream writes run inside the
        // critical section.
        var messageBytes = payload.ToByteArray();
        var envelope = new ProtoMessage
        {
            PayloadType = payloadType,
            Payload = ByteString.CopyFrom(messageBytes)
        };
        // A null, empty or whitespace id leaves ClientMsgId unset.
        if (!string.IsNullOrWhiteSpace(clientMsgId))
        {
            envelope.ClientMsgId = clientMsgId;
        }

        var envelopeBytes = envelope.ToByteArray();
        // MUST use BigEndian — cTrader protocol requires big-endian message length prefix.
        var lengthPrefix = new byte[4];
        // Example: a 300-byte envelope gives the prefix bytes 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, envelopeBytes.Length);

        // If cancellation is signalled while waiting here, it throws before any byte is written.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(lengthPrefix, cancellationToken).ConfigureAwait(false);
            await _stream.WriteAsync(envelopeBytes, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed or cancelled write does not block later writers.
            _writeLock.Release();
        }
    }
}
