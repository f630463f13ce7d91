using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Serialization;

/// <summary>
/// Options in the shape of WelvoroJsonSerializer's defaults (web defaults, enums as strings), for
/// callers that choose indentation and naming.
/// </summary>
public static class WelvoroJsonOptions
{
    public static JsonSerializerOptions Create(bool writeIndented = false, bool camelCase = true) => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = writeIndented,
        PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
        Converters = { new JsonStringEnumConverter() }
    };

    public static JsonSerializerOptions Create(bool indented) => Create(writeIndented: indented, camelCase: true);
}
