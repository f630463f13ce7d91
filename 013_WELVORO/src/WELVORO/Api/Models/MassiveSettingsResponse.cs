/*
 * Reports the provider's settings: whether a key exists and comes from a saved file, the live
 * transport and its delay, polling and request limits, entitlements, flat-file preferences, and
 * whether an update is available.
 */
namespace WELVORO.Api.Models;

/// <summary>The Massive provider's current settings; the API key itself is never sent back.</summary>
public sealed class MassiveSettingsResponse
{
    public bool HasApiKey { get; init; }
    public bool UsesSavedKeyFile { get; init; }
    public string LiveTransport { get; init; } = string.Empty;
    public bool UseDelayedWebSocket { get; init; }
    public int DelayedDataLagMinutes { get; init; }
    public int LiveAggregatePollingIntervalSeconds { get; init; }
    public bool HasWebSocketEntitlement { get; init; }
    public bool HasFlatFilesEntitlement { get; init; }
    public bool EnableFlatFiles { get; init; }
    public bool PreferFlatFiles { get; init; }
    public int RestRequestsPerMinute { get; init; }
    public bool UpdateAvailable { get; init; }
}
