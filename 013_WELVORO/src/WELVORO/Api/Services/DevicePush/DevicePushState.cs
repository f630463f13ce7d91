/*
 * Two immutable records for device push registration: the request a client sends, and the stored
 * registration, which adds an environment and an update time.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Services.DevicePush;

public sealed record DevicePushRegistrationRequest
{
    public required string DeviceId { get; init; }
    public required string Platform { get; init; }
    public string? Token { get; init; }
    public IReadOnlyList<string>? Kinds { get; init; }
    public DevicePushQuietHours? QuietHours { get; init; }
}

/// <summary>
/// Repeats the request's fields, where Token, Kinds and QuietHours may be null, and adds
/// Environment and UpdatedUtc.
/// </summary>
public sealed record DevicePushRegistration {
    public required string DeviceId { get; init; }
    public required string Platform { get; init; }
    public string? Token { get; init; }
    public string? Environment { get; init; }
    public IReadOnlyList<string>? Kinds { get; init; }
    public DevicePushQuietHours? QuietHours { get; init; }
    public DateTime UpdatedUtc { get; init; }
}
