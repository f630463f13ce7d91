/*
 * Supplies System.Text.Json with compile-time generated serialization metadata for the API's
 * request, response, health, crash-reporting and dataset contracts, so these types can be read and
 * written without reflection. The source generator fills in this partial class from the
 * attributes, and each JsonSerializable entry yields metadata for that type and the types it
 * contains. A type with no entry and not reachable from one gets no metadata from this context.
 * The array of IndexUniverseDescription has its own entry beside the element type, so top-level
 * arrays are covered too.
 */
namespace WELVORO.Api.Serialization
{
    using global::System.Text.Json.Serialization;

    // These options apply to every listed type: property names are written in camelCase, reading
    // matches names regardless of case, null-valued properties are left out of output, and enums
    // travel as their names rather than numbers. For example, a null property is omitted, and an
    // enum value is written as its member name, such as "Active" instead of 1.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.PairedDevicesResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.PairingCodeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.PairDeviceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.PairDeviceResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.RenameDeviceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Security.DeviceAccess.PairedDevice))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Models.IndexUniverseDescription[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Models.IndexUniverseDescription))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Models.IndexUniverseMembershipResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Models.DeclaredInstrumentsPreviewErrorResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Engine.IndexUniverseDataset))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Services.RequiredLiveSessionHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Services.RequiredLiveSessionsHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Services.CrashReporting.CrashReportingState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.CrashReportingChoice))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.UiErrorReport))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.CrashReportAcceptedResponse))]
    public partial class PlatformContractJsonContext : JsonSerializerContext
    {
    }
}
