using System.Text.Json;

namespace WELVORO.Api.Serialization;

/// <summary>Serializer options for the API's own files.</summary>
public static class WelvoroJsonOptions
{
    public static JsonSerializerOptions Create(bool writeIndented = false, bool camelCase = true) => new(JsonSerializerDefaults.General)
    {
        WriteIndented = writeIndented,
        PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
        PropertyNameCaseInsensitive = true
    };
}
