/*
 * Sends an action carrying a comma-joined channel list and reads whole text messages from the
 * socket. A send is bounded by both shutdown and a timeout, and a failed send aborts the socket.
 * Receiving joins frames into one timestamped byte array, returns null on a close frame, and
 * throws on non-text frames or oversize messages.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    private async Task<bool> TrySendChannelsAsync(string[] channels)
    {
        try
        {
            using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token);
            // The send is cancelled by whichever comes first: shutdown, or CloseTimeout elapsing.
            linkedSource.CancelAfter(CloseTimeout);
            await SendActionAsync(Resources.Messages.Rk(), string.Join(',', channels), linkedSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            return true;
        }
        catch (Exception exception)
        {
            Logger?.LogWarning(exception, Resources.Messages.RL());
            // Any failure, timeouts included, aborts the socket instead of rethrowing, and the
            // caller only sees false.
            socket.Abort();
            return false;
        }
    }

    private async Task<ReceivedMessage?> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        // One pooled 64 KiB buffer is reused for every receive, and a frame larger than this takes
        // several receives.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            using MemoryStream stream = new MemoryStream();
            while (true)
            {
                ValueWebSocketReceiveResult receiveResult = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                // A close frame raises a status event, and null tells the caller that no message
                // follows.
                if (receiveResult.MessageType == WebSocketMessageType.Close)
                {
                    RaiseHandlers(statusChanged, new MassiveStreamStatusEvent(Resources.Messages.gt(), Resources.Messages.Ri()), Resources.Messages.Gz());
                    return null;
                }
                if (receiveResult.MessageType != WebSocketMessageType.Text)
                {
                    throw new InvalidDataException($"{Resources.Messages.RJ()}{receiveResult.MessageType}{Resources.Messages.ah()}");
                }
                // The check runs before writing, so the limit applies to the whole joined message.
                // For example, 4,190,000 bytes held plus a 10,000-byte chunk exceeds 4,194,304 and
                // throws.
                if (stream.Length + receiveResult.Count > 4194304)
                {
                    throw new InvalidDataException($"{Resources.Messages.Rj()}{4194304}{Resources.Messages.RK()}");
                }
                stream.Write(buffer, 0, receiveResult.Count);
                if (receiveResult.EndOfMessage)
                {
                    break;
                }
            }
            // The timestamp is taken after the last frame, so it marks when the full message was
            // assembled, in Stopwatch ticks.
            long timestamp = Stopwatch.GetTimestamp();
            return new ReceivedMessage(stream.ToArray(), timestamp);
        }
        finally
        {
            // Runs on return, close and throw alike, so the rented buffer goes back to the pool.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
