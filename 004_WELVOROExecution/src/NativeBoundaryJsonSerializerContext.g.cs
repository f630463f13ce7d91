using System.Text.Json.Serialization;

namespace WELVORO.Execution;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(NativeBoundaryRequest))]
[JsonSerializable(typeof(NativeBoundaryResponse))]
[JsonSerializable(typeof(NativeBoundaryHelloPayload))]
[JsonSerializable(typeof(NativeBoundaryHealthSnapshot))]
[JsonSerializable(typeof(NativeBoundaryCapabilities))]
[JsonSerializable(typeof(NativeLicenseStatusResponse))]
[JsonSerializable(typeof(ActivateLicenseRequest))]
[JsonSerializable(typeof(RefreshLicenseResponse))]
[JsonSerializable(typeof(DeactivateLicenseRequest))]
[JsonSerializable(typeof(StrategyHostRequest))]
[JsonSerializable(typeof(StrategyHostResponse))]
[JsonSerializable(typeof(StrategyHostHelloPayload))]
[JsonSerializable(typeof(StrategyHostHealthSnapshot))]
[JsonSerializable(typeof(StrategyHostCapabilities))]
[JsonSerializable(typeof(StrategyHostStatusSnapshot))]
public partial class NativeBoundaryJsonSerializerContext : JsonSerializerContext
{
}
