/*
 * Serializes values to camelCase JSON that omits null properties, using one shared options
 * instance whose static constructor puts the source-generated context at the front of its resolver
 * chain; Serialize looks up typed metadata for T and fails with NotSupportedException when none
 * resolves.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.BrokerManager.Serialization;

public static class BrokerManagerJsonSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    static BrokerManagerJsonSerializer()
    {
        // Index 0 means this context is asked first for type metadata.
        Options.TypeInfoResolverChain.Insert(0, BrokerManagerJsonSerializerContext.Default);
    }

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, GetRequiredTypeInfo<T>());
    }

    private static JsonTypeInfo<T> GetRequiredTypeInfo<T>()
    {
        // The pattern match also fails when the resolver returns null.
        if (Options.GetTypeInfo(typeof(T)) is JsonTypeInfo<T> typeInfo)
        {
            return typeInfo;
        }

        throw new NotSupportedException($"No source-generated JSON type info is registered for '{typeof(T).FullName}'.");
    }
}
