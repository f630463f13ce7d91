namespace WELVORO.Api.Services.DevicePush;

/// <summary>A push notice sent to a device, with the target it opens when tapped.</summary>
public sealed record DevicePushNotice(
    string Title,
    string Body,
    string Category,
    string CollapseId,
    bool TimeSensitive,
    DevicePushOpen Open);
