using System;
using System.Collections.Generic;

namespace WELVORO.Execution;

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
