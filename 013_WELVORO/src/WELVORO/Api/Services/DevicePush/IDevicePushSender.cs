namespace WELVORO.Api.Services.DevicePush;

/// <summary>A push service that delivers user alerts and live-activity updates to registered devices.</summary>
public interface IDevicePushSender
{
    Task<DevicePushResult> SendAsync(DeviceRegistration target, DevicePushNotice notice);

    Task<DevicePushResult> SendLiveActivityAsync(DeviceRegistration target, string activityToken, LiveActivityState state);
}
