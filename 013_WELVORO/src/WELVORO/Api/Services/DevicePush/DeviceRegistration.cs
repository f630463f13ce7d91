namespace WELVORO.Api.Services.DevicePush;

/// <summary>Where a push goes: the device's token, the app topic and the push environment.</summary>
public sealed record DeviceRegistration(string DeviceToken, string Topic, string? Environment);
