/*
 * Carries a device's remote access settings as an immutable record; JsonPropertyName attributes
 * set the serialized names, so PublicApiUrl is written as apiUrl, while enabled has no attribute
 * and follows the serializer's naming.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Endpoints;

public sealed record DeviceRemoteAccess(
    bool enabled,
    [property: System.Text.Json.Serialization.JsonPropertyName("apiUrl")] string? PublicApiUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("webBaseUrl")] string? PublicWebBaseUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("controlUrls")] IReadOnlyList<string> ControlUrls,
    [property: System.Text.Json.Serialization.JsonPropertyName("webUrl")] string? PublicWebUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("publicVisibilityWarning")] string? PublicVisibilityWarning);
