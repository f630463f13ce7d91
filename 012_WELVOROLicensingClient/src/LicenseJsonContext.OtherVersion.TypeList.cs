using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Execution;
using LicenseDenialCodes;

namespace WELVORO.Licensing.Client;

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
[JsonSerializable(typeof(UserTradingSettingsResponse))]
[JsonSerializable(typeof(LicenseNoticeStatusApiRequest))]
[JsonSerializable(typeof(LicenseNoticeAcceptApiRequest))]
[JsonSerializable(typeof(LicenseNoticeStatusApiResponse))]
[JsonSerializable(typeof(LicenseNoticeAcceptApiResponse))]
[JsonSerializable(typeof(List<LicenseNoticeQueuedAcceptance>))]
[JsonSerializable(typeof(List<LicenseIdentity>))]
[JsonSerializable(typeof(NativeLicenseProofPayload))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class LicenseJsonContext : JsonSerializerContext;
