namespace WELVORO.Api.Services;

public sealed partial class MassiveSettingsService
{
    /// <summary>Settings to apply; a null option keeps the connector's current value.</summary>
    private sealed record SettingsSnapshot(
        string? LiveTransport,
        bool? UseDelayedWebSocket,
        bool UseSavedKeyFile,
        int? DelayedDataLagMinutes,
        int? LiveAggregatePollingIntervalSeconds,
        bool? HasWebSocketEntitlement,
        bool? HasFlatFilesEntitlement,
        bool? EnableFlatFiles,
        bool? PreferFlatFiles,
        int? RestRequestsPerMinute);

    /// <summary>The legacy flat-files bundle is used when the saved key file is asked for and only the bundle exists.</summary>
    private bool ShouldUseLegacyFlatFilesBundle(SettingsSnapshot options)
        => options.UseSavedKeyFile && !File.Exists(_savedRestApiKeyFilePath) && File.Exists(_legacyFlatFilesBundlePath);
}
