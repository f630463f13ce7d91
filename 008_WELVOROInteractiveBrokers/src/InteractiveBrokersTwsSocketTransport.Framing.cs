/*
 * Frames and decodes the messages exchanged with TWS over a NetworkStream, where each message is a
 * 4-byte big-endian length followed by a payload of null-terminated UTF-8 fields. WritePreamble
 * sends the API prefix plus a length-prefixed suffix, and WriteFrame length-prefixes later
 * payloads; both write under receiveLock. ReadFrame returns one payload, or null when the stream
 * ends cleanly. SplitNullTerminatedFields turns that payload into strings, and DecodeMessage reads
 * the first field as a message code and routes it either to a helper decoder or straight to
 * DispatchMessage. A dispatch is dropped unless its generation still equals activeGeneration, so
 * events tagged with an older generation never reach the callback.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    /// <summary>
    /// 16_777_216 is 2^24 bytes (16 MiB). ReadFrame rejects any larger declared length before
    /// allocating a buffer for it.
    /// </summary>
    private const int MaxMessageSize = 16_777_216;

    /// <summary>
    /// Message codes matched in DecodeMessage; other codes appear there as bare literals. Any code
    /// without a case is ignored.
    /// </summary>
    private const int TickPriceMsgId = 1;
    private const int TickSizeMsgId = 2;
    private const int NextValidIdMsgId = 9;
    private const int ManagedAccountsMsgId = 15;
    private const int ExecutionDataMsgId = 11;
    private const int CommissionAndFeesReportMsgId = 59;
    private const int LastTradePriceMsgId = 71;

    private void DispatchMessage(long generation, string eventName, params object?[] args)
    {
        // Volatile.Read makes a generation change made on another thread visible here. A mismatch
        // drops the event, and a null callbackHandler drops it too.
        if (generation != Volatile.Read(ref activeGeneration)) return;
        callbackHandler?.Invoke(eventName, args);
    }

    private void WritePreamble(NetworkStream stream)
    {
        // Layout is prefix, then a 4-byte big-endian length, then the suffix. With a prefix of P
        // bytes and a suffix of S bytes the frame is P + 4 + S bytes, and the length field holds
        // S.
        var frame = new byte[ApiPrefixBytes.Length + 4 + MessageSuffix.Length];
        ApiPrefixBytes.CopyTo(frame, 0);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(ApiPrefixBytes.Length, 4), MessageSuffix.Length);
        MessageSuffix.CopyTo(frame, ApiPrefixBytes.Length + 4);

        // The whole frame goes out in one Write under the lock, so frames from concurrent senders
        // cannot interleave on the wire.
        lock (receiveLock)
        {
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
    }

    private void WriteFrame(NetworkStream stream, byte[] payload)
    {
        // Example: a 10-byte payload becomes a 14-byte frame beginning 00 00 00 0A.
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), payload.Length);
        payload.CopyTo(frame, 4);

        lock (receiveLock)
        {
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
    }

    private static byte[]? ReadFrame(NetworkStream outgoingStream)
    {
        // Read may return fewer bytes than asked for, so the prefix is filled in a loop until all
        // 4 bytes arrive.
        var prefix = new byte[4];
        var offset = 0;
        while (offset < 4)
        {
            var read = outgoingStream.Read(prefix, offset, 4 - offset);
            // Zero bytes before any prefix byte means the peer closed between messages, reported
            // as null. Zero bytes after a partial prefix is a truncated message and throws.
            if (read == 0)
            {
                if (offset != 0) throw new EndOfStreamException("TWS closed mid-message.");
                return null;
            }

            offset += read;
        }

        var size = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // A length of zero, a negative value (high bit set) or more than MaxMessageSize throws,
        // and nothing is allocated.
        if (size is <= 0 or > MaxMessageSize)
        {
            throw new InvalidDataException($"Unexpected TWS message size {size}.");
        }

        var bytes = new byte[size];
        var received = 0;
        while (received < size)
        {
            // The payload is also read in a loop. End of stream before size bytes arrive throws
            // rather than returning a short array.
            var read = outgoingStream.Read(bytes, received, size - received);
            if (read == 0) throw new EndOfStreamException("TWS closed mid-message.");
            received += read;
        }

        return bytes;
    }

    internal static string[] SplitNullTerminatedFields(byte[] message)
    {
        // InitialBufferCapacity only sets the list's starting capacity; the list grows as needed.
        var fields = new List<string>(InitialBufferCapacity);
        var start = 0;
        for (var index = 0; index < message.Length; index++)
        {
            // Each zero byte ends a field, and back-to-back zeros give empty strings. Example:
            // bytes "4\0\0ab\0" yield ["4", "", "ab"], and the final terminator adds no trailing
            // empty field.
            if (message[index] == 0)
            {
                fields.Add(index == start ? string.Empty : Encoding.UTF8.GetString(message, start, index - start));
                start = index + 1;
            }
        }

        // Bytes after the last zero are kept as one last field, so an unterminated tail is not
        // lost.
        if (start < message.Length)
        {
            fields.Add(Encoding.UTF8.GetString(message, start, message.Length - start));
        }

        return fields.ToArray();
    }

    /// <summary>
    /// Null is ignored, and any exception thrown by Dispose is swallowed.
    /// </summary>
    private static void DisposeQuietly(IDisposable? disposable)
    {
        if (disposable is null) return;

        try
        {
            disposable.Dispose();
        }
        catch
        {
        }
    }

    private void DecodeMessage(string[] fields, int serverVersion, long generation)
    {
        var reader = new MessageReader(fields);
        // A first field that is missing or not an invariant-culture integer makes the whole
        // message be silently dropped.
        if (!int.TryParse(reader.ReadNext(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)) return;

        switch (code)
        {
            case TickPriceMsgId:
                DecodeOrderFields(ref reader, generation);
                break;
            case TickSizeMsgId:
                // Most cases skip one field after the code before reading the payload. Cases 81,
                // 94, 95, 100, 102, 108 and 109, and some helpers, read without this skip.
                reader.Skip(1);
                // Array initializer elements are evaluated left to right, so the reads consume
                // fields in the order the arguments are listed.
                DispatchMessage(generation, Resources.Messages.Code2Event(),
                    new object[] { reader.ReadInt(), reader.ReadInt(), reader.ReadDecimal() });
                break;
            case 3:
                DecodeExecution(ref reader, generation);
                break;
            case 4:
                DecodeByVersion(ref reader, serverVersion, generation);
                break;
            case 5:
                ReadAndDispatch(ref reader, serverVersion, generation);
                break;
            case NextValidIdMsgId:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code9Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 10:
                ReadContractDetails(ref reader, serverVersion, generation);
                break;
            case ExecutionDataMsgId:
                ReadExecutionDetails(ref reader, serverVersion, generation);
                break;
            case ManagedAccountsMsgId:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code15Event(),
                    new object[] { reader.ReadNext() });
                break;
            case 17:
                ReadPortfolioUpdate(ref reader, serverVersion, generation);
                break;
            case 45:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code45Event(),
                    new object[] { reader.ReadInt(), reader.ReadInt(), reader.ReadDouble() });
                break;
            case 46:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code46Event(),
                    new object[] { reader.ReadInt(), reader.ReadInt(), reader.ReadNext() });
                break;
            case 49:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code49Event(),
                    new object[] { reader.ReadLong() });
                break;
            case 52:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code52Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 53:
                reader.Skip(1);
                // Code 53 carries no payload values, so an empty argument array is dispatched.
                DispatchMessage(generation, Resources.Messages.Code53Event(), Array.Empty<object>());
                break;
            case 55:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code55Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 57:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code57Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 58:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code58Event(),
                    new object[] { reader.ReadInt(), reader.ReadInt() });
                break;
            case CommissionAndFeesReportMsgId:
                ReadScannerData(ref reader, generation);
                break;
            case 63:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code63Event(),
                    new object[] { reader.ReadInt(), reader.ReadNext(), reader.ReadNext(), reader.ReadNext(), reader.ReadNext() });
                break;
            case 64:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code64Event(),
                    new object[] { reader.ReadInt() });
                break;
            case LastTradePriceMsgId:
                ReadFundamentalData(ref reader, generation);
                break;
            case 72:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code72Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 73:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code73Event(),
                    new object[] { reader.ReadInt(), reader.ReadNext(), reader.ReadNext(), reader.ReadNext(), reader.ReadNext(), reader.ReadNext() });
                break;
            case 74:
                reader.Skip(1);
                DispatchMessage(generation, Resources.Messages.Code74Event(),
                    new object[] { reader.ReadInt() });
                break;
            case 79:
                ReadTickByTick(ref reader, serverVersion, generation);
                break;
            case 81:
                // Fields are read starting from the one right after the code, with no field
                // skipped.
                DispatchMessage(generation, Resources.Messages.Code81Event(),
                    new object[] { reader.ReadInt(), reader.ReadDoubleOrMax(), reader.ReadNext(), reader.ReadInt() });
                break;
            case 93:
                ReadHistogramData(ref reader, generation);
                break;
            case 94:
                DispatchMessage(generation, Resources.Messages.Code94Event(),
                    new object[] { reader.ReadInt(), reader.ReadDoubleOrMax(), reader.ReadDoubleOrMax(), reader.ReadDoubleOrMax() });
                break;
            case 95:
                DispatchMessage(generation, Resources.Messages.Code95Event(),
                    new object[] { reader.ReadInt(), reader.ReadDecimal(), reader.ReadDoubleOrMax(), reader.ReadDoubleOrMax(), reader.ReadDoubleOrMax(), reader.ReadDoubleOrMax() });
                break;
            case 99:
                ReadCompletedOrder(ref reader, generation);
                break;
            case 100:
                DispatchMessage(generation, Resources.Messages.Code100Event(),
                    new object[] { reader.ReadLong(), reader.ReadInt(), reader.ReadInt() });
                break;
            case 101:
                DispatchAccountUpdate(ref reader, serverVersion, generation);
                break;
            case 102:
                // Code 102 dispatches an event with no arguments and reads no fields.
                DispatchMessage(generation, Resources.Messages.ToDate(), Array.Empty<object>());
                break;
            case 108:
                DispatchMessage(generation, Resources.Messages.Code108Event(),
                    new object[] { reader.ReadInt(), reader.ReadNext(), reader.ReadNext() });
                break;
            case 109:
                DispatchMessage(generation, Resources.Messages.Code109Event(),
                    new object[] { reader.ReadLong() });
                break;
        }
    }

    /// <summary>
    /// Reads one field set but can raise two events: a price event, then a size event for some tick
    /// types.
    /// </summary>
    private void DecodeOrderFields(ref MessageReader reader, long generation)
    {
        // Order after the skip: ticker id, tick type, price, size, attribute mask.
        reader.Skip(1);
        var tickerId = reader.ReadInt();
        var tickType = reader.ReadInt();
        var price = reader.ReadDoubleOrMax();
        var size = reader.ReadDecimal();
        var attributeMask = reader.ReadInt();

        // Bits 1, 2 and 4 of the mask become three named booleans. Example: a mask of 5 sets the
        // first and third flags to true and the second to false.
        var attributes = TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.AttributeFlag1(), (attributeMask & 1) != 0),
            (Resources.Messages.AttributeFlag2(), (attributeMask & 2) != 0),
            (Resources.Messages.AttributeFlag4(), (attributeMask & 4) != 0),
        });
        DispatchMessage(generation, Resources.Messages.Code1Event(),
            new object[] { tickerId, tickType, price, attributes });

        // Maps the price tick type to a matching size tick type, for example 1 to 0, 2 to 3 and 68
        // to 71. Any type with no mapping gives -1, and then no size event is sent.
        var sizeTickType = tickType switch
        {
            1 => 0,
            2 => 3,
            4 => 5,
            66 => MarketDataTypeCode,
            67 => FrozenMarketDataCode,
            68 => 71,
            _ => -1,
        };

        if (sizeTickType >= 0)
        {
            // Example: tick type 2 with size 100 dispatches Code1Event and then Code2Event with
            // (tickerId, 3, 100).
            DispatchMessage(generation, Resources.Messages.Code2Event(),
                new object[] { tickerId, sizeTickType, size });
        }
    }

    /// <summary>
    /// Reads eleven fields in a fixed order with no leading skip, so the read order must match the
    /// field order in the message.
    /// </summary>
    private void DecodeExecution(ref MessageReader reader, long generation)
    {
        var orderId = reader.ReadInt();
        var status = reader.ReadNext();
        var filled = reader.ReadDecimal();
        var remaining = reader.ReadDecimal();
        var averagePrice = reader.ReadDouble();
        var permanentId = reader.ReadLong();
        var parentId = reader.ReadInt();
        var lastPrice = reader.ReadDouble();
        var clientId = reader.ReadInt();
        var reason = reader.ReadNext();
        var capPrice = reader.ReadDouble();
        DispatchMessage(generation, Resources.Messages.Code3Event(),
            new object[] { orderId, status, filled, remaining, averagePrice, permanentId, parentId, lastPrice, clientId, reason, capPrice });
    }

    private void DecodeByVersion(ref MessageReader reader, int serverVersion, long generation)
    {
        // Servers below ExtendedFieldsVersion put one extra field ahead of the id, and it is
        // skipped here.
        if (serverVersion < ExtendedFieldsVersion)
        {
            reader.Skip(1);
        }

        var id = reader.ReadInt();
        var errorCode = reader.ReadInt();
        var message = reader.ReadNext();
        // The details field exists only from ServerVersion166, and the timestamp only from
        // ExtendedFieldsVersion. Older servers get an empty string and 0L instead, so those fields
        // are never read.
        var details = serverVersion >= ServerVersion166 ? reader.ReadNext() : string.Empty;
        var timestamp = serverVersion >= ExtendedFieldsVersion ? reader.ReadLong() : 0L;
        // The argument order (id, timestamp, errorCode, message, details) differs from the read
        // order, so the timestamp comes second even though it is read last.
        DispatchMessage(generation, Resources.Messages.Code4Event(),
            new object[] { id, timestamp, errorCode, message, details });
    }
}
