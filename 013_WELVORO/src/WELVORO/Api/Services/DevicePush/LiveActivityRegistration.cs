namespace WELVORO.Api.Services.DevicePush;

/// <summary>A device's Live Activity push token for one activity, with the app bundle it belongs to.</summary>
public sealed record LiveActivityRegistration
{
    public required string DeviceId { get; init; }
    public required string ActivityId { get; init; }
    public required string Token { get; init; }
    public required string BundleId { get; init; }
}
