using System.Text.Json.Serialization;

namespace WELVORO.Core.Policy;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(BrokerCredentialDocument))]
internal partial class MigratedBrokerCredentialJsonContext : JsonSerializerContext
{
}
