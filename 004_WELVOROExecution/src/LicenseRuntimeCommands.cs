/*
 * Bodies for the license activate, refresh and deactivate commands, all registered in the
 * camelCase source-generated JSON context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Execution;

public sealed class ActivateLicenseRequest
{
    public string? DisplayName { get; set; }
}

public sealed class RefreshLicenseResponse
{
    public bool Refreshed { get; set; }
    public NativeLicenseStatusResponse PreviousStatus { get; set; } = new();
    public NativeLicenseStatusResponse CurrentStatus { get; set; } = new();
}

public sealed class DeactivateLicenseRequest
{
    /// <summary>
    /// A request body that omits this field still clears the gate.
    /// </summary>
    public bool ClearRuntimeGate { get; set; } = true;
}
