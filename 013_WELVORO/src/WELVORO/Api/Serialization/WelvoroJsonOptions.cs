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

    /// <summary>The same with the enum and null handling chosen: enums as names or numbers, null members written or left out.</summary>
    public static JsonSerializerOptions Create(bool writeIndented, bool camelCase, bool enumsAsStrings, bool omitNulls)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = writeIndented,
            PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
            DefaultIgnoreCondition = omitNulls ? JsonIgnoreCondition.WhenWritingNull : JsonIgnoreCondition.Never
        };
        if (enumsAsStrings)
            options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>For reading request bodies: a member the JSON leaves out keeps its initializer's value.</summary>
    public static JsonSerializerOptions KeepInitializerDefaults { get; } = Create();
}
