/*
 * Declares a source-generated System.Text.Json context that provides compile-time metadata for
 * every type listed below. These include license envelopes, entitlement payloads, fingerprints,
 * build snapshots, activation, refresh and deactivation requests, notice messages and
 * trading-settings messages. Serialization through this context therefore needs no
 * reflection-based type discovery.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Engine.Native;
using System.Text.Encodings.Web;
using System.Security.Cryptography;

namespace WELVORO.Licensing.Client;

// Options apply to every registered type: properties are written in camelCase, reads match names
// regardless of case, and null properties are omitted when writing. A type must be listed here
// before this context can handle it. The LicenseIdentity list gets the explicit generated property
// name ListBrowserLicenseInstallation instead of one derived from its type.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(SignedLicenseEnvelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseEntitlementPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseHardwareFingerprint))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeMachineFingerprint))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BuildIdentitySnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseActivationApiRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseRefreshApiRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseDeactivateApiRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseEnvelopeApiResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseUserTradingSettingsRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WELVORO.Execution.UserTradingSettingsResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseNoticeStatusApiRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseNoticeAcceptApiRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseNoticeStatusApiResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseNoticeAcceptApiResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<LicenseNoticeQueuedAcceptance>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<LicenseDenialCodes.LicenseIdentity>), TypeInfoPropertyName = "ListBrowserLicenseInstallation")]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeLicenseProofPayload))]
internal partial class LicenseJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
