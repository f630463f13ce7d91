using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Licensing.Client;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SignedLicenseEnvelope))]
[JsonSerializable(typeof(LicenseEntitlementPayload))]
[JsonSerializable(typeof(LicenseHardwareFingerprint))]
[JsonSerializable(typeof(NativeMachineFingerprint))]
[JsonSerializable(typeof(BuildIdentitySnapshot))]
[JsonSerializable(typeof(LicenseActivationApiRequest))]
[JsonSerializable(typeof(LicenseRefreshApiRequest))]
[JsonSerializable(typeof(LicenseDeactivateApiRequest))]
[JsonSerializable(typeof(LicenseEnvelopeApiResponse))]
[JsonSerializable(typeof(LicenseUserTradingSettingsRequest))]
[JsonSerializable(typeof(WELVORO.Execution.UserTradingSettingsResponse))]
[JsonSerializable(typeof(LicenseNoticeStatusApiRequest))]
[JsonSerializable(typeof(LicenseNoticeAcceptApiRequest))]
[JsonSerializable(typeof(LicenseNoticeStatusApiResponse))]
[JsonSerializable(typeof(LicenseNoticeAcceptApiResponse))]
[JsonSerializable(typeof(List<LicenseNoticeQueuedAcceptance>))]
[JsonSerializable(typeof(List<LicenseDenialCodes.LicenseIdentity>))]
[JsonSerializable(typeof(NativeLicenseProofPayload))]
internal partial class LicenseJsonContext : JsonSerializerContext
{
}
