/*
 * Defines the data contracts and service interface for a licensing client. A signed envelope
 * carries its payload and signature as base64 strings, with optional pairs of keys and signatures
 * for an operator and a producer. Request and response types cover activation, refresh,
 * deactivation, loading trading settings and notice status and acceptance, matching the methods of
 * ILicenseApiClient. LicenseJsonContext generates System.Text.Json metadata for these types: it
 * writes camelCase names, reads names case-insensitively, and leaves out null properties when
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Execution;
using LicenseDenialCodes;

namespace WELVORO.Licensing.Client
{
    public sealed partial class LicenseEntitlementPayload
    {
        /// <summary>
        /// The required identifiers default to empty strings rather than null, so a payload whose
        /// JSON lacks them still yields non-null values.
        /// </summary>
        public string LicenseId { get; init; } = string.Empty;
        public string InstallationId { get; init; } = string.Empty;
        /// <summary>
        /// The nullable fields below are left out of serialized JSON when null, because the context
        /// uses WhenWritingNull.
        /// </summary>
        public string? SeatId { get; init; }
        public string? Edition { get; init; }
        public string ProductId { get; init; } = string.Empty;
        public string? AllowedBuildChannel { get; init; }
        public string? MinimumVersion { get; init; }
        public string? HostSigningThumbprint { get; init; }
        public string? DllSigningThumbprint { get; init; }
        public string? StorePackageFamilyName { get; init; }
        /// <summary>
        /// Defaults to 0 when the JSON has no such property.
        /// </summary>
        public long RevocationGeneration { get; init; }
        /// <summary>
        /// A missing timestamp stays DateTime.MinValue; System.Text.Json reads a value ending in
        /// "Z" as Kind Utc and one without an offset as Unspecified.
        /// </summary>
        public DateTime IssuedAtUtc { get; init; }
        public DateTime NotBeforeUtc { get; init; }
        public DateTime RefreshRequiredAtUtc { get; init; }
        public DateTime ExpiresAtUtc { get; init; }
        public DateTime OnlineValidUntilUtc { get; init; }
        /// <summary>
        /// The initializer's comparer ignores case, so "Alpha" and "alpha" address the same entry
        /// in a dictionary built by this initializer.
        /// </summary>
        public Dictionary<string, bool> Claims { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Limits { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Repeats three field names that also appear directly on the payload, so a payload can
        /// carry two copies of each value.
        /// </summary>
        public LicenseHardwareFingerprint? Fingerprint { get; init; }
    }

    public sealed partial class SignedLicenseEnvelope
    {
        /// <summary>
        /// These envelope fields default to empty strings, so a missing field reads as empty rather
        /// than null.
        /// </summary>
        public string SchemaVersion { get; init; } = string.Empty;
        public string KeyId { get; init; } = string.Empty;
        public string Algorithm { get; init; } = string.Empty;
        public string PayloadBase64 { get; init; } = string.Empty;
        public string SignatureBase64 { get; init; } = string.Empty;
        /// <summary>
        /// Each optional public key below pairs with the signature that follows it; unset pairs are
        /// left out of the JSON.
        /// </summary>
        public string? RecoveryPublicKeyBase64 { get; init; }
        public string? OperatorStaticPublicKeyBase64 { get; init; }
        public string? OperatorRecoverySignatureBase64 { get; init; }
        public string? ProducerStaticPublicKeyBase64 { get; init; }
        public string? ProducerRecoverySignatureBase64 { get; init; }
    }

    public sealed partial class LicenseHardwareFingerprint
    {
        public string? HostSigningThumbprint { get; init; }
        public string? DllSigningThumbprint { get; init; }
        public string? StorePackageFamilyName { get; init; }
    }

    public sealed partial class NativeLicenseProofPayload
    {
        /// <summary>
        /// Unlike the entitlement payload, this proof keeps its key, payload and signature as
        /// base64 text in one flat object.
        /// </summary>
        public string LicenseId { get; init; } = string.Empty;
        public string InstallationId { get; init; } = string.Empty;
        public string Fingerprint { get; init; } = string.Empty;
        public string RootSigningPublicKeyBase64 { get; init; } = string.Empty;
        public string PayloadBase64 { get; init; } = string.Empty;
        public string SignatureBase64 { get; init; } = string.Empty;
        public string? OperatorProofPublicKeyBase64 { get; init; }
        public string? OperatorProofSignatureBase64 { get; init; }
        public string? ProducerProofPublicKeyBase64 { get; init; }
        public string? ProducerProofSignatureBase64 { get; init; }
        public string ProductId { get; init; } = string.Empty;
        public string ProductVersion { get; init; } = string.Empty;
        public string ReleaseFunctionSetDigest { get; init; } = string.Empty;
        /// <summary>
        /// Kept as a string, so the timestamp's text passes through serialization unchanged and is
        /// never parsed into a DateTime.
        /// </summary>
        public string ProtectedAtUtc { get; init; } = string.Empty;
        public string? WindowsCodeIdentity { get; init; }
    }

    public sealed partial class NativeMachineFingerprint
    {
        public string? QualifiedFingerprint { get; init; }
        public string? Manufacturer { get; init; }
        public string? Model { get; init; }
        public string? SerialHashBase64 { get; init; }
        /// <summary>
        /// Both counts default to 0, and nothing in this type ties the accepted count to the
        /// required count.
        /// </summary>
        public int AcceptedFactorCount { get; init; }
        public int RequiredFactorCount { get; init; }
        /// <summary>
        /// The empty collection expressions keep these lists non-null when an instance is built in
        /// code.
        /// </summary>
        public IReadOnlyList<string> AcceptedConfidenceTiers { get; init; } = [];
        public IReadOnlyList<string> RejectedReasons { get; init; } = [];
    }

    public sealed partial class BuildIdentitySnapshot
    {
        public string ProductId { get; init; } = string.Empty;
        public string ProductVersion { get; init; } = string.Empty;
        /// <summary>
        /// A string rather than a number, so its text is kept exactly as given.
        /// </summary>
        public string TargetWindowsBuild { get; init; } = string.Empty;
        public string ReleaseFunctionSetDigest { get; init; } = string.Empty;
        public string? WindowsCodeIdentity { get; init; }
    }

    public sealed partial class LicenseActivationApiRequest
    {
        public string ActivationCode { get; init; } = string.Empty;
        /// <summary>
        /// The null-forgiving default leaves this null until set; ActivateAsync takes a nullable
        /// fingerprint and build, so an implementation that fills this request must deal with null.
        /// </summary>
        public NativeMachineFingerprint Fingerprint { get; init; } = null!;
        public string PublicKeyBase64 { get; init; } = string.Empty;
        public BuildIdentitySnapshot Build { get; init; } = null!;
        public string NativeNonceBase64 { get; init; } = string.Empty;
        /// <summary>
        /// A list of strings, whereas ActivateAsync receives the warm value as a
        /// NativeMachineFingerprint.
        /// </summary>
        public IReadOnlyList<string> Warm { get; init; } = [];
    }

    public sealed partial class LicenseRefreshApiRequest
    {
        public string RefreshCredential { get; init; } = string.Empty;
        public SignedLicenseEnvelope Entitlement { get; init; } = null!;
        public NativeMachineFingerprint Fingerprint { get; init; } = null!;
        public string PublicKeyBase64 { get; init; } = string.Empty;
        public string HardwareSignatureBase64 { get; init; } = string.Empty;
        public string HardwareUpdateOperationId { get; init; } = string.Empty;
        /// <summary>
        /// The nullable ordinal and acceptance flag let a request leave these values out of the
        /// JSON entirely instead of sending 0 or false.
        /// </summary>
        public long? HardwareUpdateStateOrdinal { get; init; }
        public string? CurrentSecretBindingBase64 { get; init; }
        public bool? CurrentSecretBindingAccepted { get; init; }
        public BuildIdentitySnapshot Build { get; init; } = null!;
        public string NativeNonceBase64 { get; init; } = string.Empty;
        public IReadOnlyList<string> Warm { get; init; } = [];
    }

    public sealed partial class LicenseDeactivateApiRequest
    {
        public string RefreshCredential { get; init; } = string.Empty;
        /// <summary>
        /// Deactivation sends only the refresh credential and the current envelope, with no
        /// fingerprint or build identity.
        /// </summary>
        public SignedLicenseEnvelope Entitlement { get; init; } = null!;
    }

    public sealed partial class LicenseEnvelopeApiResponse
    {
        /// <summary>
        /// Returned by RefreshAsync; ActivateAsync returns only the envelope, so the credential and
        /// installation id here come only from a refresh.
        /// </summary>
        public SignedLicenseEnvelope Entitlement { get; init; } = null!;
        public string RefreshCredential { get; init; } = string.Empty;
        public string InstallationId { get; init; } = string.Empty;
        public LicenseNoticeSummaryApi? Notice { get; init; }
    }

    public sealed partial class LicenseUserTradingSettingsRequest
    {
        public string? ResumeAccessAssertionBase64 { get; init; }
        public IReadOnlyList<UserTradingSnapshotArtifactEnvelope> Artifacts { get; init; } = [];
    }

    public sealed partial class LicenseNoticeStatusApiRequest
    {
        public string RefreshCredential { get; init; } = string.Empty;
        /// <summary>
        /// The state defaults to a new instance, so a request built in code never has a null state.
        /// </summary>
        public LicenseNoticeClientStateApi State { get; init; } = new();
    }

    public sealed partial class LicenseNoticeAcceptApiRequest
    {
        public string RefreshCredential { get; init; } = string.Empty;
        public LicenseNoticeClientStateApi State { get; init; } = new();
        public string NoticeId { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public string ClientTimeUtc { get; init; } = string.Empty;
    }

    public sealed partial class LicenseNoticeStatusApiResponse
    {
        public LicenseNoticeSummaryApi Notice { get; init; } = new();
    }

    public sealed partial class LicenseNoticeAcceptApiResponse
    {
        /// <summary>
        /// Defaults to false, so a response without this property reads as not accepted.
        /// </summary>
        public bool Accepted { get; init; }
        public string NoticeId { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
    }

    public interface ILicenseApiClient
    {
        /// <summary>
        /// Returns only the signed envelope, not the refresh credential or notice that RefreshAsync
        /// returns.
        /// </summary>
        Task<SignedLicenseEnvelope> ActivateAsync(
            string activationCode,
            NativeMachineFingerprint? fingerprint,
            string installationPublicKeyBase64,
            BuildIdentitySnapshot? build,
            string nativeNonceBase64,
            NativeMachineFingerprint? warmFingerprint,
            CancellationToken cancellationToken);

        /// <summary>
        /// This default interface body throws NotSupportedException, so any implementation that
        /// does not supply its own RefreshAsync fails at the first refresh call.
        /// </summary>
        Task<LicenseEnvelopeApiResponse> RefreshAsync(
            string refreshCredential,
            SignedLicenseEnvelope currentEnvelope,
            NativeMachineFingerprint? fingerprint,
            string installationPublicKeyBase64,
            string hardwareSignatureBase64,
            string hardwareUpdateOperationId,
            long? hardwareUpdateStateOrdinal,
            string? currentSecretBindingBase64,
            bool? currentSecretBindingAccepted,
            BuildIdentitySnapshot? build,
            string nativeNonceBase64,
            NativeMachineFingerprint? warmFingerprint,
            CancellationToken cancellationToken) => throw new NotSupportedException();

        Task DeactivateAsync(
            string refreshCredential,
            SignedLicenseEnvelope currentEnvelope,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the credential and envelope alongside the request, which carries the optional
        /// resume assertion and the snapshot artifacts.
        /// </summary>
        Task<UserTradingSettingsResponse> LoadUserTradingSettingsAsync(
            string refreshCredential,
            SignedLicenseEnvelope currentEnvelope,
            LicenseUserTradingSettingsRequest request,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns LicenseNoticeStatusRequest, a different type from LicenseNoticeStatusApiRequest,
        /// and that type is not listed in LicenseJsonContext.
        /// </summary>
        Task<LicenseNoticeStatusRequest> LoadNoticeStatusClientRequestAsync(
            CancellationToken cancellationToken);

        Task<LicenseNoticeStatusApiResponse> LoadNoticeStatusAsync(
            LicenseNoticeStatusApiRequest request,
            CancellationToken cancellationToken);

        Task<LicenseNoticeAcceptApiResponse> AcceptNoticeAsync(
            LicenseNoticeAcceptApiRequest request,
            CancellationToken cancellationToken);

        /// <summary>
        /// The only synchronous member, and it returns nothing, so a caller gets no result from it.
        /// </summary>
        void RespondToNoticeChallenge(string challengeId, string nonce);
    }

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
    partial class LicenseJsonContext : JsonSerializerContext
    {
    }
}
