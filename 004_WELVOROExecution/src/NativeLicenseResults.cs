using WELVORO.Core.Base;
using System;
using System.Collections.Generic;

namespace WELVORO.Execution;

/// <summary>
/// Response object exposing current native-host license and entitlement state to the UI shell.
/// </summary>
public sealed class NativeLicenseStatusResponse
{
    /// <summary>
    /// Gets a value indicating whether licensing enforcement is active for the current build.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Gets a value indicating whether the installation is currently activated.
    /// </summary>
    public bool Activated { get; init; }

    /// <summary>
    /// Gets a value indicating whether the installation is currently valid.
    /// </summary>
    public bool Valid { get; init; }

    /// <summary>
    /// Gets a value indicating whether offline usage is currently allowed.
    /// </summary>
    public bool OfflineAllowed { get; init; }

    /// <summary>
    /// Gets a value indicating whether the current session is using a local debug bypass.
    /// </summary>
    public bool DeveloperOverrideActive { get; init; }

    /// <summary>
    /// Gets the normalized lifecycle status reported by the native host runtime.
    /// </summary>
    public string Status { get; init; } = LicensingConstants.DefaultNativeHostStatus;

    /// <summary>
    /// Gets the normalized integrity status reported by the native host runtime.
    /// </summary>
    public string IntegrityStatus { get; init; } = LicensingConstants.DefaultIntegrityStatus;

    /// <summary>
    /// Gets the optional custom denial code emitted after verification failed.
    /// </summary>
    public string? DenialCode { get; init; }

    /// <summary>
    /// Gets the license identifier, when known.
    /// </summary>
    public string? LicenseId { get; init; }

    /// <summary>
    /// Gets the installation identifier, when known.
    /// </summary>
    public string? InstallationId { get; init; }

    /// <summary>
    /// Gets the seat identifier, when known.
    /// </summary>
    public string? SeatId { get; init; }

    /// <summary>
    /// Gets the current edition name, when known.
    /// </summary>
    public string? Edition { get; init; }

    /// <summary>
    /// Gets the current product identifier, when known.
    /// </summary>
    public string? ProductId { get; init; }

    /// <summary>
    /// Gets the signing key identifier, when known.
    /// </summary>
    public string? KeyId { get; init; }

    /// <summary>
    /// Gets the most recent native error code, when available.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Gets the most recent native error message, when available.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets the issuance instant, in UTC, when known.
    /// </summary>
    public DateTime? IssuedAtUtc { get; init; }

    /// <summary>
    /// Gets the online refresh horizon, in UTC, when known.
    /// </summary>
    public DateTime? RefreshRequiredAtUtc { get; init; }

    /// <summary>
    /// Gets the offline-expiry horizon, in UTC, when known.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Gets the last verified online validity boundary, in UTC, when known.
    /// </summary>
    public DateTime? OnlineValidUntilUtc { get; init; }

    /// <summary>
    /// Gets the account or management URL advertised by the runtime.
    /// </summary>
    public string? AccountUrl { get; init; }

    /// <summary>
    /// Gets the number of cached offline days remaining, when available.
    /// </summary>
    public int? OfflineDaysRemaining { get; init; }

    /// <summary>
    /// Gets the number of required hardware components that matched during the latest verification.
    /// </summary>
    public int? RequiredHardwareMatches { get; init; }

    /// <summary>
    /// Gets the number of all evaluated hardware components that matched during the latest verification.
    /// </summary>
    public int? MatchedHardwareComponents { get; init; }

    /// <summary>
    /// Gets a value indicating whether the active host image passed Authenticode verification.
    /// </summary>
    public bool HostSignatureValid { get; init; }

    /// <summary>
    /// Gets a value indicating whether the active managed DLL passed Authenticode verification.
    /// </summary>
    public bool DllSignatureValid { get; init; }

    /// <summary>
    /// Gets a value indicating whether the active build manifest matched the executing binaries.
    /// </summary>
    public bool BuildManifestValid { get; init; }

    /// <summary>
    /// Gets the signer certificate thumbprint associated with the active host image.
    /// </summary>
    public string? HostSignerThumbprint { get; init; }

    /// <summary>
    /// Gets the signer certificate thumbprint associated with the active managed DLL.
    /// </summary>
    public string? DllSignerThumbprint { get; init; }

    /// <summary>
    /// Gets the entitled optional features encoded by the current license payload.
    /// </summary>
    public List<string> EntitledFeatures { get; init; } = [];

    /// <summary>
    /// Gets the entitlement limits encoded by the current license payload.
    /// </summary>
    public Dictionary<string, int> Limits { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the total number of hardware anchors evaluated during the latest verification.
    /// </summary>
    public int? TotalHardwareComponents { get; init; }

    /// <summary>
    /// Gets the per-hardware match details captured during the latest verification.
    /// </summary>
    public List<LicenseHardwareComponentStatus> HardwareComponents { get; init; } = [];

    /// <summary>
    /// Gets the installation name submitted during activation, when supplied.
    /// </summary>
    public string? InstallationName { get; init; }
}

/// <summary>
/// Machine-readable hardware component match details exposed to managed and UI consumers.
/// </summary>
public sealed class LicenseHardwareComponentStatus
{
    /// <summary>
    /// Gets the pseudonymous hardware component name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source identifier for the component, when surfaced by the runtime.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether this component matched the expected license binding.
    /// </summary>
    public bool Matched { get; init; }
}

/// <summary>
/// Request used to activate an installation against the native licensing library.
/// </summary>
public sealed class ActivateLicenseRequest
{
    /// <summary>
    /// Gets the user-supplied license key.
    /// </summary>
    public string LicenseKey { get; init; } = string.Empty;

    /// <summary>
    /// Gets the human-facing installation / device label shown in the account portal.
    /// </summary>
    public string? InstallationName { get; init; }

    /// <summary>
    /// Gets the optional user display name shown with the activation event.
    /// </summary>
    public string? UserDisplayName { get; init; }
}

/// <summary>
/// Result returned from the managed license refresh helper.
/// </summary>
public sealed class RefreshLicenseResponse
{
    /// <summary>
    /// Gets a value indicating whether the refresh completed successfully.
    /// </summary>
    public bool Refreshed { get; set; }

    /// <summary>
    /// Gets the normalized result status such as refreshed, deferred, or blocked.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Gets the human-readable refresh message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets the post-refresh license snapshot.
    /// </summary>
    public NativeLicenseStatusResponse LicenseStatus { get; set; } = new();
}

/// <summary>
/// Request used to deactivate the local licensing state.
/// </summary>
public sealed class DeactivateLicenseRequest
{
    /// <summary>
    /// Gets a value indicating whether the local entitlement cache should also be deleted.
    /// </summary>
    public bool DeleteCachedEntitlement { get; init; } = true;
}

/// <summary>
/// Request payload used to begin browser-assisted WELVORO account sign-in.
/// </summary>
public sealed class BrowserLicenseSignInRequest
{
    /// <summary>
    /// Gets the human-facing installation / device label forwarded to the local auth endpoint.
    /// </summary>
    public string? InstallationName { get; init; }
}

/// <summary>
/// Response returned after launching or polling the browser-assisted WELVORO account sign-in flow.
/// </summary>
public sealed class BrowserLicenseSignInResponse
{
    /// <summary>
    /// Gets the auth-flow identifier returned by the helper endpoint.
    /// </summary>
    public string FlowId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the normalized browser-auth status such as waiting, completed, expired, or failed.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Gets the browser authorization URL currently associated with the flow.
    /// </summary>
    public string? AuthorizationUrl { get; init; }

    /// <summary>
    /// Gets the WELVORO account portal URL advertised by the browser flow.
    /// </summary>
    public string? AccountUrl { get; init; }

    /// <summary>
    /// Gets the human-readable status message reported by the browser flow.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the browser authorization window expires.
    /// </summary>
    public DateTime ExpiresAtUtc { get; init; }

    /// <summary>
    /// Gets the completed licensing refresh payload when the browser flow finishes successfully.
    /// </summary>
    public RefreshLicenseResponse? Result { get; init; }
}
