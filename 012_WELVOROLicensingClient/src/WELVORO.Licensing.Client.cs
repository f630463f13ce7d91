using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WELVORO.Core;
using WELVORO.Core.Adapters;
using WELVORO.Core.Contracts;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC;


namespace WELVORO.Licensing.Client
{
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
    [JsonSerializable(typeof(List<LicenseDenialCodes.LicenseIdentity>))]
    [JsonSerializable(typeof(NativeLicenseProofPayload))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal partial class LicenseJsonContext : JsonSerializerContext;
}
