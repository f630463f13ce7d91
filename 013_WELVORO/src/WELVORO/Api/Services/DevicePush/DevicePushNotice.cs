namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// A push notice sent to a device: its kind, title and body, the id that collapses notices of one
/// thread, and the target it opens when tapped; a quiet notice plays no sound.
/// </summary>
public sealed record DevicePushNotice(
    string Kind,
    string Title,
    string Body,
    string? CollapseId)
{
    public DevicePushOpen? Open { get; init; }
    public bool Quiet { get; init; }
    public string? OpenId { get; init; }
}
