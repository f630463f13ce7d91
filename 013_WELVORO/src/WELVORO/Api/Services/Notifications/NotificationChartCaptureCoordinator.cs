/*
 * Accepts uploaded chart images for outstanding capture requests and checks that each one is a
 * well-formed PNG before passing the bytes to whatever awaits that request. Pending requests sit
 * in a concurrent dictionary keyed by a 32-character hex id. An upload is matched to its entry and
 * rejected if the entry has expired, which also removes and cancels it. It is then validated and
 * used to complete the entry's Completion once. Validation walks the chunks in order, checking
 * each chunk's length and checksum. It requires a leading IHDR with bounded dimensions, at least
 * one non-empty IDAT, and an IEND that ends the buffer.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class NotificationChartCaptureCoordinator
{
    private WebSocketHandler? _webSocketHandler;
    /// <summary>
    /// 10 MiB (10,485,760 bytes); ValidatePng rejects any upload larger than this.
    /// </summary>
    public const int MaxPngBytes = 10 * 1024 * 1024;
    public const int MaxPendingCaptures = 64;
    /// <summary>
    /// Outstanding captures keyed by request id; in this code an entry is removed only when an
    /// upload finds it expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCapture> _pending = new();
    private readonly SemaphoreSlim _attachmentGate = new(1, 1);
    private TimeSpan _timeout;
    private Func<UiCommandWsMessage, Task<UiCommandDelivery>>? _dispatchAsync;

    public NotificationChartCaptureUploadResult TryAcceptUpload(string requestId, ReadOnlySpan<byte> png)
    {
        // A malformed id (not exactly 32 hex characters) gets the same NotFound answer as an
        // unknown one, without a dictionary lookup.
        if (string.IsNullOrWhiteSpace(requestId)
            || requestId.Length != 32
            || requestId.Any(c => !Uri.IsHexDigit(c))
            || !_pending.TryGetValue(requestId, out var pending))
            return new NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind.NotFound, "Capture was not expected.");
        if (pending.ExpiresAtUtc <= DateTime.UtcNow)
        {
            // TryRemove succeeds for only one caller, so an expired entry's waiter is cancelled at
            // most once even if several uploads race.
            if (_pending.TryRemove(requestId, out var expired))
                expired.Completion.TrySetCanceled();
            return new NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind.Expired, "Capture expired.");
        }

        if (!ValidatePng(png, out var error))
            return new NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind.InvalidImage, error);
        // ToArray copies the span because a span cannot be kept past this call; TrySetResult fails
        // if the capture was already completed or cancelled, which yields AlreadyCompleted.
        if (pending.Completion.TrySetResult(png.ToArray()))
            return new NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind.Accepted, "ok");

        return new NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind.AlreadyCompleted, "Capture already completed.");
    }

    internal static bool ValidatePng(ReadOnlySpan<byte> bytes, out string error)
    {
        error = string.Empty;
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // 33 bytes is the smallest possible candidate: the 8-byte signature plus a 12-byte chunk
        // frame around the 13-byte IHDR payload.
        if (bytes.Length < 33 || bytes.Length > MaxPngBytes || !bytes[..8].SequenceEqual(signature))
        {
            error = "Upload is not a PNG.";
            return false;
        }

        var offset = 8;
        var first = true;
        var sawIdat = false;
        var sawIend = false;
        // Each chunk needs at least 12 bytes: 4 for the length, 4 for the type and 4 for the
        // checksum.
        while (offset <= bytes.Length - 12)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4));
            // The sum is computed in long to avoid int overflow; for example, a declared length of
            // 100 at offset 8 needs 120 bytes in total.
            if (length > int.MaxValue || offset + 12L + length > bytes.Length)
            {
                error = "PNG chunk length is too large.";
                return false;
            }
            var typeBytes = bytes.Slice(offset + 4, 4);
            var data = bytes.Slice(offset + 8, (int)length);
            var checksumStored = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset + 8 + (int)length, 4));
            var checksumComputed = Checksum(typeBytes, data);
            if (checksumStored != checksumComputed)
            {
                error = "PNG chunk checksum is invalid.";
                return false;
            }
            var type = System.Text.Encoding.ASCII.GetString(typeBytes);
            if (first)
            {
                if (type != "IHDR" || length != 13)
                {
                    error = "PNG must start with a 13-byte IHDR chunk.";
                    return false;
                }
                var width = BinaryPrimitives.ReadUInt32BigEndian(data[..4]);
                var height = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4));
                // Example: 1920×1080 passes, but 8192×4000 is 32,768,000 pixels and fails the area
                // cap.
                if (width < 800 || width > 8192 || height < 450 || height > 8192 || (ulong)width * height > 32_000_000UL)
                {
                    error = "PNG IHDR dimensions are invalid.";
                    return false;
                }
                first = false;
            }
            else if (type == "IDAT")
            {
                // Only a non-empty IDAT counts as image data.
                sawIdat |= length > 0;
            }
            else if (type == "IEND")
            {
                // IEND must be empty and end exactly at the buffer's last byte, so any trailing
                // bytes are rejected.
                if (length != 0 || offset + 12 != bytes.Length)
                {
                    error = "PNG IEND chunk has invalid length.";
                    return false;
                }
                sawIend = true;
                break;
            }
            offset += 12 + (int)length;
        }
        if (!sawIdat || !sawIend)
        {
            error = "PNG is missing image data or IEND.";
            return false;
        }
        return true;
    }

}
