namespace WELVORO.Api.Services.DevicePush;

using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>An app installation's Live Activity push tokens.</summary>
public sealed record LiveActivityRegistration(
    string InstallationId, string NotificationToken, string? PushToStartToken,
    string? UpdateToken, DateTime RegisteredUtc, LiveActivityState? LastState);
