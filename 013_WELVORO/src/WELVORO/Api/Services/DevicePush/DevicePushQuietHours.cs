namespace WELVORO.Api.Services.DevicePush;

/// <summary>The hours in which a device asks not to be pushed to.</summary>
public sealed record DevicePushQuietHours;

/// <summary>The Firebase settings reported with the push status.</summary>
public sealed record DevicePushFirebaseOptions;
