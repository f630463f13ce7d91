using System.IO.Hashing;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class NotificationChartCaptureCoordinator
{
    /// <summary>The CRC-32 of a PNG chunk, taken over its type and data.</summary>
    private static uint Checksum(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        var crc = new Crc32();
        crc.Append(type);
        crc.Append(data);
        return crc.GetCurrentHashAsUInt32();
    }
}

/// <summary>A chart capture asked of the UI, waiting for its image until it expires.</summary>
internal sealed record PendingCapture(DateTime ExpiresAtUtc)
{
    public TaskCompletionSource<byte[]> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public enum NotificationChartCaptureUploadKind
{
    NotFound,
    Expired,
    InvalidImage,
    Accepted,
    AlreadyCompleted
}

/// <summary>How an uploaded chart capture was received.</summary>
public sealed record NotificationChartCaptureUploadResult(NotificationChartCaptureUploadKind Kind, string Message);
