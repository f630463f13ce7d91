/*
 * Defines two immutable response records for device pairing: one carries a pairing code with its
 * UTC expiry, server name, URLs, certificate SHA-256 and payload string, and the other carries the
 * paired device's id, name, server, URLs and token.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Endpoints;

public sealed record PairingCodeResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAtUtc")] DateTime ExpiresAtUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("serverName")] string ServerName,
    [property: System.Text.Json.Serialization.JsonPropertyName("urls")] IReadOnlyList<string> Urls,
    [property: System.Text.Json.Serialization.JsonPropertyName("certificateSha256")] string CertificateSha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("payload")] string Payload);

/// <summary>
/// Every property has an explicit lower-camel JSON name, so renaming a C# parameter leaves the wire
/// format unchanged.
/// </summary>
public sealed record PairDeviceResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceName")] string DeviceName,
    [property: System.Text.Json.Serialization.JsonPropertyName("serverName")] string ServerName,
    [property: System.Text.Json.Serialization.JsonPropertyName("urls")] IReadOnlyList<string> Urls,
    [property: System.Text.Json.Serialization.JsonPropertyName("token")] string Token);
