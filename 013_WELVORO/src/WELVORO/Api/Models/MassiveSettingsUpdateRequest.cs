namespace WELVORO.Api.Models;

/// <summary>Massive provider settings to save; a null value keeps the current one, an empty API key removes the saved one.</summary>
public sealed class MassiveSettingsUpdateRequest
{
    public string? ApiKey { get; init; }
    public string? LiveTransport { get; init; }
    public bool? UseDelayedWebSocket { get; init; }
    public bool UseSavedKeyFile { get; set; } = true;
    public int? DelayedDataLagMinutes { get; init; }
    public int? LiveAggregatePollingIntervalSeconds { get; init; }
    public bool? HasWebSocketEntitlement { get; init; }
    public bool? HasFlatFilesEntitlement { get; init; }
    public bool? EnableFlatFiles { get; init; }
    public bool? PreferFlatFiles { get; init; }
    public int? RestRequestsPerMinute { get; init; }
}
