/*
 * Defines the data exchanged with the licensing service: a signed envelope that carries base64
 * license and native-proof payloads, the decoded entitlement with its hardware fingerprint, and
 * request and response bodies for activation, refresh, deactivation and risk-notice handling.
 * SignedLicenseEnvelope decodes its payloads only when asked. A current machine fingerprint is
 * checked against the licensed one in two ways. NativeMachineFingerprint.CountMatches returns a
 * count, and LicenseHardwareComponents.Compare returns one status per component. Both compare the
 * SMBIOS hash through a fallback to a legacy field.
 */
using WELVORO.Execution;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Buffers.Text;

namespace WELVORO.Licensing.Client;

/// <summary>
/// Holds two independently signed blobs, each with its own algorithm, key id, base64 payload and
/// base64 signature. No signature is checked here; the Read methods only decode.
/// </summary>
public sealed class SignedLicenseEnvelope
{
    public string Algorithm { get; init; } = "Ed25519";
    public string KeyId { get; init; } = string.Empty;
    public string PayloadBase64 { get; init; } = string.Empty;
    public string SignatureBase64 { get; init; } = string.Empty;
    /// <summary>
    /// Decodes PayloadBase64 and deserializes it with the LicenseJsonContext type info. Bad base64
    /// throws FormatException and bad JSON throws JsonException; neither is caught here. A literal
    /// JSON null yields an empty payload with all defaults rather than null.
    /// </summary>
    public LicenseEntitlementPayload ReadPayload() =>
        JsonSerializer.Deserialize(
            Convert.FromBase64String(PayloadBase64),
            LicenseJsonContext.Default.LicenseEntitlementPayload) ?? new LicenseEntitlementPayload();

    /// <summary>
    /// Second proof block, separate from the Ed25519 entitlement signature above. Its defaults
    /// apply when the serialized envelope omits these fields.
    /// </summary>
    public string NativeProofAlgorithm { get; init; } = "RSA-SHA256";
    public string NativeProofKeyId { get; init; } =
        "repo-native-rsa-20260416-002";
    public string NativeProofPayloadBase64 { get; init; } = string.Empty;
    public string NativeProofSignatureBase64 { get; init; } = string.Empty;

    /// <summary>
    /// Decodes the base64 text and passes the raw bytes to
    /// NativeLicenseProof.ParseCanonicalPayload. Malformed base64 throws FormatException before
    /// that parser runs.
    /// </summary>
    public NativeLicenseProofPayload ReadNativeProofPayload() =>
        NativeLicenseProof.ParseCanonicalPayload(
            Convert.FromBase64String(NativeProofPayloadBase64));
}

public sealed class LicenseEntitlementPayload
{
    public string LicenseId { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
    public string SeatId { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public string ProductId { get; init; } = "welvoro-desktop";
    public string AllowedBuildChannel { get; init; } = "customer";
    public string MinimumVersion { get; init; } = "0.0.0";
    public string HostSigningThumbprint { get; init; } = string.Empty;
    public string DllSigningThumbprint { get; init; } = string.Empty;
    public string StorePackageFamilyName { get; init; } = string.Empty;
    public long RevocationGeneration { get; init; }
    public DateTime IssuedAtUtc { get; init; }
    public DateTime NotBeforeUtc { get; init; }
    public DateTime RefreshRequiredAtUtc { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public DateTime OnlineValidUntilUtc { get; init; }

    /// <summary>
    /// The dictionary created by this initializer looks up keys with ordinal ignore-case, so
    /// "Trading" and "trading" name the same claim.
    /// </summary>
    public Dictionary<string, bool> Claims { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, int> Limits { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as an empty fingerprint, so code reading Fingerprint gets an object with empty hashes
    /// when none was set.
    /// </summary>
    public LicenseHardwareFingerprint Fingerprint { get; init; } = new();
}

public sealed class LicenseHardwareFingerprint
{
    public string MachineGuidHash { get; init; } = string.Empty;
    public string SmbiosUuidHash { get; init; } = string.Empty;

    /// <summary>
    /// Maps the JSON name "hardwareProfileHash" onto this property, so payloads that carry only
    /// that name still fill it.
    /// </summary>
    [JsonPropertyName("hardwareProfileHash")]
    public string LegacyHardwareProfileHash { get; init; } = string.Empty;

    /// <summary>
    /// Returns SmbiosUuidHash unless it is null, empty or whitespace, and otherwise returns the
    /// legacy value. For example, SmbiosUuidHash "  " with legacy "ab12" gives "ab12".
    /// </summary>
    public string EffectiveSmbiosUuidHash =>
        string.IsNullOrWhiteSpace(SmbiosUuidHash)
            ? LegacyHardwareProfileHash
            : SmbiosUuidHash;

    public string SystemDriveHash { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 2 when not set. CountMatches below can return at most 3.
    /// </summary>
    public int RequiredMatches { get; init; } = 2;
}

public sealed class NativeMachineFingerprint
{
    public string MachineGuidHash { get; init; } = string.Empty;
    public string SmbiosUuidHash { get; init; } = string.Empty;

    [JsonPropertyName("hardwareProfileHash")]
    public string LegacyHardwareProfileHash { get; init; } = string.Empty;

    public string EffectiveSmbiosUuidHash =>
        string.IsNullOrWhiteSpace(SmbiosUuidHash)
            ? LegacyHardwareProfileHash
            : SmbiosUuidHash;

    public string SystemDriveHash { get; init; } = string.Empty;

    /// <summary>
    /// Adds one for each of the three hash pairs that are equal under ordinal ignore-case, so the
    /// result is between 0 and 3. For example, equal machine GUIDs, differing SMBIOS and equal
    /// drive hashes give 2. Unlike LicenseHardwareComponents.Matches, this check does not reject a
    /// blank expected value.
    /// </summary>
    public int CountMatches(LicenseHardwareFingerprint expected)
    {
        var matched = 0;
        if (string.Equals(
                MachineGuidHash,
                expected.MachineGuidHash,
                StringComparison.OrdinalIgnoreCase))
        {
            ++matched;
        }

        // Both sides go through their Effective property, so a new-style SMBIOS hash on one side
        // is compared with the legacy field on the other when that side has no SMBIOS value.
        if (string.Equals(
                EffectiveSmbiosUuidHash,
                expected.EffectiveSmbiosUuidHash,
                StringComparison.OrdinalIgnoreCase))
        {
            ++matched;
        }

        if (string.Equals(
                SystemDriveHash,
                expected.SystemDriveHash,
                StringComparison.OrdinalIgnoreCase))
        {
            ++matched;
        }

        return matched;
    }
}

/// <summary>
/// Sent with both activation and refresh requests, alongside the machine fingerprint.
/// </summary>
public sealed class BuildIdentitySnapshot
{
    public string ProductVersion { get; init; } = string.Empty;
    public string BuildChannel { get; init; } = "customer";
    public string HostPath { get; init; } = string.Empty;
    public string HostFileHash { get; init; } = string.Empty;
    public string ManagedAssemblyPath { get; init; } = string.Empty;
    public string ManagedAssemblyFileHash { get; init; } = string.Empty;
    public string DllPath { get; init; } = string.Empty;
    public string DllFileHash { get; init; } = string.Empty;
    public string PackageManifestHash { get; init; } = string.Empty;
    public string HostSigningThumbprint { get; init; } = string.Empty;
    public string DllSigningThumbprint { get; init; } = string.Empty;
    public string StorePackageFamilyName { get; init; } = string.Empty;
}

public sealed class LicenseActivationApiRequest
{
    public string LicenseKey { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so activation can leave the name unset instead of sending an empty string.
    /// </summary>
    public string? InstallationName { get; init; }
    public string ProductId { get; init; } = "welvoro-desktop";
    public NativeMachineFingerprint Fingerprint { get; init; } = new();
    public BuildIdentitySnapshot BuildIdentity { get; init; } = new();
}

public sealed class LicenseRefreshApiRequest
{
    public string InstallationId { get; init; } = string.Empty;
    public string RefreshCredential { get; init; } = string.Empty;
    public NativeMachineFingerprint Fingerprint { get; init; } = new();
    public BuildIdentitySnapshot BuildIdentity { get; init; } = new();
}

public sealed class LicenseDeactivateApiRequest
{
    public string InstallationId { get; init; } = string.Empty;
    public string RefreshCredential { get; init; } = string.Empty;
}

public sealed class LicenseNoticeStatusApiRequest
{
    /// <summary>
    /// Uses set accessors, unlike the init-only request types around it, so its fields can be
    /// filled after construction.
    /// </summary>
    public string InstallationId { get; set; } = string.Empty;
    public string RefreshCredential { get; set; } = string.Empty;
}

public sealed class LicenseUserTradingSettingsRequest
{
    public string InstallationId { get; init; } = string.Empty;
    public string RefreshCredential { get; init; } = string.Empty;
    /// <summary>
    /// Both fields are nullable, so callers can give no value instead of a default.
    /// </summary>
    public string? ExpectedUserId { get; init; }
    public bool? ConfirmOnLive { get; init; }
}

public sealed class LicenseNoticeAcceptApiRequest
{
    public string InstallationId { get; init; } = string.Empty;
    public string RefreshCredential { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Event { get; init; } = string.Empty;
    public string? ReceiptId { get; init; }
    /// <summary>
    /// Nullable device timestamp in Unix milliseconds. The queued form below always carries a
    /// value.
    /// </summary>
    public long? DeviceAtUnixMilliseconds { get; init; }
    public string ClientVersion { get; init; } = string.Empty;
}

public sealed class LicenseNoticeSectionApi
{
    public string Heading { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
}

public sealed class LicenseNoticeStatusApiResponse
{
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public List<LicenseNoticeSectionApi> Sections { get; init; } = [];
    public string AcceptanceStatement { get; init; } = string.Empty;
    /// <summary>
    /// When the response omits Enforcement, the value falls back to
    /// DesktopRiskNotice.StandardEnforcement.
    /// </summary>
    public string Enforcement { get; init; } = WELVORO.Execution.DesktopRiskNotice.StandardEnforcement;
    public bool CurrentAccepted { get; init; }
    public string? LastAcceptedVersion { get; init; }
    public long? LastAcceptedAtUnixMilliseconds { get; init; }
    public string ViewUrl { get; init; } = string.Empty;
}

public sealed class LicenseNoticeAcceptApiResponse
{
    public bool Recorded { get; init; }
    public bool CurrentAccepted { get; init; }
}

public sealed class LicenseEnvelopeApiResponse
{
    public SignedLicenseEnvelope Entitlement { get; init; } = new();
    /// <summary>
    /// Null when the response carries no notice summary.
    /// </summary>
    public LicenseNoticeSummaryApi? Notice { get; init; }
    public string RefreshCredential { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
}

public sealed class LicenseNoticeSummaryApi
{
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Enforcement { get; init; } = WELVORO.Execution.DesktopRiskNotice.StandardEnforcement;
    public bool CurrentAccepted { get; init; }
}

/// <summary>
/// Holds an acceptance as it is kept before upload. It has the notice fields of
/// LicenseNoticeAcceptApiRequest without the installation credentials or client version.
/// </summary>
public sealed class LicenseNoticeQueuedAcceptance
{
    public string ReceiptId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Event { get; init; } = string.Empty;
    public long DeviceAtUnixMilliseconds { get; init; }
}

public sealed class RiskNoticeResponse
{
    public bool Available { get; init; }
    public bool Online { get; init; }
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public List<LicenseNoticeSectionApi> Sections { get; init; } = [];
    public string AcceptanceStatement { get; init; } = string.Empty;
    public string Enforcement { get; init; } = WELVORO.Execution.DesktopRiskNotice.StandardEnforcement;
    public bool CurrentAccepted { get; init; }
    public bool AcceptanceRequired { get; init; }
    public string ViewUrl { get; init; } = string.Empty;
    /// <summary>
    /// Count of acceptance uploads not yet sent, reported next to the notice state.
    /// </summary>
    public int PendingUploads { get; init; }
}

public sealed class RiskNoticeAcceptRequest
{
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Event { get; init; } = string.Empty;
}

public sealed class RiskNoticeAcceptResponse
{
    public bool CurrentAccepted { get; init; }
    public bool AcceptanceRequired { get; init; }
    public int PendingUploads { get; init; }
}

public static class LicenseHardwareComponents
{
    /// <summary>
    /// Count of fingerprint components. It sizes the list built in Compare.
    /// </summary>
    public const int Total = 3;

    /// <summary>
    /// Builds one status per component in a fixed order: machine GUID, SMBIOS UUID, system drive.
    /// Callers can therefore index the result or count Matched entries. A null argument throws
    /// ArgumentNullException before any comparison runs.
    /// </summary>
    public static List<LicenseHardwareComponentStatus> Compare(
        NativeMachineFingerprint current,
        LicenseHardwareFingerprint expected)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(expected);
        var statuses = new List<LicenseHardwareComponentStatus>(Total)
        {
            new()
            {
                Name = "MachineGuidHash",
                Source = "HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid HMAC-SHA256",
                Matched = Matches(current.MachineGuidHash, expected.MachineGuidHash)
            },
            new()
            {
                Name = "SmbiosUuidHash",
                Source = "Win32_ComputerSystemProduct.UUID HMAC-SHA256",
                Matched = Matches(current.EffectiveSmbiosUuidHash, expected.EffectiveSmbiosUuidHash)
            },
            new()
            {
                Name = "SystemDriveHash",
                Source = "%SystemDrive% volume serial HMAC-SHA256",
                Matched = Matches(current.SystemDriveHash, expected.SystemDriveHash)
            }
        };
        return statuses;
    }

    /// <summary>
    /// A blank expected hash never matches, even when the actual hash is also blank. Otherwise the
    /// two hashes must be equal under ordinal ignore-case, so "AB12" matches "ab12".
    /// </summary>
    private static bool Matches(string actual, string expected) =>
        !string.IsNullOrWhiteSpace(expected) &&
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
}
