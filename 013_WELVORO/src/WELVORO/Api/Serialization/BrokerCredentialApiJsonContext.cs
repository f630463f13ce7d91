using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Core.Security;

namespace WELVORO.Api.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(BrokerCredentialUpdateRequest))]
[JsonSerializable(typeof(BrokerCredentialMigrateRequest))]
[JsonSerializable(typeof(BrokerCredentialStatus))]
[JsonSerializable(typeof(BrokerCredentialWriteReceipt))]
[JsonSerializable(typeof(BrokerCredentialErrorResponse))]
[JsonSerializable(typeof(BrokerCredentialsIndexResponse))]
[JsonSerializable(typeof(BrokerCredentialsSavedSettingsMigrationResponse))]
public partial class BrokerCredentialApiJsonContext : JsonSerializerContext
{
}
