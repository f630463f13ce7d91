/*
 * Declares a System.Text.Json source-generated serializer context for the native boundary, license
 * and strategy host message types. The class body stays empty because the source generator fills
 * in the metadata for each type listed in the attributes. Callers pass this context to the
 * serializer in place of runtime reflection.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Execution
{
    // These options apply to every listed type. For example, a property named RequestId is written
    // as "requestId", but "REQUESTID" still matches it on read. Enum values are written as member
    // names rather than numbers.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeBoundaryRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeBoundaryResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeBoundaryHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeBoundaryHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeBoundaryCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.NativeLicenseStatusResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.ActivateLicenseRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.RefreshLicenseResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.DeactivateLicenseRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Execution.StrategyHostStatusSnapshot))]
    public partial class NativeBoundaryJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
