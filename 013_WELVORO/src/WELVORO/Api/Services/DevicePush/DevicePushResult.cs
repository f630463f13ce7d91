namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// How one push send went: delivered, or refused because the device token is gone and the
/// registration should be dropped.
/// </summary>
public sealed record DevicePushResult(bool Delivered, bool Gone)
{
    public static DevicePushResult Ok { get; } = new(true, false);

    public static DevicePushResult GoneResult { get; } = new(false, true);
}
