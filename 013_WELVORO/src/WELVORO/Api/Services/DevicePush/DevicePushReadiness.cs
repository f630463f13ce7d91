namespace WELVORO.Api.Services.DevicePush;

/// <summary>How many paired devices can receive a kind of push, and why none can when the count is zero.</summary>
public sealed record DevicePushReadiness(int Ready, string? Reason);
